// Stand-in for the proofing server, which can't be had here. It answers the add-in's HTTP calls
// (../shared/survey/protocol.md) from users.txt, rules.txt and texts.txt: sign-in, user menu, text
// service and status, suggest entry, version notice, web links, language strings, the Office auth
// token calls (login with access_token, refresh by cookie, logout, Bearer-protected calls), and the
// Ralmevik mode's legacy ts4service calls (isConnected, menu, myDictionary; no token).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ralmevik.Stubs.Server
{
    public class ProofingServer : IDisposable
    {
        /// <summary>The client's STYLEGUARD_DEV_URL.</summary>
        public const string DefaultPrefix = "http://localhost:9002/";
        /// <summary>The client's web client app name; every REST path lies under it.</summary>
        public const string AppName = "tansaclient";
        public const string RefreshCookieName = "refresh_token";

        readonly HttpListener listener = new HttpListener();
        Thread thread;

        class Grant { public User User; public DateTime Expires; public bool Remember; public string Route; }
        class Job { public User User; public JArray Findings; public DateTime Created; }

        // Requests are handled one at a time on the listener thread, so this state needs no locks.
        readonly Dictionary<string, Grant> accessTokens = new Dictionary<string, Grant>();
        readonly Dictionary<string, Grant> refreshTokens = new Dictionary<string, Grant>();
        readonly Dictionary<string, Grant> tickets = new Dictionary<string, Grant>();
        readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();

        public string Prefix { get; }
        /// <summary>What the client's GetDefaultServerAddress() composes: prefix + app name + "/".</summary>
        public string BaseAddress => Prefix + AppName + "/";
        public ServerData Data { get; }
        public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(15);

        /// <param name="prefix">HttpListener prefix, e.g. http://localhost:9002/</param>
        /// <param name="dataDirectory">folder of users.txt, rules.txt and texts.txt; by default the program's own</param>
        public ProofingServer(string prefix = DefaultPrefix, string dataDirectory = null)
        {
            Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            Data = ServerData.Load(dataDirectory ?? DefaultDataDirectory());
        }

        static string DefaultDataDirectory()
        {
            string own = Path.GetDirectoryName(typeof(ProofingServer).Assembly.Location);
            return File.Exists(Path.Combine(own, "users.txt")) ? own : AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>A port nothing listens on now, for a prefix such as $"http://localhost:{FreePort()}/".</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            listener.Prefixes.Add(Prefix);
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true, Name = "ProofingServer" };
            thread.Start();
        }

        public void Stop()
        {
            if (listener.IsListening)
                listener.Stop();
            thread?.Join(2000);
        }

        public void Dispose()
        {
            Stop();
            listener.Close();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; } // stopped
                try { Handle(ctx); }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    try { Reply(ctx, 500, new JObject { ["isSuccess"] = false, ["message"] = e.Message }); } catch (Exception) { }
                }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath.Substring(new Uri(Prefix).AbsolutePath.Length);
            string[] p = path.Split('/');
            string method = req.HttpMethod;
            Console.WriteLine($"{method} {req.Url.PathAndQuery}");

            if (path == "") { ReplyHtml(ctx, 200, "<h1>StyleGuard stand-in server</h1><p>REST base: " + BaseAddress + "</p>"); return; }
            if (p[0] != AppName || p.Length < 2) { Reply(ctx, 404, new JObject { ["message"] = "not found" }); return; }
            string route = string.Join("/", p.Skip(1));

            if (method == "POST" && route == "api/pelrilor/login") Login(ctx, false);
            else if (method == "POST" && route == "service/pelrilor/login") Login(ctx, true);
            else if (method == "POST" && route == "service/pelrilor/refresh") Refresh(ctx);
            else if (method == "POST" && route == "service/pelrilor/logout") Logout(ctx);
            else if (method == "GET" && route == "rest/menuUi") Menu(ctx);
            else if (method == "POST" && p.Length == 4 && p[1] == "api" && p[2] == "textService") TextService(ctx);
            else if (method == "GET" && p.Length == 4 && p[1] == "api" && p[2] == "status") Status(ctx, p[3]);
            else if (method == "POST" && p.Length == 4 && p[1] == "api" && p[2] == "suggestEntry") SuggestEntry(ctx, p[3]);
            else if (method == "GET" && route == "api/notification") Notification(ctx);
            else if (method == "GET" && p.Length == 5 && p[1] == "api" && p[2] == "language") Language(ctx, p[3]);
            else if (method == "GET" && route == "rest/autologon") AutoLogon(ctx);
            else if (method == "GET" && route == "manager") Manager(ctx);
            else if (method == "GET" && route == "ts4service/isConnected") Reply(ctx, 200, "text/plain", "true");
            else if (method == "GET" && route == "ts4service/menu") LegacyMenu(ctx);
            else if (method == "GET" && route == "ts4service/myDictionary") MyDictionary(ctx);
            else if (method == "GET" && route == "forgotPassword")
                ReplyHtml(ctx, 200, "<p>The passwords of this stand-in server are kept in its users.txt.</p>");
            else Reply(ctx, 404, new JObject { ["message"] = "not found" });
        }

        // ---- sign-in and tokens ----

        void Login(HttpListenerContext ctx, bool tokenMode)
        {
            var form = ParseForm(ReadBody(ctx));
            User user = Data.FindUserByEmail(Get(form, "emailAddress"));
            if (user == null || user.Password != Get(form, "password"))
            {
                Reply(ctx, 401, new JObject { ["isSuccess"] = false, ["message"] = "Invalid user" });
                return;
            }
            var reply = new JObject
            {
                ["user"] = UserJson(user),
                ["menuContent"] = MenuHtml(user),
                ["isSuccess"] = true
            };
            if (tokenMode)
            {
                bool remember = string.Equals(Get(form, "rememberMe"), "true", StringComparison.OrdinalIgnoreCase);
                reply["access_token"] = NewAccessToken(user);
                SetRefreshCookie(ctx, NewToken(refreshTokens, new Grant { User = user, Remember = remember }), remember);
            }
            Reply(ctx, 200, reply);
        }

        void Refresh(HttpListenerContext ctx)
        {
            string old = ctx.Request.Cookies[RefreshCookieName]?.Value;
            if (old == null || !refreshTokens.TryGetValue(old, out Grant grant))
            {
                Reply(ctx, 401, new JObject { ["isSuccess"] = false, ["message"] = "no valid refresh cookie" });
                return;
            }
            // The refresh token is used once: a new one replaces it.
            refreshTokens.Remove(old);
            SetRefreshCookie(ctx, NewToken(refreshTokens, grant), grant.Remember);
            Reply(ctx, 200, new JObject { ["access_token"] = NewAccessToken(grant.User), ["isSuccess"] = true });
        }

        void Logout(HttpListenerContext ctx)
        {
            string bearer = BearerToken(ctx);
            if (bearer != null) accessTokens.Remove(bearer);
            string refresh = ctx.Request.Cookies[RefreshCookieName]?.Value;
            if (refresh != null) refreshTokens.Remove(refresh);
            ctx.Response.AppendHeader("Set-Cookie", $"{RefreshCookieName}=; Path={CookiePath}; Expires=Thu, 01 Jan 1970 00:00:00 GMT; HttpOnly");
            Reply(ctx, 200, new JObject { ["isSuccess"] = true });
        }

        string CookiePath => new Uri(BaseAddress).AbsolutePath + "service/pelrilor";

        void SetRefreshCookie(HttpListenerContext ctx, string value, bool persistent)
        {
            string expires = persistent ? "; Expires=" + DateTime.UtcNow.AddDays(30).ToString("R") : "";
            ctx.Response.AppendHeader("Set-Cookie", $"{RefreshCookieName}={value}; Path={CookiePath}{expires}; HttpOnly");
        }

        string NewAccessToken(User user) =>
            NewToken(accessTokens, new Grant { User = user, Expires = DateTime.UtcNow + AccessTokenLifetime });

        static string NewToken(Dictionary<string, Grant> store, Grant grant)
        {
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            store[token] = grant;
            return token;
        }

        static string BearerToken(HttpListenerContext ctx)
        {
            string header = ctx.Request.Headers["Authorization"];
            return header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? header.Substring(7).Trim() : null;
        }

        /// <summary>
        /// The caller of a protected call: with an Authorization header (or isTokenBasedAuth), the user
        /// of a valid, unexpired Bearer token; otherwise (legacy) the user named by userId. Null: 401.
        /// </summary>
        User Caller(HttpListenerContext ctx, string legacyUserId, bool tokenMode)
        {
            if (ctx.Request.Headers["Authorization"] != null || tokenMode)
            {
                string token = BearerToken(ctx);
                if (token == null || !accessTokens.TryGetValue(token, out Grant grant))
                    return null;
                if (grant.Expires < DateTime.UtcNow)
                {
                    accessTokens.Remove(token);
                    return null;
                }
                return grant.User;
            }
            return legacyUserId == null ? null : Data.FindUser(legacyUserId);
        }

        bool Authorized(HttpListenerContext ctx, out User user, string legacyUserId = null, bool? tokenMode = null)
        {
            var q = ctx.Request.QueryString;
            user = Caller(ctx, legacyUserId ?? q["userId"],
                           tokenMode ?? string.Equals(q["isTokenBasedAuth"], "true", StringComparison.OrdinalIgnoreCase));
            if (user != null) return true;
            ctx.Response.AppendHeader("WWW-Authenticate", "Bearer");
            Reply(ctx, 401, new JObject { ["isSuccess"] = false, ["message"] = "not signed in, or the token is not valid" });
            return false;
        }

        // ---- user menu ----

        void Menu(HttpListenerContext ctx)
        {
            if (Authorized(ctx, out User user))
                Reply(ctx, 200, "text/html", MenuHtml(user));
        }

        static JObject UserJson(User user) => new JObject
        {
            ["id"] = user.Id, ["userId"] = user.Id, ["firstName"] = user.FirstName,
            ["lastName"] = user.LastName, ["email"] = user.Email
        };

        /// <summary>
        /// The menu as both client parsers read it (protocol.md §5): well-formed XML, the user as raw
        /// JSON in a single-quoted data-userInfo, then one link per profile, the first one proofed with.
        /// </summary>
        static string MenuHtml(User user)
        {
            // EscapeHtml turns ' " < > & inside values into \u00XX, so the JSON is safe in the attribute.
            string userJson = JsonConvert.SerializeObject(UserJson(user),
                new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
            var html = new StringBuilder("<ul>\n");
            html.Append($"<li id=\"userInfo\" data-userInfo='{userJson}'></li>\n");
            foreach (Profile profile in user.Profiles)
                html.Append(ProfileItem(profile, "p" + Plain(profile.Id), "proofing", profile.Name));
            return html.Append("</ul>").ToString();
        }

        static string ProfileItem(Profile profile, string id, string serviceName, string title) =>
            $"<li><a id=\"{id}\" href=\"#\" data-profileId=\"{Plain(profile.Id)}\" data-profileName=\"{Plain(profile.Name)}\"" +
            $" data-profileLangCode=\"{Plain(profile.LangCode)}\" data-serviceName=\"{serviceName}\" data-serviceId=\"{Plain(profile.ServiceId)}\"" +
            $" data-maxChars=\"\" data-violationCode=\"\">{Plain(title)}</a></li>\n";

        /// <summary>The user a ts4service call names by userId: Ralmevik mode sends the user name, here the id or sign-in name.</summary>
        User LegacyUser(HttpListenerContext ctx) =>
            Data.FindUser(ctx.Request.QueryString["userId"]) ?? Data.FindUserByEmail(ctx.Request.QueryString["userId"]);

        /// <summary>
        /// The Ralmevik-mode menu (ts4service/menu, protocol.md §7), read by ParseMenuResponseAndCreateMenuItems:
        /// the profiles first (the first is proofed with), hyphenation if supported, a separator, clear
        /// hyphenation, connection if required, about, my dictionary. An unknown user gets a login item and
        /// the connection item. Titles are the language strings of langCode.
        /// </summary>
        void LegacyMenu(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            Dictionary<string, string> texts = Data.TextsFor(q["langCode"] ?? "en");
            string T(string key) => texts.TryGetValue(key, out string text) ? text : key;
            string Item(string id, string key, string href = "#") => $"<li><a id=\"{id}\" href=\"{href}\">{Plain(T(key))}</a></li>\n";
            User user = LegacyUser(ctx);
            bool hyphenation = q["isHyphenationSupported"] == "true" && user?.Profiles.Count > 0;
            var html = new StringBuilder("<ul>\n");
            if (user == null) html.Append(Item("loginMenu", "loginDialog.logIn", BaseAddress + "pelrilor/login.html"));
            else html.Append(string.Concat(user.Profiles.Select(pr => ProfileItem(pr, "p" + Plain(pr.Id), "proofing", pr.Name))))
                     .Append(hyphenation ? ProfileItem(user.Profiles[0], "hyphenationMenu", "hyphenation", T("popupMenu.hyphenation")) : "")
                     .Append("<li>-</li>\n").Append(hyphenation ? Item("clearHyphenationPointsMenu", "popupMenu.clearHyphenation") : "");
            if (q["connectionMenuRequired"] == "true") html.Append(Item("cmdRalmevikConnectionMode", "popupMenu.connection"));
            if (user != null) html.Append(Item("aboutMenu", "popupMenu.about", Prefix + "?about")).Append(Item("goToDictionaryMenu", "popupMenu.myDictionary"));
            Reply(ctx, 200, "text/html", html.Append("</ul>").ToString());
        }

        /// <summary>Drops the characters that would break the menu's XML or the client's tag format.</summary>
        static string Plain(string value) => new string((value ?? "").Where(c => ";=&<>\"'".IndexOf(c) < 0).ToArray());

        // ---- text service, status, suggest entry ----

        void TextService(HttpListenerContext ctx)
        {
            JObject body;
            try { body = JObject.Parse(ReadBody(ctx)); }
            catch (JsonException) { Reply(ctx, 400, new JObject { ["result"] = -1, ["message"] = "body is not JSON" }); return; }
            if (!Authorized(ctx, out User user, (string)body["system"]?["userId"] ?? "", (bool?)body["isTokenBasedAuth"] == true))
                return;
            string profileId = (string)body["service"]?["dictionaryId"];
            Profile profile = user.Profiles.FirstOrDefault(pr => pr.Id == profileId);
            if (profile == null)
            {
                Reply(ctx, 404, new JObject { ["result"] = -1, ["message"] = $"no profile {profileId} for this user" });
                return;
            }
            if (profile.LicenceEnded)
            {
                Reply(ctx, 200, new JObject { ["result"] = 3, ["sessionId"] = null, ["message"] = $"licence ended {profile.LicenceEnds:yyyy-MM-dd}" });
                return;
            }
            var texts = (body["service"]?["texts"] as JArray ?? new JArray())
                .Select(t => new KeyValuePair<int, string>((int?)t["id"] ?? 0, (string)t["text"] ?? ""));
            // Jobs older than ten minutes are dropped; a client polls for its result within seconds.
            foreach (string old in jobs.Where(j => j.Value.Created < DateTime.UtcNow.AddMinutes(-10)).Select(j => j.Key).ToList())
                jobs.Remove(old);
            string sessionId = Guid.NewGuid().ToString("N");
            jobs[sessionId] = new Job { User = user, Findings = Data.Analyse(user, texts), Created = DateTime.UtcNow };
            Reply(ctx, 200, new JObject { ["result"] = 0, ["sessionId"] = sessionId });
        }

        void Status(HttpListenerContext ctx, string sessionId)
        {
            if (!Authorized(ctx, out User user))
                return;
            if (!jobs.TryGetValue(sessionId, out Job job) || job.User != user)
            {
                Reply(ctx, 404, new JObject { ["result"] = -1, ["message"] = "no such session" });
                return;
            }
            Reply(ctx, 200, new JObject { ["result"] = 1, ["percentageDone"] = 100, ["f"] = job.Findings });
        }

        void SuggestEntry(HttpListenerContext ctx, string profileId)
        {
            if (!Authorized(ctx, out User user))
                return;
            if (user.Profiles.All(pr => pr.Id != profileId))
            {
                Reply(ctx, 404, new JObject { ["isSuccess"] = false, ["message"] = $"no profile {profileId} for this user" });
                return;
            }
            string word = null;
            try { word = ((string)JObject.Parse(ReadBody(ctx))["replace"])?.Trim(); }
            catch (JsonException) { }
            if (string.IsNullOrEmpty(word))
            {
                Reply(ctx, 400, new JObject { ["isSuccess"] = false, ["message"] = "replace is empty" });
                return;
            }
            user.Words.Add(word);
            Reply(ctx, 200, new JObject { ["isSuccess"] = true, ["replace"] = word });
        }

        // ---- version notice, language strings, web links ----

        void Notification(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            var notices = new JArray();
            if (q["typeId"] == "1" && Data.LatestVersion != null
                && Version.TryParse(q["extensionVersion"] ?? "", out Version current) && current < Data.LatestVersion)
            {
                string Fill(string s) => s.Replace("{latest}", Data.LatestVersion.ToString()).Replace("{current}", current.ToString());
                notices.Add(new JObject
                {
                    ["title"] = Fill(Data.ReleaseTitle),
                    ["content"] = Fill(Data.ReleaseContent),
                    ["id"] = Data.LatestVersion.Major * 10000 + Data.LatestVersion.Minor * 100 + Math.Max(0, Data.LatestVersion.Build)
                });
            }
            Reply(ctx, 200, notices);
        }

        /// <summary>{"client":{"loginDialog":{"title":{"text":"Log in"}}}} from the keys "loginDialog.title" etc.</summary>
        void Language(HttpListenerContext ctx, string culture)
        {
            var client = new JObject();
            foreach (var text in Data.TextsFor(culture))
            {
                JObject node = client;
                foreach (string part in text.Key.Split('.'))
                {
                    if (!(node[part] is JObject child))
                        node[part] = child = new JObject();
                    node = child;
                }
                node["text"] = text.Value;
            }
            Reply(ctx, 200, new JObject { ["client"] = client });
        }

        static readonly string[] WebRoutes = { "entriesList", "guides", "dashboard", "license" };

        /// <summary>The body is the URL the add-in opens: the manager page, with a ticket that signs the user in once.</summary>
        void AutoLogon(HttpListenerContext ctx)
        {
            if (!Authorized(ctx, out User user))
                return;
            string route = ctx.Request.QueryString["routePath"];
            if (!WebRoutes.Contains(route))
            {
                Reply(ctx, 400, "text/plain", "unknown routePath");
                return;
            }
            string ticket = NewToken(tickets, new Grant { User = user, Route = route });
            Reply(ctx, 200, "text/plain", BaseAddress + "manager?ticket=" + ticket);
        }

        /// <summary>ts4service/myDictionary: the body is the URL of the user's dictionary entries on the manager page.</summary>
        void MyDictionary(HttpListenerContext ctx)
        {
            User user = LegacyUser(ctx);
            if (user == null) Reply(ctx, 404, "text/plain", "no such user");
            else Reply(ctx, 200, "text/plain", BaseAddress + "manager?ticket=" + NewToken(tickets, new Grant { User = user, Route = "entriesList" }));
        }

        void Manager(HttpListenerContext ctx)
        {
            string ticket = ctx.Request.QueryString["ticket"] ?? "";
            if (!tickets.TryGetValue(ticket, out Grant grant))
            {
                ReplyHtml(ctx, 401, "<p>This link has been used or is not valid. Open it again from the add-in.</p>");
                return;
            }
            tickets.Remove(ticket);
            User u = grant.User;
            string Enc(string s) => WebUtility.HtmlEncode(s);
            string body =
                grant.Route == "entriesList" ? "<h2>Dictionary entries</h2><ul>" + string.Concat(u.Words.OrderBy(w => w).Select(w => $"<li>{Enc(w)}</li>")) + "</ul>" :
                grant.Route == "guides" ? "<h2>Dictionaries</h2><ul>" + string.Concat(u.Profiles.Select(pr => $"<li>{Enc(pr.Name)} ({Enc(pr.LangCode)})</li>")) + "</ul>" :
                grant.Route == "license" ? "<h2>Licence</h2><ul>" + string.Concat(u.Profiles.Select(pr =>
                    $"<li>{Enc(pr.Name)}: {(pr.LicenceEnded ? "ended" : "valid until")} {pr.LicenceEnds:yyyy-MM-dd}</li>")) + "</ul>" :
                $"<h2>Statistics</h2><p>Texts proofed: {u.TextsAnalysed}. Findings: {u.FindingsReported}.</p>";
            ReplyHtml(ctx, 200, $"<p>Signed in as {Enc(u.FirstName)} {Enc(u.LastName)} &lt;{Enc(u.Email)}&gt;</p>" + body);
        }

        // ---- plumbing ----

        static string ReadBody(HttpListenerContext ctx)
        {
            using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
                return reader.ReadToEnd();
        }

        static Dictionary<string, string> ParseForm(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                form[Unescape(kv[0])] = kv.Length > 1 ? Unescape(kv[1]) : "";
            }
            return form;
        }

        static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        static string Get(Dictionary<string, string> form, string key) => form.TryGetValue(key, out string v) ? v : null;

        static void Reply(HttpListenerContext ctx, int status, JToken json) =>
            Reply(ctx, status, "application/json", json.ToString(Formatting.None));

        static void ReplyHtml(HttpListenerContext ctx, int status, string body) =>
            Reply(ctx, status, "text/html", "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>StyleGuard</title></head><body>" + body + "</body></html>");

        static void Reply(HttpListenerContext ctx, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType + "; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }
    }
}
