/*
 * Persists the widget's preferences as JSON, an API key encrypted with Windows DPAPI for the
 * current user, and a per-user Run registry entry for sign-in startup. Load parses settings.json
 * into loose dictionaries and copies each recognised value into a default WidgetSettings, so an
 * absent or wrong-typed entry keeps its default. Save builds the matching dictionary and hands the
 * bytes to WriteAtomically. The Normalize helpers filter service ids and metric labels on both
 * paths. One Gate lock serialises the file reads and writes within this process; the registry
 * methods run without it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace UsageWidget
{
    /// <summary>
    /// Reads and writes the widget settings (settings.json), the ElevenLabs API key
    /// (elevenlabs-key.dat, DPAPI for the current Windows user) and the per-user Windows startup
    /// registration.
    /// </summary>
    public static class SettingsStore
    {
        /// <summary>
        /// Held by Load, by Save only around the write, and by both key methods, so two threads in
        /// this process never read and replace the same file at once.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; a file protected with different
        /// entropy fails to decrypt, and LoadApiKey then returns an empty string.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("UsageWidget.ElevenLabs.ApiKey.v1");
        /// <summary>
        /// Size cap used three ways: Load skips larger files, Save refuses larger output, and the
        /// serializer uses it as MaxJsonLength.
        /// </summary>
        private const int MaxSettingsBytes = 64 * 1024;
        /// <summary>
        /// A key file larger than this is treated as no saved key, without being read.
        /// </summary>
        private const int MaxKeyBytes = 32 * 1024;
        /// <summary>
        /// The only refresh intervals Load accepts; a stored 90, for example, is ignored and the
        /// default 120 stays.
        /// </summary>
        private static readonly int[] RefreshChoices = { 60, 120, 300, 600 };
        /// <summary>
        /// Per-user Run key under HKEY_CURRENT_USER; the value named by RunValue holds the command
        /// line.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "UsageWidget";

        /// <summary>Test seam: when set, every store keeps its files in this folder instead.</summary>
        internal static string DataDirectoryOverride { get; set; }

        /// <summary>
        /// Every file path in this class is built from this, so setting the override redirects
        /// settings, key and temporary files together.
        /// </summary>
        public static string DataDirectory { get { return DataDirectoryOverride ?? WidgetDataProfile.DataDirectory; } }

        /// <summary>The per-user install folder; the app itself lives in its App subfolder.</summary>
        public static string InstallDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UsageWidget"); }
        }

        /// <summary>
        /// A missing, oversized, unreadable or malformed file gives the defaults, so startup never
        /// fails on settings. Values out of range fall back to their defaults one by one.
        /// </summary>
        public static WidgetSettings Load()
        {
            lock (Gate)
            {
                string path = Path.Combine(DataDirectory, "settings.json");
                var settings = new WidgetSettings();
                // Any caught failure returns fresh defaults, discarding values already copied into
                // settings rather than returning a half-filled object; other exception types
                // propagate.
                try
                {
                    // A missing file is the normal first-run case. The size check runs before
                    // reading, so a huge file is never loaded into memory.
                    if (!File.Exists(path) || new FileInfo(path).Length > MaxSettingsBytes) return settings;
                    // Parses into nested Dictionary<string, object> values; Read and Number then
                    // pick fields by name and type, so an entry of the wrong JSON type keeps its
                    // default instead of failing.
                    var values = Serializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                    // A root that is an array or a bare value is not a dictionary, so the defaults
                    // are returned.
                    if (values == null) return settings;
                    // Only the exact strings are honoured: anything but "en" becomes "ko" and
                    // anything but "light" becomes "dark", including case variants such as "EN".
                    settings.Language = Read(values, "Language", "") == "en" ? "en" : "ko";
                    settings.Theme = Read(values, "Theme", "") == "light" ? "light" : "dark";
                    settings.CodexPath = Read(values, "CodexPath", settings.CodexPath);
                    settings.CodexWslDistribution = Read(values, "CodexWslDistribution", settings.CodexWslDistribution);
                    settings.ClaudeWslDistribution = Read(values, "ClaudeWslDistribution", settings.ClaudeWslDistribution);
                    settings.ClaudeWindowsConfigDirectory = Read(values, "ClaudeWindowsConfigDirectory", settings.ClaudeWindowsConfigDirectory);
                    settings.ClaudeUseExistingStatusLine = Read(values, "ClaudeUseExistingStatusLine", settings.ClaudeUseExistingStatusLine);
                    // Geometry saved as null, or stored with any non-number type, comes back as
                    // NaN, which WidgetSettings treats as no stored position or size.
                    settings.Left = Number(values, "Left"); settings.Top = Number(values, "Top");
                    settings.Width = Number(values, "Width"); settings.Height = Number(values, "Height");
                    settings.CompactLeft = Number(values, "CompactLeft"); settings.CompactTop = Number(values, "CompactTop");
                    settings.CompactWidth = Number(values, "CompactWidth");
                    settings.CompactAutoWidth = Read(values, "CompactAutoWidth", settings.CompactAutoWidth);
                    settings.LayoutVersion = Read(values, "LayoutVersion", settings.LayoutVersion);
                    settings.CompactView = Read(values, "CompactView", settings.CompactView);
                    settings.FitContentHeight = Read(values, "FitContentHeight", settings.FitContentHeight);
                    settings.AnimationsEnabled = Read(values, "AnimationsEnabled", settings.AnimationsEnabled);
                    settings.AlwaysOnTop = Read(values, "AlwaysOnTop", settings.AlwaysOnTop);
                    settings.StartWithWindows = Read(values, "StartWithWindows", settings.StartWithWindows);
                    settings.AutoUpdateEnabled = Read(values, "AutoUpdateEnabled", settings.AutoUpdateEnabled);
                    // Read yields the current default when the stored value is not an int, for
                    // example 120.5, which parses as decimal.
                    int refresh = Read(values, "RefreshSeconds", settings.RefreshSeconds);
                    if (Array.IndexOf(RefreshChoices, refresh) >= 0) settings.RefreshSeconds = refresh;
                    // Ids the stored order misses (a service added in a later version) go last.
                    settings.ServiceOrder = NormalizeDashboardFavorites(Strings(values, "ServiceOrder").Concat(ServicePlan.ServiceIds));
                    // ServiceOrder, just above, runs through this same filter after the known ids
                    // are appended. For example, stored [b, a] with known ids a, b, c gives b, a,
                    // a, b, c, and Distinct keeps b, a, c. Collapsed ids get no such fill.
                    settings.CollapsedServices = NormalizeDashboardFavorites(Strings(values, "CollapsedServices"));
                    settings.DashboardLeft = Number(values, "DashboardLeft"); settings.DashboardTop = Number(values, "DashboardTop");
                    settings.DashboardWidth = Number(values, "DashboardWidth"); settings.DashboardHeight = Number(values, "DashboardHeight");
                    settings.DashboardSidebarCollapsed = Read(values, "DashboardSidebarCollapsed", settings.DashboardSidebarCollapsed);
                    settings.DashboardFavorites = NormalizeDashboardFavorites(Strings(values, "DashboardFavorites"));
                    // Read with a dictionary type gives null for a missing entry or one that is
                    // not a JSON object, which leaves the default empty map.
                    var metrics = Read<Dictionary<string, object>>(values, "DashboardPreferredMetrics", null);
                    // Values that are not strings become null through the as cast and are then
                    // dropped by the label check.
                    if (metrics != null) settings.DashboardPreferredMetrics = NormalizeDashboardPreferredMetrics(metrics.ToDictionary(pair => pair.Key, pair => pair.Value as string));
                    return settings;
                }
                catch (IOException) { return new WidgetSettings(); }
                catch (UnauthorizedAccessException) { return new WidgetSettings(); }
                catch (ArgumentException) { return new WidgetSettings(); }
                catch (InvalidOperationException) { return new WidgetSettings(); }
            }
        }

        /// <summary>Writes settings.json atomically; any failure is thrown to the caller.</summary>
        public static void Save(WidgetSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            // Mirrors the keys Load reads. NaN geometry goes out as JSON null through Geometry,
            // null strings go out as "", and null id arrays go out as empty arrays, so Load finds
            // each entry with its expected type.
            var value = new Dictionary<string, object>
            {
                { "Language", settings.Language }, { "Theme", settings.Theme },
                { "CodexPath", settings.CodexPath ?? string.Empty }, { "CodexWslDistribution", settings.CodexWslDistribution ?? string.Empty },
                { "ClaudeWslDistribution", settings.ClaudeWslDistribution ?? string.Empty },
                { "ClaudeWindowsConfigDirectory", settings.ClaudeWindowsConfigDirectory ?? string.Empty },
                { "ClaudeUseExistingStatusLine", settings.ClaudeUseExistingStatusLine },
                { "Left", Geometry(settings.Left) }, { "Top", Geometry(settings.Top) }, { "Width", Geometry(settings.Width) }, { "Height", Geometry(settings.Height) },
                { "CompactLeft", Geometry(settings.CompactLeft) }, { "CompactTop", Geometry(settings.CompactTop) }, { "CompactWidth", Geometry(settings.CompactWidth) },
                { "CompactAutoWidth", settings.CompactAutoWidth }, { "LayoutVersion", settings.LayoutVersion },
                { "CompactView", settings.CompactView }, { "FitContentHeight", settings.FitContentHeight },
                { "AnimationsEnabled", settings.AnimationsEnabled }, { "AlwaysOnTop", settings.AlwaysOnTop },
                { "StartWithWindows", settings.StartWithWindows }, { "AutoUpdateEnabled", settings.AutoUpdateEnabled },
                { "RefreshSeconds", settings.RefreshSeconds },
                { "ServiceOrder", settings.ServiceOrder ?? new string[0] }, { "CollapsedServices", settings.CollapsedServices ?? new string[0] },
                { "DashboardLeft", Geometry(settings.DashboardLeft) }, { "DashboardTop", Geometry(settings.DashboardTop) },
                { "DashboardWidth", Geometry(settings.DashboardWidth) }, { "DashboardHeight", Geometry(settings.DashboardHeight) },
                { "DashboardSidebarCollapsed", settings.DashboardSidebarCollapsed },
                { "DashboardFavorites", NormalizeDashboardFavorites(settings.DashboardFavorites) },
                { "DashboardPreferredMetrics", NormalizeDashboardPreferredMetrics(settings.DashboardPreferredMetrics) }
            };
            // Encoded as UTF-8 without a byte order mark; the length checked below is in bytes,
            // matching the file-size check in Load.
            var bytes = new UTF8Encoding(false).GetBytes(Serializer().Serialize(value));
            // Load would ignore a file over the limit, so such output is refused here.
            if (bytes.Length > MaxSettingsBytes) throw new ArgumentException("Settings are too large.", "settings");
            // Only the write is locked, because building and serialising the dictionary above
            // touch no files.
            lock (Gate) WriteAtomically(Path.Combine(DataDirectory, "settings.json"), bytes);
        }

        /// <summary>The saved ElevenLabs API key, or "" when none is saved or it cannot be read.</summary>
        public static string LoadApiKey()
        {
            lock (Gate)
            {
                string path = Path.Combine(DataDirectory, "elevenlabs-key.dat");
                byte[] data = null; byte[] plain = null;
                // The finally clears both byte buffers on every path, including early returns and
                // caught exceptions.
                try
                {
                    // A missing file means no key. An oversized file is treated the same way
                    // without being read.
                    if (!File.Exists(path) || new FileInfo(path).Length > MaxKeyBytes) return string.Empty;
                    data = File.ReadAllBytes(path);
                    // Decryption succeeds only for the same Windows user and the same Entropy; a
                    // copied or damaged file throws CryptographicException and is reported as no
                    // key.
                    plain = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain);
                }
                catch (IOException) { return string.Empty; }
                catch (UnauthorizedAccessException) { return string.Empty; }
                catch (CryptographicException) { return string.Empty; }
                finally { if (data != null) Array.Clear(data, 0, data.Length); if (plain != null) Array.Clear(plain, 0, plain.Length); }
            }
        }

        /// <summary>Saves the ElevenLabs API key for the current Windows user; "" removes it.</summary>
        public static void SaveApiKey(string key)
        {
            // Surrounding whitespace is trimmed, so a key pasted with a trailing newline is stored
            // without it, and a whitespace-only key counts as empty.
            string value = (key ?? string.Empty).Trim();
            // Checked before taking the lock; the limit counts UTF-16 characters, not bytes.
            if (value.Length > 8192) throw new ArgumentException("The API key is too long.", "key");
            lock (Gate)
            {
                string path = Path.Combine(DataDirectory, "elevenlabs-key.dat");
                // An empty key is the removal case; when there is no file, nothing needs to be
                // done.
                if (value.Length == 0) { if (File.Exists(path)) File.Delete(path); return; }
                byte[] plain = Encoding.UTF8.GetBytes(value); byte[] protectedBytes = null;
                // A failure in Protect or in the write propagates to the caller after the finally
                // has wiped the plaintext bytes and the encrypted copy.
                try { protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser); WriteAtomically(path, protectedBytes); }
                finally { Array.Clear(plain, 0, plain.Length); if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length); }
            }
        }

        /// <summary>The command registered to start at Windows sign-in, or null when there is none.</summary>
        public static string ReadStartupCommand()
        {
            // Opened read-only; a missing Run key and a value that is not a string both give null.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                return key == null ? null : key.GetValue(RunValue) as string;
        }

        /// <summary>Registers this executable, quoted, to start at sign-in, or removes the registration.</summary>
        public static void SetStartup(bool enabled)
        {
            // Enabling writes this executable's quoted path; disabling deletes the value.
            RestoreStartupCommand(enabled ? CurrentStartupCommand : null);
        }

        /// <summary>Writes back a command read by ReadStartupCommand; null removes the registration.</summary>
        public static void RestoreStartupCommand(string command)
        {
            // CreateSubKey opens the key for writing and creates it if needed; DeleteValue with
            // false does not throw when the value is already absent.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (command == null) key.DeleteValue(RunValue, false);
                else key.SetValue(RunValue, command, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// True only when the registered command equals this executable's quoted path, compared
        /// ignoring case; a missing entry, or one pointing to another location, gives false.
        /// </summary>
        public static bool IsStartupAtCurrentPath()
        {
            return string.Equals(ReadStartupCommand(), CurrentStartupCommand, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Quoted so that a path containing spaces stays one argument when the command runs at
        /// sign-in.
        /// </summary>
        private static string CurrentStartupCommand { get { return "\"" + Assembly.GetExecutingAssembly().Location + "\""; } }

        /// <summary>Known service ids only, each once, in the given order; null gives an empty list.</summary>
        public static string[] NormalizeDashboardFavorites(IEnumerable<string> ids)
        {
            // Distinct keeps the first occurrence, so that occurrence decides the position; for
            // example, [x, x, y] keeps [x, y] when both are supported.
            return (ids ?? new string[0]).Where(ServicePlan.IsSupported).Distinct(StringComparer.Ordinal).ToArray();
        }

        /// <summary>A new map holding only known service ids with a valid metric label.</summary>
        public static Dictionary<string, string> NormalizeDashboardPreferredMetrics(IDictionary<string, string> metrics)
        {
            // Keys compare ordinally, so ids that differ only in case are separate entries.
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (metrics == null) return result;
            // Pairs failing either check are skipped silently; the result never shares storage
            // with the input map.
            foreach (var pair in metrics)
                if (ServicePlan.IsSupported(pair.Key) && ValidDashboardMetricLabel(pair.Value)) result[pair.Key] = pair.Value;
            return result;
        }

        /// <summary>
        /// A usage row label that can name a preferred metric: not blank, at most 80 characters
        /// (the longest manual label) and free of control characters.
        /// </summary>
        public static bool ValidDashboardMetricLabel(string label)
        {
            // For example, "Weekly" passes, while null, "" and "   " fail, as do a label of 81
            // characters and one containing a tab or newline.
            return !string.IsNullOrWhiteSpace(label) && label.Length <= 80 && !label.Any(char.IsControl);
        }

        private static JavaScriptSerializer Serializer()
        {
            // A new serializer is created on each call, with the size cap matching
            // MaxSettingsBytes and nesting limited to ten levels.
            return new JavaScriptSerializer { MaxJsonLength = MaxSettingsBytes, RecursionLimit = 10 };
        }

        private static T Read<T>(Dictionary<string, object> values, string name, T fallback)
        {
            // Returns the fallback when the name is missing, holds JSON null, or holds a value of
            // another type; no conversion is attempted.
            object value; return values.TryGetValue(name, out value) && value is T ? (T)value : fallback;
        }

        private static double Number(Dictionary<string, object> values, string name)
        {
            // JSON numbers arrive as int, long, decimal or double; anything else, and a value that
            // is not finite, is unset (NaN).
            object value;
            // The serializer produces int, long or decimal depending on the literal, and double is
            // accepted as well. A numeric string such as "100" is rejected rather than parsed.
            if (!values.TryGetValue(name, out value) || !(value is int || value is long || value is decimal || value is double)) return double.NaN;
            double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            // Infinity is mapped to NaN so that callers have a single unset marker to test.
            return double.IsInfinity(number) ? double.NaN : number;
        }

        private static IEnumerable<string> Strings(Dictionary<string, object> values, string name)
        {
            object value;
            // A string is itself enumerable, so it is excluded explicitly. From a JSON array only
            // string elements survive, so ["a", 1, null] gives ["a"]. The sequence is evaluated
            // lazily.
            return values.TryGetValue(name, out value) && value is IEnumerable && !(value is string) ? ((IEnumerable)value).OfType<string>() : new string[0];
        }

        private static object Geometry(double value)
        {
            // Boxed so the dictionary can hold either a number or null; Number in Load turns that
            // null back into NaN.
            return double.IsNaN(value) || double.IsInfinity(value) ? null : (object)value;
        }

        /// <summary>
        /// Writes a temporary file beside the target and replaces the target with it, so a reader
        /// sees either the old or the new file; the other data-folder stores write through it too.
        /// </summary>
        internal static void WriteAtomically(string path, byte[] bytes)
        {
            // Creating the folder here lets the first save succeed before the folder exists; the
            // temporary file sits in the same folder, so the final swap stays on one volume.
            string directory = Path.GetDirectoryName(path); Directory.CreateDirectory(directory);
            // A leading dot and a random GUID keep concurrent writers, including other processes,
            // from choosing the same temporary name.
            string temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            // The finally deletes the temporary file only when the write or the swap failed,
            // because after success it no longer exists under that name.
            try
            {
                // CreateNew fails rather than overwrite an existing file; Flush(true) pushes the
                // bytes to disk before the target is swapped.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // Replace swaps an existing target in one step and keeps no backup; Move covers
                // the first write, when there is no target yet.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
