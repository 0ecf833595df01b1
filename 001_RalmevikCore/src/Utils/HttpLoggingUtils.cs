/*
 * Writes full HTTP request and response dumps to a log4net logger, but only when the application
 * manager reports StyleGuard dev mode and debug logging is on. Before writing, it masks the URL,
 * headers and body. Four header names are replaced outright, and every other value goes through
 * the same regex redaction as bodies. The response reader returns the body whether or not it logs,
 * so it can stand in as the normal way to read a response.
 */
using log4net;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ralmevik.Core.Utils
{
    public static class HttpLoggingUtils
    {
        /// <summary>
        /// Forwards to LogRequestAsync unchanged.
        /// </summary>
        public static async Task LogPostRequestAsync(ILog logger, string context, HttpRequestMessage request)
        {
            await LogRequestAsync(logger, context, request).ConfigureAwait(false);
        }

        public static async Task LogRequestAsync(ILog logger, string context, HttpRequestMessage request)
        {
            // Returns early unless all four hold: dev mode, a logger, a request, and debug
            // enabled.
            if (!IsDevMode() || logger == null || request == null || !logger.IsDebugEnabled)
            {
                return;
            }

            try
            {
                // A request with no content logs an empty body.
                var body = request.Content == null ? string.Empty : await request.Content.ReadAsStringAsync().ConfigureAwait(false);
                logger.Debug(
                    $"[{context}] HTTP REQUEST\r\n{request.Method} {RedactUrl(request.RequestUri)} HTTP/{request.Version}\r\nHeaders: {FormatHeaders(request)}\r\nContent headers: {FormatHeaders(request.Content)}\r\nBody:\r\n{RedactSensitiveBody(body)}");
            }
            catch (Exception ex)
            {
                // A failure while reading or formatting only produces a warning. The request
                // itself is left to the caller.
                logger.Warn($"[{context}] Could not capture the full HTTP request for the Dev log.", ex);
            }
        }

        public static async Task<string> ReadAndLogPostResponseAsync(ILog logger, string context, HttpRequestMessage request, HttpResponseMessage response)
        {
            return await ReadAndLogResponseAsync(logger, context, request, response).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the body before any logging check, so it is returned even with logging off. A null
        /// response or null content gives an empty string.
        /// </summary>
        public static async Task<string> ReadAndLogResponseAsync(ILog logger, string context, HttpRequestMessage request, HttpResponseMessage response)
        {
            if (response == null)
            {
                return string.Empty;
            }

            var body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (IsDevMode() && logger != null && logger.IsDebugEnabled)
            {
                try
                {
                    // The request may be null here; the method and URL then print as blank.
                    logger.Debug(
                        $"[{context}] HTTP RESPONSE\r\n{request?.Method} {RedactUrl(request?.RequestUri)} HTTP/{response.Version}\r\nStatus: {(int)response.StatusCode} {response.ReasonPhrase}\r\nHeaders: {FormatHeaders(response)}\r\nContent headers: {FormatHeaders(response.Content)}\r\nBody:\r\n{RedactSensitiveBody(body)}");
                }
                catch (Exception ex)
                {
                    logger.Warn($"[{context}] Could not write the full HTTP response to the Dev log.", ex);
                }
            }

            return body;
        }

        /// <summary>
        /// Any exception from the application manager counts as not dev mode, which turns logging
        /// off.
        /// </summary>
        private static bool IsDevMode()
        {
            try
            {
                return Ralmevik.Core.Manager.ApplicationManager.GetInstance().IsStyleGuardDevMode;
            }
            catch
            {
                return false;
            }
        }

        private static string FormatHeaders(HttpRequestMessage request)
        {
            return request == null ? string.Empty : string.Join("; ", request.Headers.Select(h => h.Key + "=" + FormatHeader(h.Key, h.Value)));
        }

        private static string FormatHeaders(HttpResponseMessage response)
        {
            return response == null ? string.Empty : string.Join("; ", response.Headers.Select(h => h.Key + "=" + FormatHeader(h.Key, h.Value)));
        }

        private static string FormatHeaders(HttpContent content)
        {
            return content == null ? string.Empty : string.Join("; ", content.Headers.Select(h => h.Key + "=" + FormatHeader(h.Key, h.Value)));
        }

        /// <summary>
        /// Header values are joined with commas and then passed through body redaction, so tokens
        /// embedded in a non-sensitive header are masked too.
        /// </summary>
        private static string FormatHeader(string name, System.Collections.Generic.IEnumerable<string> values)
        {
            return IsSensitiveHeader(name) ? "[REDACTED]" : RedactSensitiveBody(string.Join(",", values));
        }

        /// <summary>
        /// Name comparison ignores case, so "authorization" is also replaced whole.
        /// </summary>
        private static bool IsSensitiveHeader(string name)
        {
            return string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "Proxy-Authorization", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "Cookie", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "Set-Cookie", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the full URI through body redaction. For example, "?token=abc&amp;x=1" becomes
        /// "?token=[REDACTED]&amp;x=1".
        /// </summary>
        private static string RedactUrl(Uri uri)
        {
            return uri == null ? string.Empty : RedactSensitiveBody(uri.ToString());
        }

        /// <summary>
        /// Null or empty input is returned unchanged.
        /// </summary>
        private static string RedactSensitiveBody(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Masks JSON string values of the listed field names, skipping escaped quotes inside
            // the value. For example, "password":"a\"b" becomes "password":"[REDACTED]".
            // Non-string values such as numbers do not match.
            value = Regex.Replace(
                value,
                "(?i)(\\\"(?:password|passwd|access[_-]?token|refresh[_-]?token|id[_-]?token|token|client[_-]?secret|email(?:address)?|user[_-]?(?:name|id|guid)|first[_-]?name|last[_-]?name|full[_-]?name|display[_-]?name|platform[_-]?computer[_-]?name|parent[_-]?app[_-]?user[_-]?name)\\\"\\s*:\\s*\\\")(?:\\\\.|[^\\\"\\\\])*(\\\")",
                "$1[REDACTED]$2");
            // Masks name=value pairs at the start of the text or after ? or &. The value ends at
            // &, #, or whitespace.
            value = Regex.Replace(
                value,
                "(?i)(^|[?&])((?:password|passwd|access[_-]?token|refresh[_-]?token|id[_-]?token|token|client[_-]?secret|email(?:address)?|user[_-]?(?:name|id|guid)|first[_-]?name|last[_-]?name|full[_-]?name|display[_-]?name|platform[_-]?computer[_-]?name|parent[_-]?app[_-]?user[_-]?name)=)[^&#\\s]*",
                "$1$2[REDACTED]");
            // Masks a data-userInfo attribute quoted with either quote type. The s flag lets the
            // value span lines, and the lazy match stops at the first closing quote of the same
            // type.
            value = Regex.Replace(
                value,
                "(?is)(data-userInfo\\s*=\\s*)([\\x27\\\"])(.*?)\\2",
                "$1$2[REDACTED]$2");
            // Rules apply in order, each on the previous rule's output.
            return value;
        }
    }
}
