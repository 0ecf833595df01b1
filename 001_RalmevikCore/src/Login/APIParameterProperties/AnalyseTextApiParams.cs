/*
 * Holds the query parameters of an analyse text request and renders them as a URL query string.
 * Each key is the name given in the property's JsonProperty attribute.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;

namespace Ralmevik.Core.Login.APIParameterProperties
{
    /// <summary>
    /// API request paramater object for analyse text requests
    /// </summary>
    public class AnalyseTextApiParams
    {
        [JsonProperty("dictionaryId")]
        public string DictionaryId { get; set; }
        [JsonProperty("userId")]
        public string UserId { get; set; }
        [JsonProperty("isTokenBasedAuth")]
        public string IsTokenBasedAuth { get; set; }
        [JsonProperty("parentAppId")]
        public string ParentAppId { get; set; }
        [JsonProperty("parentAppVersion")]
        public string ParentAppVersion { get; set; }
        [JsonProperty("platformId")]
        public int PlatformId { get; set; }      
        [JsonProperty("langCode")]
        public string LangCode { get; set; }
        [JsonProperty("extensionVersion")]
        public string ExtensionVersion { get; set; }
        [JsonProperty("platformVersion")]
        public string PlatformVersion { get; set; }
        // Convert object properties to query string
        public string ToQueryString()
        {
            // Reflection drops null properties, and both keys and values are escaped. PlatformId
            // is an int and never null, so it is always sent, as 0 when unset. Example:
            // DictionaryId "d1", PlatformId 3 and all others null give
            // "?dictionaryId=d1&platformId=3", in the order reflection returns the properties.
            var properties = GetType().GetProperties()
                .Where(p => p.GetValue(this) != null)
                .Select(p => $"{Uri.EscapeDataString(p.GetCustomAttribute<JsonPropertyAttribute>().PropertyName)}={Uri.EscapeDataString(p.GetValue(this).ToString())}");

            // Even with every string null, the result still carries "platformId=0". Every public
            // property needs a JsonProperty attribute, because that attribute supplies the key.
            return "?" + string.Join("&", properties);
        }

    }
}
