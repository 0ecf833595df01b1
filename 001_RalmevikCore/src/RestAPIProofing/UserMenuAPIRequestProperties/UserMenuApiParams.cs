/*
 * Parameters for the user menu request, sent as a URL query string built by reflection over the
 * public properties below. Each property's JSON name is its query key.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;

namespace Ralmevik.Core.RestAPIProofing.UserMenuAPIRequestProperties
{
    public class UserMenuApiParams
    {

        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("userGuid")]
        public string UserGuid { get; set; }

        [JsonProperty("langCode")]
        public string LangCode { get; set; }

        [JsonProperty("platformName")]
        public string PlatformName { get; set; }

        /// <summary>
        /// PlatformId is an int and can never be null, so it always appears in the query even when
        /// left at 0.
        /// </summary>
        [JsonProperty("platformId")]
        public int PlatformId { get; set; }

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

        /// <summary>
        /// Nullable strings left unset are skipped entirely rather than sent as empty values.
        /// </summary>
        [JsonProperty("parentAppVersion")]
        public string? ParentAppVersion { get; set; }

        [JsonProperty("extensionName")]
        public string ExtensionName { get; set; }

        [JsonProperty("extensionVersion")]
        public string ExtensionVersion { get; set; }

        [JsonProperty("clientFrameworkName")]
        public string ClientFrameworkName { get; set; }

        [JsonProperty("clientFrameworkVersion")]
        public string? ClientFrameworkVersion { get; set; }

        [JsonProperty("browserName")]
        public string? BrowserName { get; set; }

        [JsonProperty("firstName")]
        public string? FirstName { get; set; }

        [JsonProperty("lastName")]
        public string? LastName { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }

        /// <summary>
        /// The key is written exactly as "UUID", in upper case, unlike the camel-case keys above.
        /// </summary>
        [JsonProperty("UUID")]
        public string UUID { get; set; }

        /// <summary>
        /// Builds "?" followed by name=value pairs joined by "&amp;", escaping both sides with
        /// Uri.EscapeDataString. For example, a FirstName of "a b" becomes firstName=a%20b. Every
        /// property must have a JsonProperty attribute or reading PropertyName throws.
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
}
