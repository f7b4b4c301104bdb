// Stand-in for the two HTTP APIs the widget reads usage from, for running and testing it without the
// real services or network: the OpenAI organisation costs endpoint (GET /v1/organization/costs, Admin
// key as "Authorization: Bearer") and the ElevenLabs subscription endpoint (GET /v1/user/subscription,
// key in "xi-api-key"). It listens on 127.0.0.1 at a free port (or the port given) and prints its base
// address on the first stdout line, e.g. "http://127.0.0.1:49152/".
//   usage-api.exe STATE.json [PORT]
// Every answer is computed from STATE.json, read again for each request, so it may be edited while
// the server runs:
//   { "openai": { "admin_keys": [ "sk-admin-..." ],
//                 "page_size": 2,                       optional cap on results a page holds
//                 "costs": [ { "date": "2025-05-03", "amount": 1.25, "currency": "usd",
//                              "line_item": "...", "project_id": "..." } ] },
//     "elevenlabs": { "subscriptions": { "<api key>": { "tier": "creator", "character_count": 35800,
//                     "character_limit": 100000, "next_character_count_reset_unix": 1767225600, ... } } } }
// Costs come back in one-day UTC buckets from start_time up to end_time (or now); a page holds at most
// `limit` (default 7, at most 180) results, an empty day counting as one, and next_page names the
// next one. A subscription whose reset time has passed is answered as a fresh period (count 0, next
// reset a month on). A key the state does not list gets the service's 401 answer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace UsageApiStandIn
{
    /// <summary>
    /// Handles one request at a time: Main blocks on GetContext and passes each context to Handle,
    /// which checks the path and method, reads the state file afresh and hands its openai or
    /// elevenlabs section to Costs or Subscription. Any exception thrown on the way becomes a 500
    /// JSON error instead of ending the loop. Every reply, error or not, goes out through Send,
    /// which serialises the body, sets status, type and length, and closes the response. Costs
    /// pages over a flat list of day items, so a page cursor is simply the index of the first item
    /// not yet sent.
    /// </summary>
    internal static class Program
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static string statePath;

        static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: usage-api STATE.json [PORT]");
                return 2;
            }
            statePath = Path.GetFullPath(args[0]);
            int port = args.Length == 2 ? int.Parse(args[1], CultureInfo.InvariantCulture) : FreePort();
            string prefix = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine(prefix);
            Console.Out.Flush();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try { Handle(context); }
                catch (Exception error) { Send(context.Response, 500, new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "message", error.Message }, { "type", "server_error" } } } }); }
            }
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (path != "/v1/organization/costs" && path != "/v1/user/subscription")
            {
                Send(context.Response, 404, new Dictionary<string, object> { { "detail", "Not Found" } });
                return;
            }
            if (request.HttpMethod != "GET")
            {
                Send(context.Response, 405, new Dictionary<string, object> { { "detail", "Method Not Allowed" } });
                return;
            }
            Dictionary<string, object> state;
            using (var stream = new FileStream(statePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                state = (Dictionary<string, object>)Json.DeserializeObject(reader.ReadToEnd());
            if (path == "/v1/organization/costs") Costs(context, Section(state, "openai"));
            else Subscription(context, Section(state, "elevenlabs"));
        }

        static Dictionary<string, object> Section(Dictionary<string, object> parent, string name)
        {
            object value;
            return parent != null && parent.TryGetValue(name, out value) && value is Dictionary<string, object> ? (Dictionary<string, object>)value : new Dictionary<string, object>();
        }

        static IEnumerable<object> List(Dictionary<string, object> parent, string name)
        {
            object value;
            return parent.TryGetValue(name, out value) && value is object[] ? (object[])value : Enumerable.Empty<object>();
        }

        static string Text(Dictionary<string, object> parent, string name)
        {
            object value;
            return parent != null && parent.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
        }

        static void Costs(HttpListenerContext context, Dictionary<string, object> openai)
        {
            string header = context.Request.Headers["Authorization"] ?? "";
            string key = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : "";
            if (!List(openai, "admin_keys").Any(k => k as string == key))
            {
                OpenAiError(context, 401, "Incorrect API key provided.", null, "invalid_api_key");
                return;
            }
            // Only start_time, end_time, bucket_width, limit and page are read here; project_ids
            // and group_by are ignored, so results are never filtered or grouped by them, unlike
            // the OpenAI costs endpoint, which accepts both.
            var query = context.Request.QueryString;
            long start, end = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            int limit = 7, offset = 0;
            if (!long.TryParse(query["start_time"], NumberStyles.None, CultureInfo.InvariantCulture, out start))
            { OpenAiError(context, 400, "start_time is required and must be a Unix time in seconds.", "start_time", null); return; }
            if (query["end_time"] != null && !long.TryParse(query["end_time"], NumberStyles.None, CultureInfo.InvariantCulture, out end))
            { OpenAiError(context, 400, "end_time must be a Unix time in seconds.", "end_time", null); return; }
            if ((query["bucket_width"] ?? "1d") != "1d")
            { OpenAiError(context, 400, "Only bucket_width=1d is supported for costs.", "bucket_width", null); return; }
            if (query["limit"] != null && (!int.TryParse(query["limit"], NumberStyles.None, CultureInfo.InvariantCulture, out limit) || limit < 1 || limit > 180))
            { OpenAiError(context, 400, "limit must be between 1 and 180.", "limit", null); return; }
            string page = query["page"];
            if (page != null && (!page.StartsWith("page_", StringComparison.Ordinal) || !int.TryParse(page.Substring(5), NumberStyles.None, CultureInfo.InvariantCulture, out offset)))
            { OpenAiError(context, 400, "Invalid page cursor.", "page", null); return; }
            int pageSize;
            if (int.TryParse(Text(openai, "page_size"), NumberStyles.None, CultureInfo.InvariantCulture, out pageSize) && pageSize > 0) limit = Math.Min(limit, pageSize);

            // One item per cost entry, in day order; a day without entries is one empty item.
            var entries = List(openai, "costs").OfType<Dictionary<string, object>>().ToList();
            var items = new List<KeyValuePair<DateTime, Dictionary<string, object>>>();
            DateTime stop = DateTimeOffset.FromUnixTimeSeconds(end).UtcDateTime;
            for (DateTime day = DateTimeOffset.FromUnixTimeSeconds(start).UtcDateTime.Date; day < stop; day = day.AddDays(1))
            {
                var onDay = entries.Where(e => Day(e) == day).ToList();
                if (onDay.Count == 0) items.Add(new KeyValuePair<DateTime, Dictionary<string, object>>(day, null));
                foreach (var entry in onDay) items.Add(new KeyValuePair<DateTime, Dictionary<string, object>>(day, entry));
            }
            var buckets = new List<Dictionary<string, object>>();
            foreach (var item in items.Skip(offset).Take(limit))
            {
                long bucketStart = new DateTimeOffset(item.Key, TimeSpan.Zero).ToUnixTimeSeconds();
                Dictionary<string, object> bucket = buckets.LastOrDefault();
                if (bucket == null || (long)bucket["start_time"] != bucketStart)
                {
                    bucket = new Dictionary<string, object> { { "object", "bucket" }, { "start_time", bucketStart }, { "end_time", bucketStart + 86400 }, { "results", new List<object>() } };
                    buckets.Add(bucket);
                }
                if (item.Value == null) continue;
                object amount;
                item.Value.TryGetValue("amount", out amount);
                ((List<object>)bucket["results"]).Add(new Dictionary<string, object> {
                    { "object", "organization.costs.result" },
                    { "amount", new Dictionary<string, object> { { "value", amount }, { "currency", Text(item.Value, "currency") ?? "usd" } } },
                    { "line_item", Text(item.Value, "line_item") },
                    { "project_id", Text(item.Value, "project_id") } });
            }
            bool more = offset + limit < items.Count;
            Send(context.Response, 200, new Dictionary<string, object> {
                { "object", "page" }, { "data", buckets }, { "has_more", more },
                { "next_page", more ? "page_" + (offset + limit).ToString(CultureInfo.InvariantCulture) : null } });
        }

        static DateTime? Day(Dictionary<string, object> entry)
        {
            DateTime day;
            return DateTime.TryParseExact(Text(entry, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out day) ? day : (DateTime?)null;
        }

        static void OpenAiError(HttpListenerContext context, int status, string message, string param, string code)
        {
            Send(context.Response, status, new Dictionary<string, object> { { "error", new Dictionary<string, object> {
                { "message", message }, { "type", "invalid_request_error" }, { "param", param }, { "code", code } } } });
        }

        static void Subscription(HttpListenerContext context, Dictionary<string, object> elevenlabs)
        {
            string key = context.Request.Headers["xi-api-key"];
            object found;
            if (string.IsNullOrEmpty(key) || !Section(elevenlabs, "subscriptions").TryGetValue(key, out found) || !(found is Dictionary<string, object>))
            {
                Send(context.Response, 401, new Dictionary<string, object> { { "detail", new Dictionary<string, object> {
                    { "status", string.IsNullOrEmpty(key) ? "missing_api_key" : "invalid_api_key" },
                    { "message", string.IsNullOrEmpty(key) ? "An API key is required." : "Invalid API key" } } } });
                return;
            }
            var answer = new Dictionary<string, object>((Dictionary<string, object>)found);
            long reset;
            if (long.TryParse(Text(answer, "next_character_count_reset_unix"), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out reset))
            {
                // Periods that ended while nobody asked roll forward one month at a time.
                DateTimeOffset next = DateTimeOffset.FromUnixTimeSeconds(reset), now = DateTimeOffset.UtcNow;
                if (next <= now) answer["character_count"] = 0;
                while (next <= now) next = next.AddMonths(1);
                answer["next_character_count_reset_unix"] = next.ToUnixTimeSeconds();
            }
            Send(context.Response, 200, answer);
        }

        static void Send(HttpListenerResponse response, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
