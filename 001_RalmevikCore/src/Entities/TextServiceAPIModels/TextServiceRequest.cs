/*
 * Defines the JSON body of a text service request. A system block describes the license, user,
 * platform, host application, extension and document. A service block carries the dictionary, the
 * feedback and tag-exclusion options, and the texts to process. Newtonsoft.Json writes each
 * property under the name given in its JsonProperty attribute.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Ralmevik.Core.Login.APIParameterProperties;

namespace Ralmevik.Core.Entities.TextServiceAPIModels
{
    public class TextServiceRequest
    {
        [JsonProperty("system")]
        public SystemInfo System { get; set; }

        [JsonProperty("service")]
        public ServiceInfo Service { get; set; }

        /// <summary>
        /// Ignoring nulls means the isTokenBasedAuth key is left out entirely when unset, rather
        /// than being sent as null.
        /// </summary>
        [JsonProperty("isTokenBasedAuth", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsTokenBasedAuth { get; set; }
    }

    public class SystemInfo
    {
        [JsonProperty("licenseKey")]
        public string LicenseKey { get; set; }
        /// <summary>
        /// UserId and Email are likewise omitted when null, while the other null strings are
        /// written as JSON null.
        /// </summary>
        [JsonProperty("userId", NullValueHandling = NullValueHandling.Ignore)]
        public string UserId { get; set; }
        [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
        public string Email { get; set; }
        [JsonProperty("platform")]
        public PlatformInfo Platform { get; set; }

        [JsonProperty("parentApp")]
        public ParentAppInfo ParentApp { get; set; }

        [JsonProperty("extension")]
        public ExtensionInfo Extension { get; set; }

        [JsonProperty("documentName")]
        public string DocumentName { get; set; }
    }

    public class PlatformInfo
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }

    public class ParentAppInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }

    public class ExtensionInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }

    public class ServiceInfo
    {
        [JsonProperty("dictionaryId")]
        public string DictionaryId { get; set; }

        /// <summary>
        /// The property is a non-nullable bool, so noProgressFeedback is always written, as false
        /// when unset.
        /// </summary>
        [JsonProperty("noProgressFeedback")]
        public bool NoProgressFeedback { get; set; }

        [JsonProperty("excludeTagsContent")]
        public string ExcludeTagsContent { get; set; }

        /// <summary>
        /// Each entry is serialized as an object with id and text keys.
        /// </summary>
        [JsonProperty("texts")]
        public List<AnalyseApiTextInputParams> Texts { get; set; }
    }
}
