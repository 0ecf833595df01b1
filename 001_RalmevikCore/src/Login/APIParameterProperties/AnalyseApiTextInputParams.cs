using Newtonsoft.Json;

namespace Ralmevik.Core.Login.APIParameterProperties
{
    /// <summary>
    /// API request paramater object for analyse text requests
    /// </summary>
    public class AnalyseApiTextInputParams
    {
        /// <summary>
        /// Pairs each text with an id so that results can be matched back to the input text.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }
}
