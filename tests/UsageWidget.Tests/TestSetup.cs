using System;
using System.IO;
using Xunit;

// Tests point the process-wide SettingsStore.DataDirectoryOverride and the services' address settings at
// folders and servers of their own, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UsageWidget.Tests {
    static class StandIns {
        /// <summary>The built stand-in stubs/NAME, found from the test assembly's folder upwards.</summary>
        internal static string Find(string name) {
            for (var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); directory != null; directory = directory.Parent) {
                var candidate = Path.Combine(directory.FullName, "stubs", name, "bin", "Debug", "net48", name + ".exe");
                if (File.Exists(candidate)) return candidate;
            }
            throw new FileNotFoundException("stubs/" + name + " was not built.");
        }
    }
}
