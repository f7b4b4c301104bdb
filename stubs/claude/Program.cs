// Stand-in for the Claude Code command-line tool (claude.exe), for running and testing the widget's
// direct limit query (ClaudeQuotaService) without the real tool, a sign-in or network. It serves:
//   claude --version                 the version from the state file (else this program's version)
//   claude --help                    the options below
//   claude [--safe-mode] [--setting-sources ""] auth status [--json]
//                                    the signed-in account (exit 1 when signed out)
//   claude --print --input-format stream-json --output-format stream-json [options]
//                                    a control session: one JSON object a line on stdin/stdout,
//                                    answering control_request "initialize" and "get_usage".
//                                    It answers no prompts and prints no system/init line.
// Its state lives in <CLAUDE_CONFIG_DIR or ~/.claude>/stand-in.json, written by the user or a test,
// and is read again for every request:
//   { "version": "2.1.304",
//     "account": { "email": "me@example.com", "authMethod": "claude.ai", "apiProvider": "firstParty",
//                  "orgId": "org-1", "subscriptionType": "max" },          (absent or null: signed out)
//     "limits": { "five_hour": { "utilization": 25, "resets_at": "2030-01-01T05:00:00Z" },
//                 "seven_day": { "utilization": 60, "resets_at": "2030-01-06T00:00:00Z" } } }
//                                                                          (absent: no subscription limits)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace ClaudeStandIn
{
    internal static class Program
    {
        /// <summary>
        /// Only these options and the short forms -v and -h are known here. Options that the real
        /// claude accepts but this list lacks, such as -p, --resume or --allowedTools, end the run
        /// with the unknown-option error and exit code 1.
        /// </summary>
        static readonly string[] ValueOptions = { "--input-format", "--output-format", "--tools", "--disallowedTools", "--permission-mode", "--permission-prompts", "--mcp-config", "--setting-sources", "--settings", "--model", "--session-id" };
        static readonly string[] SwitchOptions = { "--print", "--verbose", "--safe-mode", "--restricted", "--strict-mcp-config", "--disable-slash-commands", "--no-chrome", "--no-session-persistence", "--json", "--version", "--help" };
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static TextWriter output;

        static int Main(string[] args)
        {
            output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var options = new Dictionary<string, string>();
            var words = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "-v") arg = "--version";
                if (arg == "-h") arg = "--help";
                if (ValueOptions.Contains(arg))
                {
                    if (i + 1 >= args.Length) return Fail("error: option '" + arg + "' argument missing");
                    options[arg] = args[++i];
                }
                else if (SwitchOptions.Contains(arg)) options[arg] = "";
                else if (arg.StartsWith("-", StringComparison.Ordinal)) return Fail("error: unknown option '" + arg + "'");
                else words.Add(arg);
            }
            try
            {
                if (options.ContainsKey("--version")) { output.WriteLine(Version() + " (Claude Code)"); return 0; }
                if (options.ContainsKey("--help")) { Help(); return 0; }
                if (words.Count == 2 && words[0] == "auth" && words[1] == "status") return AuthStatus(options.ContainsKey("--json"));
                if (words.Count > 0) return Fail("error: unknown command '" + string.Join(" ", words) + "'");
                // The real claude refuses --print with stream-json output unless --verbose is also
                // given. This stub opens the session without that check.
                if (options.ContainsKey("--print") && Option(options, "--input-format") == "stream-json" && Option(options, "--output-format") == "stream-json")
                    return Session(Option(options, "--session-id") ?? Guid.NewGuid().ToString("D"), Option(options, "--permission-mode") ?? "default");
                return Fail("error: this stand-in answers no prompts; use --print with stream-json input and output for a control session");
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException || error is InvalidOperationException)
            {
                return Fail("error: " + error.Message);
            }
        }

        static int Fail(string message) { Console.Error.WriteLine(message); return 1; }

        static string Option(Dictionary<string, string> options, string name) { string value; return options.TryGetValue(name, out value) ? value : null; }

        static void Help()
        {
            output.WriteLine("Usage: claude [options] [command]");
            output.WriteLine();
            output.WriteLine("Options:");
            foreach (string option in ValueOptions) output.WriteLine("  " + option + " <value>");
            foreach (string option in SwitchOptions) output.WriteLine("  " + option);
            output.WriteLine();
            output.WriteLine("Commands:");
            output.WriteLine("  auth status [--json]   Show the signed-in account");
        }

        static string ConfigDirectory()
        {
            string configured = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
            return string.IsNullOrWhiteSpace(configured) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude") : configured;
        }

        static Dictionary<string, object> State()
        {
            string path = Path.Combine(ConfigDirectory(), "stand-in.json");
            if (!File.Exists(path)) return new Dictionary<string, object>();
            var state = Json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
            if (state == null) throw new InvalidOperationException(path + " does not hold a JSON object.");
            return state;
        }

        static Dictionary<string, object> Object(Dictionary<string, object> value, string key) { object found; return value != null && value.TryGetValue(key, out found) ? found as Dictionary<string, object> : null; }

        static string Text(Dictionary<string, object> value, string key) { object found; return value != null && value.TryGetValue(key, out found) ? found as string : null; }

        static string Version() { return Text(State(), "version") ?? Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }

        static int AuthStatus(bool json)
        {
            var account = Object(State(), "account");
            var status = new Dictionary<string, object> { { "loggedIn", account != null } };
            if (account != null) foreach (var field in account) status[field.Key] = field.Value;
            else { status["authMethod"] = "none"; status["apiProvider"] = "firstParty"; }
            if (json) output.WriteLine(Json.Serialize(status));
            else output.WriteLine(account == null ? "Not logged in. Run claude to sign in." : "Logged in as " + Text(account, "email") + " (" + Text(account, "authMethod") + ")");
            return account == null ? 1 : 0;
        }

        static int Session(string sessionId, string permissionMode)
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                var message = Json.DeserializeObject(line) as Dictionary<string, object>;
                // The real tool answers a user message as a prompt. Here such a message gets only
                // this stderr line and no reply on stdout, and the loop goes on reading.
                if (Text(message, "type") != "control_request") { Console.Error.WriteLine("error: only control requests are answered"); continue; }
                string requestId = Text(message, "request_id");
                string subtype = Text(Object(message, "request"), "subtype");
                var reply = new Dictionary<string, object> { { "subtype", "success" }, { "request_id", requestId } };
                var state = State();
                var account = Object(state, "account");
                if (subtype == "initialize")
                {
                    var shown = new Dictionary<string, object>();
                    if (account != null) foreach (string key in new[] { "email", "organization", "subscriptionType", "apiProvider" }) if (account.ContainsKey(key)) shown[key] = account[key];
                    reply["response"] = new Dictionary<string, object> { { "commands", new object[0] }, { "output_style", "default" }, { "current_permission_mode", permissionMode }, { "account", shown } };
                }
                else if (subtype == "get_usage")
                {
                    var limits = Object(state, "limits");
                    reply["response"] = new Dictionary<string, object> {
                        { "subscription_type", Text(account, "subscriptionType") },
                        { "rate_limits_available", account != null && limits != null && limits.Count > 0 },
                        { "rate_limits", account == null ? null : limits } };
                }
                else
                {
                    reply["subtype"] = "error";
                    reply["error"] = "Unsupported control request subtype: " + subtype;
                }
                output.WriteLine(Json.Serialize(new Dictionary<string, object> { { "type", "control_response" }, { "session_id", sessionId }, { "response", reply } }));
            }
            return 0;
        }
    }
}
