/*
 * Holds the query parameters of status requests, including session, user, license, language,
 * version and OS details. It renders them as a query string keyed by each property's JsonProperty
 * name.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;

namespace Ralmevik.Core.Login.APIParameterProperties
{
    /// <summary>
    /// API request paramater object for status related requests
    /// </summary>
    public class StatusApiParams
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }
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
        [JsonProperty("licenseKey")]
        public string LicenseKey { get; set; }
        [JsonProperty("langCode")]
        public string LangCode { get; set; }
        [JsonProperty("extensionVersion")]
        public string ExtensionVersion { get; set; }
        [JsonProperty("platformVersion")]
        public string PlatformVersion { get; set; }
        [JsonProperty("osInfo")]
        public string OSInfo { get; set; }

        // Convert object properties to query string
        public string ToQueryString()
        {
            // Null properties are dropped, and both keys and values pass through
            // Uri.EscapeDataString, so the value "a b" becomes "a%20b". PlatformId is an int and
            // is always present, so the output is never just "?". Each public property must carry
            // a JsonProperty attribute, since its name is the key.
            var properties = GetType().GetProperties()
                .Where(p => p.GetValue(this) != null)
                .Select(p => $"{Uri.EscapeDataString(p.GetCustomAttribute<JsonPropertyAttribute>().PropertyName)}={Uri.EscapeDataString(p.GetValue(this).ToString())}");

            return "?" + string.Join("&", properties);
        }
    }
}
