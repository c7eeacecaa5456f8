// The stand-in's HTTP backend, in place of the service's API that cannot be had here: every
// api/v1/ path that the client calls, answered from memory with the bodies of the client's DTOs
// (src/Models) and the error codes that BackendApiClient maps. This file holds the listener, the
// routing, the accounts and sessions and the stored media; the routes are in the Backend.*.cs files.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace StandInServer
{
    /// <summary>An error answered as {"ok": false, "error": code} with the status and any extra fields.</summary>
    public sealed class ApiError : Exception
    {
        public ApiError(int status, string code, Dictionary<string, object> extra = null) : base(code)
        {
            Status = status;
            Extra = extra;
        }

        public int Status { get; private set; }
        public Dictionary<string, object> Extra { get; private set; }
    }

    public sealed class Account
    {
        public int Id;
        public string PublicId, Username, Email, Password, DisplayName, Role = "member";
        public string AvatarUrl, AvatarUpdatedAt, AddressDisplay, StatusMessage = string.Empty, GoogleSubject;
        public int LikeCount;
        public bool Banned;
    }

    /// <summary>A signed-in session: an account, or a guest with only a nickname.</summary>
    public sealed class Session
    {
        public string Token, Nickname;
        public Account Account;
        public bool IsGuest { get { return Account == null; } }
        /// <summary>The voice username: the account's username, or the guest's nickname.</summary>
        public string VoiceUsername { get { return IsGuest ? Nickname : Account.Username; } }
    }

    public sealed class Request
    {
        public string Method, Path;
        public NameValueCollection Query;
        public Dictionary<string, object> Body;
        public Dictionary<string, string> Params = new Dictionary<string, string>();
        public string Token;
        public HttpListenerContext Context;

        public string Text(string name)
        {
            object value;
            return Body != null && Body.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : null;
        }

        public int Number(string name)
        {
            int value;
            return int.TryParse(Text(name) ?? Query[name], out value) ? value : 0;
        }

        public bool Flag(string name)
        {
            object value;
            return Body != null && Body.TryGetValue(name, out value) && value is bool && (bool)value;
        }
    }

    public sealed partial class Backend : IDisposable
    {
        private sealed class Route
        {
            public string Method;
            public Regex Pattern;
            public Func<Request, object> Handler;
        }

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Route> _routes = new List<Route>();
        private readonly object _gate = new object();
        private readonly VoiceServer _voice;
        private readonly List<Account> _accounts = new List<Account>();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, Tuple<string, byte[]>> _media = new Dictionary<string, Tuple<string, byte[]>>();

        public Backend(VoiceServer voice, int port)
        {
            _voice = voice;
            BaseUrl = "http://localhost:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            Map("GET", "media/{name}", ServeMedia);
            MapAccounts();
            MapGoogle();
            MapChannels();
            MapModeration();
            MapCommunity();
        }

        partial void MapAccounts();
        partial void MapGoogle();
        partial void MapChannels();
        partial void MapModeration();
        partial void MapCommunity();

        public string BaseUrl { get; private set; }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Adds a route. The pattern is the path after the root, "{name}" standing for one segment
        /// that reaches the handler in Request.Params. A handler answers an object that is sent as
        /// JSON with 200, a page (see Page), a Uri to redirect to (302), or throws ApiError.
        /// </summary>
        private void Map(string method, string pattern, Func<Request, object> handler)
        {
            string regex = "^" + Regex.Replace(Regex.Escape(pattern), @"\\\{(\w+)}", "(?<$1>[^/]+)") + "$";
            _routes.Add(new Route { Method = method, Pattern = new Regex(regex), Handler = handler });
        }

        private void Serve(HttpListenerContext context)
        {
            int status = 200;
            object answer;
            string contentType = "application/json; charset=utf-8";
            try
            {
                var request = new Request { Method = context.Request.HttpMethod, Context = context,
                    Path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')),
                    Query = HttpUtility.ParseQueryString(context.Request.Url.Query) };
                string authorization = context.Request.Headers["Authorization"] ?? string.Empty;
                if (authorization.StartsWith("Bearer ", StringComparison.Ordinal)) request.Token = authorization.Substring(7).Trim();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                if (context.Request.ContentType != null && context.Request.ContentType.StartsWith("application/json", StringComparison.Ordinal) && body.Trim().Length > 0)
                    request.Body = Json.DeserializeObject(body) as Dictionary<string, object>;
                else if (body.Length > 0)
                {
                    NameValueCollection form = HttpUtility.ParseQueryString(body);
                    request.Body = form.AllKeys.Where(key => key != null).ToDictionary(key => key, key => (object)form[key]);
                }
                Route route = null;
                Match match = null;
                foreach (var candidate in _routes)
                {
                    match = candidate.Pattern.Match(request.Path);
                    if (match.Success && candidate.Method == request.Method) { route = candidate; break; }
                }
                if (route == null) throw new ApiError(404, "not_found");
                foreach (string name in route.Pattern.GetGroupNames().Where(name => !char.IsDigit(name[0]))) request.Params[name] = match.Groups[name].Value;
                lock (_gate) answer = route.Handler(request);
            }
            catch (ApiError error)
            {
                status = error.Status;
                var body = new Dictionary<string, object> { { "ok", false }, { "error", error.Message } };
                if (error.Extra != null) foreach (var pair in error.Extra) body[pair.Key] = pair.Value;
                answer = body;
            }
            catch (Exception error)
            {
                status = 400;
                answer = new Dictionary<string, object> { { "ok", false }, { "error", "invalid_request" }, { "detail", error.Message } };
            }
            var location = answer as Uri;
            if (location != null)
            {
                context.Response.Redirect(location.AbsoluteUri);
                context.Response.Close();
                return;
            }
            var page = answer as Tuple<string, byte[]>;
            if (page != null) contentType = page.Item1;
            byte[] bytes = page != null ? page.Item2 : Encoding.UTF8.GetBytes(Json.Serialize(answer));
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        /// <summary>A non-JSON answer: its content type and bytes.</summary>
        private static Tuple<string, byte[]> Page(string contentType, byte[] bytes)
        {
            return Tuple.Create(contentType, bytes);
        }

        /// <summary>{"ok": true} with the given fields added.</summary>
        private static Dictionary<string, object> Ok(params object[] pairs)
        {
            var body = new Dictionary<string, object> { { "ok", true } };
            for (int i = 0; i + 1 < pairs.Length; i += 2) body[(string)pairs[i]] = pairs[i + 1];
            return body;
        }

        public static string NewToken()
        {
            var bytes = new byte[24];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        private Session NewSession(Account account, string nickname = null)
        {
            var session = new Session { Token = NewToken(), Account = account, Nickname = nickname };
            _sessions[session.Token] = session;
            return session;
        }

        /// <summary>The session of the request's bearer token; invalid_token (401) without one.</summary>
        private Session RequireSession(Request request)
        {
            Session session;
            if (request.Token == null || !_sessions.TryGetValue(request.Token, out session) || (session.Account != null && session.Account.Banned))
                throw new ApiError(401, "invalid_token");
            return session;
        }

        /// <summary>The account of the request's session; member_required (403) for a guest.</summary>
        private Account RequireAccount(Request request)
        {
            Session session = RequireSession(request);
            if (session.IsGuest) throw new ApiError(403, "member_required");
            return session.Account;
        }

        private Account FindAccount(string username)
        {
            return _accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds an account; the first one is the admin.</summary>
        private Account AddAccount(string username, string displayName, string email, string password)
        {
            var account = new Account { Id = _accounts.Count + 1, PublicId = NewToken().Substring(0, 12), Username = username,
                DisplayName = displayName, Email = email, Password = password, Role = _accounts.Count == 0 ? "admin" : "member" };
            _accounts.Add(account);
            return account;
        }

        /// <summary>The account in the shape of AccountProfile.</summary>
        private static Dictionary<string, object> Profile(Account account)
        {
            return new Dictionary<string, object> { { "id", account.Id }, { "public_id", account.PublicId },
                { "username", account.Username }, { "display_name", account.DisplayName }, { "role", account.Role },
                { "avatar_url", account.AvatarUrl }, { "avatar_updated_at", account.AvatarUpdatedAt },
                { "address_display", account.AddressDisplay }, { "status_message", account.StatusMessage },
                { "like_count", account.LikeCount }, { "vip_active", false } };
        }

        /// <summary>A new session of the account, answered in the shape of LoginResponse.</summary>
        private Dictionary<string, object> SignIn(Account account)
        {
            Session session = NewSession(account);
            return Ok("token", session.Token, "expires_at", DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), "user", Profile(account));
        }

        /// <summary>Stores an image or other file and answers the absolute URL it is served at.</summary>
        private string StoreMedia(byte[] bytes, string contentType, string extension)
        {
            string name = NewToken().Substring(0, 16) + extension;
            _media[name] = Tuple.Create(contentType, bytes);
            return BaseUrl + "media/" + name;
        }

        private object ServeMedia(Request request)
        {
            Tuple<string, byte[]> file;
            if (!_media.TryGetValue(request.Params["name"], out file)) throw new ApiError(404, "not_found");
            return file;
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
