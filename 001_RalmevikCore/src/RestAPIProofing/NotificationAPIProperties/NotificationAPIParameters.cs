/*
 * Request and response models for a notification endpoint. The request's ToQueryString uses
 * reflection to write each non-null public property as its percent-escaped JSON name and value.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;

namespace Ralmevik.Core.RestAPIProofing.NotificationAPIProperties
{
    internal class NotificationAPIModel
    {

        [JsonProperty("parentAppId")]
        public string ParentAppId { get; set; }

        [JsonProperty("extensionVersion")]
        public string ExtensionVersion { get; set; }

        [JsonProperty("typeId")]
        public int TypeId { get; set; }

        /// <summary>
        /// Each property needs a JsonProperty attribute, since its PropertyName is read directly.
        /// TypeId is an int and is never null, so it is always present, even as typeId=0.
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
    /// Maps the title, content and id fields of a notification reply.
    /// </summary>
    internal class NotificationAPIModelResponse
    {

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("id")]
        public int Id { get; set; }
    }
}
