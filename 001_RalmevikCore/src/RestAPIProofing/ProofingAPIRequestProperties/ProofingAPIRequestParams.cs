/*
 * Models for adding an entry to a user dictionary. AddToDictionaryApiParams holds the request
 * metadata, and its ToQueryString turns that metadata into a URL query string. AddToDictionaryData
 * holds a search and replace pair with a comment.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;

namespace Ralmevik.Core.RestAPIProofing.ProofingAPIRequestProperties
{
    public class AddToDictionaryApiParams
    {

        [JsonProperty("userId")]
        public string UserId { get; set; }

        /// <summary>
        /// This is a string rather than a bool, so it is sent as whatever text the caller sets and
        /// is left out when null.
        /// </summary>
        [JsonProperty("isTokenBasedAuth")]
        public string IsTokenBasedAuth { get; set; }

        [JsonProperty("userGuid")]
        public string UserGuid { get; set; }

        /// <summary>
        /// Because it is a value type it is never null, so platformId is always in the query
        /// string, as is isTestPage.
        /// </summary>
        [JsonProperty("platformId")]
        public int PlatformId { get; set; }

        [JsonProperty("platformName")]
        public string PlatformName { get; set; }

        [JsonProperty("platformVersion")]
        public string PlatformVersion { get; set; }

        [JsonProperty("platformComputerName")]
        public string PlatformComputerName { get; set; }

        [JsonProperty("parentAppUserName")]
        public string ParentAppUserName { get; set; }

        [JsonProperty("parentAppName")]
        public string ParentAppName { get; set; }

        [JsonProperty("parentAppId")]
        public string ParentAppId { get; set; }

        [JsonProperty("licenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("parentAppVersion")]
        public string ParentAppVersion { get; set; }

        [JsonProperty("extensionName")]
        public string ExtensionName { get; set; }

        [JsonProperty("extensionVersion")]
        public string ExtensionVersion { get; set; }

        [JsonProperty("clientName")]
        public string? ClientName { get; set; }

        [JsonProperty("clientVersion")]
        public string? ClientVersion { get; set; }

        [JsonProperty("clientFrameworkName")]
        public string ClientFrameworkName { get; set; }

        [JsonProperty("clientFrameworkVersion")]
        public string ClientFrameworkVersion { get; set; }

        [JsonProperty("langCode")]
        public string LangCode { get; set; }

        [JsonProperty("browserName")]
        public string? BrowserName { get; set; }

        /// <summary>
        /// bool.ToString writes "True" or "False" with a capital letter, and that form goes into
        /// the query string.
        /// </summary>
        [JsonProperty("isTestPage")]
        public bool IsTestPage { get; set; }
        /// <summary>
        /// Only non-null properties are written, each as its escaped JSON name, an equals sign and
        /// its escaped ToString value, joined by "&amp;" after a leading "?". Every property must
        /// carry JsonProperty or reading PropertyName fails.
        /// </summary>
        public string ToQueryString()
        {
            var props = this.GetType().GetProperties()
                           .Where(p => p.GetValue(this) != null)
                           .Select(p =>
                           {
                               var value = p.GetValue(this).ToString();
                               return Uri.EscapeDataString(p.GetCustomAttribute<JsonPropertyAttribute>().PropertyName) + "=" + Uri.EscapeDataString(value);
                           });

            return "?" + string.Join("&", props);
        }
    }

    /// <summary>
    /// Has no JsonProperty attributes, so with Newtonsoft's default settings the keys are the
    /// lowercase property names exactly as written.
    /// </summary>
    public class AddToDictionaryData
    {
        public string search { get; set; }
        public string replace { get; set; }

        public string comment { get; set; }
    }
}
