// Stand-in for the Codex command-line tool (codex.exe), for running and testing the widget's Codex
// connection without the real tool or network. Only `codex app-server` is served: JSON-RPC with one
// JSON object a line on stdin/stdout, answering the requests CodexService sends (initialize,
// account/read, account/rateLimits/read, account/login/start) and sending the notification
// account/login/completed when a sign-in ends. Its state lives in CODEX_HOME (default ~/.codex):
//   auth.json         the signed-in account, written by a sign-in:
//                     { "auth_mode": "chatgpt", "email": "...", "plan_type": "plus", "last_refresh": "..." }
//   rate-limits.json  the limits to report, written by the user or a test; limit id to snapshot:
//                     { "codex": { "primary": { "usedPercent": 25, "windowDurationMins": 300, "resetsAt": <unix s> },
//                                  "secondary": { ... }, "credits": { "hasCredits": true, "balance": "12" } } }
//                     A window whose resetsAt has passed is reported as a fresh window (0% used).
// There is no sign-in page: account/login/start listens on a loopback port and answers with an
// https address on the unresolvable host auth.invalid whose redirect_uri and state name that port.
// The sign-in ends when the redirect_uri is requested with that state and either code (with the
// account granted in the optional email and plan) or error, e.g.
//   curl "http://127.0.0.1:PORT/auth/callback?state=STATE&code=1&email=me@example.com&plan=plus"
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CodexStandIn
{
    internal static class Program
    {
        private const string SignInPage = "https://auth.invalid/oauth/authorize";
        private static readonly object OutputLock = new object();
        private static TextWriter output;
        private static string home;
        private static PendingLogin login;

        private static int Main(string[] args)
        {
            // With no arguments the real codex starts its interactive terminal interface, and it
            // has other subcommands such as exec and login. Here anything but app-server prints
            // the usage line and exits with code 2.
            if (args.Length == 0 || args[0] != "app-server")
            {
                Console.Error.WriteLine("usage: codex app-server   (this stand-in serves only the app-server)");
                return 2;
            }
            home = Environment.GetEnvironmentVariable("CODEX_HOME");
            if (string.IsNullOrWhiteSpace(home)) home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
            var utf8 = new UTF8Encoding(false);
            output = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
            var input = new StreamReader(Console.OpenStandardInput(), utf8);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                Dictionary<string, object> message;
                try { message = new JavaScriptSerializer().DeserializeObject(line) as Dictionary<string, object>; }
                catch (Exception) { message = null; }
                if (message == null) { Console.Error.WriteLine("ignored a line that is not a JSON object"); continue; }
                object id, method, parameters;
                message.TryGetValue("method", out method);
                message.TryGetValue("params", out parameters);
                // Notifications (initialized) and replies to the server get no answer.
                if (!message.TryGetValue("id", out id) || !(method is string)) continue;
                try { Send(new Dictionary<string, object> { { "id", id }, { "result", Handle((string)method, parameters as Dictionary<string, object>) } }); }
                catch (RpcError error) { Send(new Dictionary<string, object> { { "id", id }, { "error", new Dictionary<string, object> { { "code", error.Code }, { "message", error.Message } } } }); }
            }
            if (login != null) login.Stop();
            return 0;
        }

        private static object Handle(string method, Dictionary<string, object> parameters)
        {
            switch (method)
            {
                case "initialize":
                    return new Dictionary<string, object> { { "userAgent", "codex-stand-in/" + typeof(Program).Assembly.GetName().Version } };
                case "account/read":
                    return new Dictionary<string, object> { { "account", Account() }, { "requiresOpenaiAuth", true } };
                case "account/rateLimits/read":
                    return RateLimits();
                case "account/login/start":
                    string type = Text(parameters, "type");
                    if (type != "chatgpt") throw new RpcError(-32602, "unsupported login type: " + (type ?? "(none)"));
                    // A new sign-in replaces one still waiting for its browser.
                    if (login != null) login.Stop();
                    login = new PendingLogin();
                    return new Dictionary<string, object> { { "type", "chatgpt" }, { "loginId", login.Id }, { "authUrl", login.AuthUrl } };
                default:
                    throw new RpcError(-32601, "method not found: " + method);
            }
        }

        private static Dictionary<string, object> Account()
        {
            Dictionary<string, object> auth = ReadJson("auth.json");
            if (auth == null) return null;
            var account = new Dictionary<string, object> { { "type", Text(auth, "auth_mode") } };
            if (Text(auth, "email") != null) account["email"] = Text(auth, "email");
            if (Text(auth, "plan_type") != null) account["planType"] = Text(auth, "plan_type");
            return account;
        }

        private static object RateLimits()
        {
            Dictionary<string, object> account = Account();
            if (account == null || (string)account["type"] != "chatgpt") throw new RpcError(-32600, "not logged in with ChatGPT: sign in to read rate limits");
            Dictionary<string, object> limits = ReadJson("rate-limits.json") ?? new Dictionary<string, object>();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (object value in limits.Values)
            {
                var snapshot = value as Dictionary<string, object>;
                if (snapshot == null) continue;
                Roll(snapshot, "primary", now);
                Roll(snapshot, "secondary", now);
                if (!snapshot.ContainsKey("planType") && account.ContainsKey("planType")) snapshot["planType"] = account["planType"];
            }
            object main;
            if (!limits.TryGetValue("codex", out main)) main = limits.Values.FirstOrDefault();
            return new Dictionary<string, object> { { "rateLimits", main }, { "rateLimitsByLimitId", limits.Count == 0 ? null : limits } };
        }

        /// <summary>A window past its reset starts over: nothing used, next reset one or more lengths on.</summary>
        private static void Roll(Dictionary<string, object> snapshot, string name, long now)
        {
            object value;
            var window = snapshot.TryGetValue(name, out value) ? value as Dictionary<string, object> : null;
            double? resets = Number(window, "resetsAt"), minutes = Number(window, "windowDurationMins");
            if (!resets.HasValue || !minutes.HasValue || minutes.Value <= 0 || resets.Value > now) return;
            double length = minutes.Value * 60;
            window["resetsAt"] = (long)(resets.Value + (Math.Floor((now - resets.Value) / length) + 1) * length);
            window["usedPercent"] = 0;
        }

        private static Dictionary<string, object> ReadJson(string name)
        {
            string path = Path.Combine(home, name);
            if (!File.Exists(path)) return null;
            Dictionary<string, object> data;
            try { data = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>; }
            catch (Exception exception) { throw new RpcError(-32603, "cannot read " + path + ": " + exception.Message); }
            if (data == null) throw new RpcError(-32603, path + " does not hold a JSON object");
            return data;
        }

        private static string Text(Dictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) ? value as string : null;
        }

        private static double? Number(Dictionary<string, object> data, string key)
        {
            object value; double parsed;
            if (data == null || !data.TryGetValue(key, out value) || value == null || value is bool) return null;
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : (double?)null;
        }

        private static void Send(Dictionary<string, object> message)
        {
            lock (OutputLock) output.WriteLine(new JavaScriptSerializer().Serialize(message));
        }

        private sealed class RpcError : Exception
        {
            internal readonly int Code;
            internal RpcError(int code, string message) : base(message) { Code = code; }
        }

        /// <summary>One browser sign-in: the loopback listener its redirect_uri names.</summary>
        private sealed class PendingLogin
        {
            internal readonly string Id = Guid.NewGuid().ToString();
            internal readonly string AuthUrl;
            private readonly string state = Guid.NewGuid().ToString("N");
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

            internal PendingLogin()
            {
                listener.Start();
                string redirect = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture) + "/auth/callback";
                AuthUrl = SignInPage + "?response_type=code&client_id=codex-stand-in&redirect_uri=" + Uri.EscapeDataString(redirect) + "&state=" + state;
                new Thread(Serve) { IsBackground = true }.Start();
            }

            internal void Stop() { listener.Stop(); }

            private void Serve()
            {
                try
                {
                    bool done = false;
                    while (!done)
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            // A request that stalls or drops only loses its own connection.
                            client.ReceiveTimeout = 10000;
                            try { done = Answer(client.GetStream()); }
                            catch (IOException) { }
                        }
                    listener.Stop();
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }

            /// <summary>Answers one request to the listener; true when it ended the sign-in.</summary>
            private bool Answer(Stream stream)
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                Uri target;
                if (request.Length < 2 || !Uri.TryCreate(new Uri("http://127.0.0.1/"), request[1], out target) || target.AbsolutePath != "/auth/callback")
                { Reply(stream, "404 Not Found", "Not found."); return false; }
                var query = new Dictionary<string, string>();
                foreach (string pair in target.Query.TrimStart('?').Split('&'))
                {
                    int equals = pair.IndexOf('=');
                    string value = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
                    if (value.Length > 0) query[Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals))] = value;
                }
                string given, error, code, email, plan;
                if (!query.TryGetValue("state", out given) || given != state) { Reply(stream, "400 Bad Request", "This sign-in address is stale or altered."); return false; }
                if (query.TryGetValue("error", out error)) { string description; if (query.TryGetValue("error_description", out description)) error = description; }
                else if (!query.TryGetValue("code", out code)) { Reply(stream, "400 Bad Request", "The sign-in returned neither code nor error."); return false; }
                else
                {
                    var auth = new Dictionary<string, object> { { "auth_mode", "chatgpt" }, { "last_refresh", DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture) } };
                    if (query.TryGetValue("email", out email)) auth["email"] = email;
                    if (query.TryGetValue("plan", out plan)) auth["plan_type"] = plan;
                    try
                    {
                        Directory.CreateDirectory(home);
                        // The file written here holds only the mode, the given email and plan, and
                        // the refresh time. The real tool keeps its OAuth tokens in auth.json.
                        File.WriteAllText(Path.Combine(home, "auth.json"), new JavaScriptSerializer().Serialize(auth));
                    }
                    catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                    { error = "could not save auth.json: " + exception.Message; }
                }
                try { Reply(stream, "200 OK", error == null ? "Signed in to Codex. You can close this window." : "Sign-in failed: " + error); }
                catch (IOException) { }
                Send(new Dictionary<string, object> { { "method", "account/login/completed" }, { "params", new Dictionary<string, object> { { "loginId", Id }, { "success", error == null }, { "error", error } } } });
                return true;
            }

            private static void Reply(Stream stream, string status, string text)
            {
                byte[] body = Encoding.UTF8.GetBytes(text + "\n");
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
                stream.Flush();
            }
        }
    }
}
