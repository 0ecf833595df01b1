/*
 * Holds the route path, user id and token-auth flag of an auto logon request, and renders the
 * non-null values as an escaped query string. With no access modifier, the class is internal to
 * its assembly.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;

namespace Ralmevik.Core.Login.LoginAPIRequestProperties
{
    /// <summary>
    /// LoginAPIRequestParams class to serialize the login request
    /// </summary>
    class AutoLogonParams
    {
        [JsonProperty("routePath")]
        public string RoutePath { get; set; }
        [JsonProperty("userId")]
        public string UserId { get; set; }
        [JsonProperty("isTokenBasedAuth")]
        public string IsTokenBasedAuth { get; set; }

        // Convert object properties to query string
        public string ToQueryString()
        {
            // Example: RoutePath "home", UserId null and IsTokenBasedAuth "true" yield
            // "?routePath=home&isTokenBasedAuth=true". If all three are null, the result is "?".
            var properties = GetType().GetProperties()
                .Where(p => p.GetValue(this) != null)
                .Select(p => $"{Uri.EscapeDataString(p.GetCustomAttribute<JsonPropertyAttribute>().PropertyName)}={Uri.EscapeDataString(p.GetValue(this).ToString())}");

            return "?" + string.Join("&", properties);
        }
    }
}
