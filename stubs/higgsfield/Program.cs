// Stand-in for the Higgsfield command-line tool (higgsfield.exe), for running and testing the
// widget's Higgsfield connection without the real tool or network. It answers the commands
// HiggsfieldUsageService runs: `auth login`, `account status --json` and `workspace list --json`
// (--no-color is accepted and ignored). The account lives in a JSON file named by the environment
// variable HIGGSFIELD_STANDIN_STATE, or else ~/.higgsfield/stand-in.json:
//   { "signed_in": false, "selected_workspace": "<uuid or empty>",
//     "workspaces": [ { "id": "<uuid>", "name": "Team", "plan_type": "pro", "credits": 1234.5 } ] }
// `auth login` marks the session signed in (no browser). The workspace read is
// HIGGSFIELD_WORKSPACE_ID when set, otherwise selected_workspace.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace HiggsfieldStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var words = new List<string>();
            bool json = false;
            foreach (var arg in args)
            {
                if (arg == "--json") json = true;
                else if (arg != "--no-color") words.Add(arg);
            }
            string command = string.Join(" ", words);
            string path = Environment.GetEnvironmentVariable("HIGGSFIELD_STANDIN_STATE");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".higgsfield", "stand-in.json");
            }
            var serializer = new JavaScriptSerializer();
            var state = File.Exists(path)
                ? serializer.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object> ?? new Dictionary<string, object>()
                : new Dictionary<string, object>();

            if (command == "auth login")
            {
                state["signed_in"] = true;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, serializer.Serialize(state));
                Console.WriteLine("Logged in.");
                return 0;
            }
            if (command != "account status" && command != "workspace list")
            {
                Console.Error.WriteLine("Error: unknown command '" + command + "'.");
                return 2;
            }
            object value;
            if (!state.TryGetValue("signed_in", out value) || !(value is bool) || !(bool)value)
            {
                Console.Error.WriteLine("Error: not authenticated. Run `higgsfield auth login` first.");
                return 1;
            }
            var workspaces = new List<Dictionary<string, object>>();
            if (state.TryGetValue("workspaces", out value) && value is object[])
            {
                foreach (var item in (object[])value)
                {
                    if (item is Dictionary<string, object>) workspaces.Add((Dictionary<string, object>)item);
                }
            }
            string selected = state.TryGetValue("selected_workspace", out value) ? value as string ?? "" : "";

            if (command == "workspace list")
            {
                var list = new List<object>();
                foreach (var workspace in workspaces)
                {
                    bool isSelected = string.Equals(Text(workspace, "id"), selected, StringComparison.OrdinalIgnoreCase);
                    if (!json)
                    {
                        Console.WriteLine((isSelected ? "* " : "  ") + Text(workspace, "id") + "  " + Text(workspace, "name") + "  " + Text(workspace, "plan_type"));
                        continue;
                    }
                    list.Add(new Dictionary<string, object>
                    {
                        { "id", Text(workspace, "id") }, { "name", Text(workspace, "name") },
                        { "plan_type", Text(workspace, "plan_type") }, { "is_selected", isSelected }
                    });
                }
                if (json) Console.WriteLine(serializer.Serialize(list));
                return 0;
            }

            string wanted = Environment.GetEnvironmentVariable("HIGGSFIELD_WORKSPACE_ID");
            if (string.IsNullOrWhiteSpace(wanted)) wanted = selected;
            if (string.IsNullOrWhiteSpace(wanted))
            {
                Console.Error.WriteLine("Error: no workspace selected. Run `higgsfield auth login` again or set HIGGSFIELD_WORKSPACE_ID.");
                return 1;
            }
            foreach (var workspace in workspaces)
            {
                if (!string.Equals(Text(workspace, "id"), wanted.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                workspace.TryGetValue("credits", out value);
                Console.WriteLine(serializer.Serialize(new Dictionary<string, object>
                {
                    { "credits", value }, { "subscription_plan_type", Text(workspace, "plan_type") }
                }));
                return 0;
            }
            Console.Error.WriteLine("Error: workspace_membership_required: you are not a member of workspace " + wanted.Trim() + ".");
            return 1;
        }

        private static string Text(Dictionary<string, object> record, string name)
        {
            object value;
            return record.TryGetValue(name, out value) ? value as string ?? "" : "";
        }
    }
}
