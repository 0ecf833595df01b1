/*
 * Turns an HTML fragment into WPF inline text, and reads a UserMenu from a server's user-menu
 * HTML. ParseHtmlToInlines strips html and paragraph tags and makes paragraphs and line breaks
 * into newlines. It then yields decoded text runs between anchors and a Hyperlink for each anchor,
 * and a click on that link opens only an absolute http, https or mailto URI through the shell.
 * ConvertHtmlToUserMenu deserializes a JSON user from the data-userInfo attribute of li#userInfo.
 * It then either saves that user's details to settings or, when OfficeAuthSession.IsEnabled,
 * blanks the identity fields and clears the persisted identity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Documents;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using log4net;
using Ralmevik.Core.Login;
using Ralmevik.Core.Utils;
using Newtonsoft.Json;

namespace Ralmevik.Core.Utils
{
    class JsonUtils
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(JsonUtils));
        /// <summary>
        /// This is an iterator, so the null check and all replacements run only when the result is
        /// first enumerated, and each enumeration builds new Run and Hyperlink objects. Example:
        /// "Hi&lt;br&gt;see &lt;a href='x'&gt;X&lt;/a&gt;." yields Run "Hi\nsee ", then a Hyperlink
        /// showing "X", then Run ".".
        /// </summary>
        public static IEnumerable<Inline> ParseHtmlToInlines(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                yield break ;

            // Remove radera bort html eller p när det finns i text
            html = Regex.Replace(html, @"<\/?html>", "", RegexOptions.IgnoreCase);
            // An opening <p> becomes a newline and a closing </p> is dropped, so
            // "<p>a</p><p>b</p>" becomes "\na\nb".
            html = Regex.Replace(html, @"<p>", "\n", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"</p>", "", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);


            
            string pattern = @"<a href=['""](.*?)['""]>(.*?)</a>";
            
            var matches = Regex.Matches(html, pattern, RegexOptions.IgnoreCase);

            int lastIndex = 0;

            foreach (Match match in matches)
            {
                // Add text before link
                if (match.Index > lastIndex)
                {
                    string beforeText = html.Substring(lastIndex, match.Index - lastIndex);
                    yield return new Run(System.Web.HttpUtility.HtmlDecode(beforeText));
                }

                // Create hyperlink; the href is HTML text, so its entities (such as &amp;) are
                // decoded.
                string url = System.Web.HttpUtility.HtmlDecode(match.Groups[1].Value);
                string linkText = match.Groups[2].Value;

                // A relative href is kept as a relative Uri, which the handler below does not open.
                var hyperlink = new Hyperlink(new Run(linkText))
                {
                    NavigateUri = new Uri(url, UriKind.RelativeOrAbsolute)
                };

                // Both branches set Handled, so the navigation ends here; a relative URI or one
                // with another scheme is only logged.
                hyperlink.RequestNavigate += (s, e) =>
                {
                    if (IsWebOrMailUri(e.Uri))
                    {
                        // IsWebOrMailUri has already checked IsAbsoluteUri, which AbsoluteUri
                        // requires; UseShellExecute passes the URI to the system's default
                        // handler.
                        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                    }
                    else
                    {
                        logger.Warn("Ignored link with unsupported scheme: " + e.Uri);
                    }
                    e.Handled = true;
                };

                yield return hyperlink;
                lastIndex = match.Index + match.Length;
            }

            // Add remaining text
            if (lastIndex < html.Length)
            {
                string remainingText = html.Substring(lastIndex);
                yield return new Run(System.Web.HttpUtility.HtmlDecode(remainingText));
            }            
        }

        private static bool IsWebOrMailUri(Uri uri)
        {
            return uri != null && uri.IsAbsoluteUri
                && (uri.Scheme == Uri.UriSchemeHttp
                    || uri.Scheme == Uri.UriSchemeHttps
                    || uri.Scheme == Uri.UriSchemeMailto);
        }

        /// <summary>
        /// Konvertera HTML till UserMenu objekt
        /// </summary>
        /// <param name="html"></param>
        /// <returns></returns>
        public static UserMenu ConvertHtmlToUserMenu(string html)
        {
            // The menu is created outside the try so that a result comes back even when parsing
            // throws; in that case isSuccess is false and menuContent is set only if parsing got
            // that far.
            UserMenu userMenu = new UserMenu();
            try
            {
                var doc = new HtmlDocument();
                doc.LoadHtml(html);
                string userJson = doc.DocumentNode.SelectSingleNode("//li[@id='userInfo']")?.GetAttributeValue("data-userInfo", null);
                
                if (!string.IsNullOrEmpty(userJson))
                {
                    userMenu.user = JsonConvert.DeserializeObject<User>(userJson);
                }
                
                userMenu.menuContent = html;
                // Success means a user was deserialized; HTML without the attribute still fills
                // menuContent but gives isSuccess false.
                userMenu.isSuccess = userMenu.user != null;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to convert HTML to UserMenu", ex);
                userMenu.isSuccess = false;
            }

            // This runs after the try whether or not parsing failed; with the flag off and no
            // user, the settings stay as they were.
            if (OfficeAuthSession.IsEnabled)
            {
                if (userMenu.user != null)
                {
                    userMenu.user.id = null;
                    userMenu.user.userId = null;
                    userMenu.user.email = null;
                }
                PelrilorSettingsUtils.ClearPersistedOfficeIdentity();
            }
            else if(userMenu.user != null)
            {
                PelrilorSettingsUtils.UserId = userMenu.user.id;
                PelrilorSettingsUtils.EmailAddress = userMenu.user.email;
                PelrilorSettingsUtils.FirstName = userMenu.user.firstName;
                PelrilorSettingsUtils.LastName = userMenu.user.lastName;
            }
            
            //reset use error message when login/logut to the server
            UserErrorMessageUtils.showErrorUserMessage = false;
            
            return userMenu;
        }
    }
}
