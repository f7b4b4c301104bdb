/*
 * Stores optional widget preferences as small JSON files, plus one key encrypted with Windows
 * DPAPI, all under SettingsStore.DataDirectory. Each store has its own lock, so its loads and
 * saves never overlap. A load returns a default object when the file is missing, over its size
 * cap, unreadable or malformed. ExtraSettingsStore drops bad values field by field, while
 * HiggsfieldSettingsStore discards the whole file if the executable path or workspace ID is
 * invalid. Saves validate and normalize first, then serialize to UTF-8 without a BOM and write a
 * temporary file that replaces the target.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace UsageWidget
{
    public static class ExtraSettingsStore
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Passed to both Protect and Unprotect, so changing this text makes existing key files
        /// fail to decrypt, and LoadOpenAiKey then returns an empty string.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("UsageWidget.OpenAi.AdminKey.v1");
        /// <summary>
        /// Caps the file length checked in Load, the serialized size checked in Save, and the
        /// serializer's MaxJsonLength.
        /// </summary>
        private const int MaxSettingsBytes = 64 * 1024;
        /// <summary>
        /// Formats accepted on read. WriteManual writes "o". In the forms with a quoted 'Z', the Z
        /// is literal text that carries no offset, so ReadDate's AssumeUniversal makes the value
        /// UTC rather than local.
        /// </summary>
        private static readonly string[] DateFormats = new[]
        {
            "o", "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"
        };

        public static ExtraSettings Load()
        {
            lock (Gate)
            {
                string path = Path.Combine(SettingsStore.DataDirectory, "extra-settings.json");
                try
                {
                    // The length is checked before reading, so an oversized file is never loaded
                    // into memory.
                    if (!File.Exists(path) || new FileInfo(path).Length > MaxSettingsBytes) return new ExtraSettings();
                    // Malformed JSON throws one of the exception types caught below and yields
                    // defaults instead of propagating.
                    var values = Serializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                    // A JSON literal null deserializes to null.
                    if (values == null) return new ExtraSettings();
                    // Each field is read on its own, so a wrong-typed or out-of-range entry loses
                    // only that field. Show flags fall back to true when absent.
                    return new ExtraSettings
                    {
                        ShowOpenAi = ReadBoolean(values, "ShowOpenAi"), ShowClaude = ReadBoolean(values, "ShowClaude"),
                        ShowGemini = ReadBoolean(values, "ShowGemini"), ShowCursor = ReadBoolean(values, "ShowCursor"),
                        OpenAiMonthlyBudgetUsd = ValidNumber(ReadNumber(values, "OpenAiMonthlyBudgetUsd"), false),
                        ClaudeManual = ReadManual(values, "ClaudeManual"), GeminiManual = ReadManual(values, "GeminiManual"),
                        CursorManual = ReadManual(values, "CursorManual")
                    };
                }
                catch (IOException) { return new ExtraSettings(); }
                catch (UnauthorizedAccessException) { return new ExtraSettings(); }
                catch (ArgumentException) { return new ExtraSettings(); }
                catch (InvalidOperationException) { return new ExtraSettings(); }
            }
        }

        /// <summary>
        /// Runs the same validators as Load before writing, so a file written here reads back with
        /// the same values.
        /// </summary>
        public static void Save(ExtraSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            var value = new Dictionary<string, object>
            {
                { "ShowOpenAi", settings.ShowOpenAi }, { "ShowClaude", settings.ShowClaude },
                { "ShowGemini", settings.ShowGemini }, { "ShowCursor", settings.ShowCursor },
                { "OpenAiMonthlyBudgetUsd", ValidNumber(settings.OpenAiMonthlyBudgetUsd, false) },
                { "ClaudeManual", WriteManual(settings.ClaudeManual) },
                { "GeminiManual", WriteManual(settings.GeminiManual) }, { "CursorManual", WriteManual(settings.CursorManual) }
            };
            // Serialization and the size check run outside the lock. Only the file write is
            // serialized with loads.
            var bytes = new UTF8Encoding(false).GetBytes(Serializer().Serialize(value));
            // The size is checked on the exact bytes to be written, so Load's length cap cannot
            // reject a file that Save produced.
            if (bytes.Length > MaxSettingsBytes) throw new ArgumentException("Settings are too large.", "settings");
            lock (Gate) WriteAtomically(Path.Combine(SettingsStore.DataDirectory, "extra-settings.json"), bytes);
        }

        public static string LoadOpenAiKey()
        {
            lock (Gate)
            {
                string path = Path.Combine(SettingsStore.DataDirectory, "openai-admin-key.dat");
                byte[] data = null; byte[] plain = null;
                // The finally block zeroes both the encrypted and the decrypted buffers, whether
                // decryption succeeds or fails.
                try
                {
                    // Missing, oversized, undecryptable or unreadable files all return an empty
                    // string, which callers cannot tell apart from "no key set".
                    if (!File.Exists(path) || new FileInfo(path).Length > 32 * 1024) return string.Empty;
                    data = File.ReadAllBytes(path);
                    // CurrentUser scope means only the same Windows user account can decrypt the
                    // file.
                    plain = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain);
                }
                catch (IOException) { return string.Empty; }
                catch (UnauthorizedAccessException) { return string.Empty; }
                catch (CryptographicException) { return string.Empty; }
                finally { if (data != null) Array.Clear(data, 0, data.Length); if (plain != null) Array.Clear(plain, 0, plain.Length); }
            }
        }

        public static void SaveOpenAiKey(string key)
        {
            // The key is trimmed before the length check. Saving null, empty or only whitespace
            // deletes the stored key instead of writing it.
            string value = (key ?? string.Empty).Trim();
            if (value.Length > 8192) throw new ArgumentException("The API key is too long.", "key");
            lock (Gate)
            {
                string path = Path.Combine(SettingsStore.DataDirectory, "openai-admin-key.dat");
                if (value.Length == 0) { if (File.Exists(path)) File.Delete(path); return; }
                byte[] plain = Encoding.UTF8.GetBytes(value); byte[] protectedBytes = null;
                // Plaintext and ciphertext buffers are cleared in finally even when Protect or the
                // write throws.
                try { protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser); WriteAtomically(path, protectedBytes); }
                finally { Array.Clear(plain, 0, plain.Length); if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length); }
            }
        }

        /// <summary>
        /// A new serializer is built for each call. The recursion limit bounds how deeply nested
        /// JSON may be read.
        /// </summary>
        private static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = MaxSettingsBytes, RecursionLimit = 10 };
        }

        /// <summary>
        /// Accepts only finite values ≥ 0, and at most 100 when percentage is true. For example,
        /// 120 passes as a budget, but as a percentage it becomes null.
        /// </summary>
        private static double? ValidNumber(double? value, bool percentage)
        {
            return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && value.Value >= 0 && (!percentage || value.Value <= 100) ? value : (double?)null;
        }
        /// <summary>
        /// Trims and keeps at most 80 UTF-16 units. If unit 79 is a high surrogate, the cut falls
        /// at 79 so that a surrogate pair is never split.
        /// </summary>
        private static string Label(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length <= 80) return text;
            int length = char.IsHighSurrogate(text[79]) ? 79 : 80;
            return text.Substring(0, length);
        }
        /// <summary>
        /// A missing key or a non-bool value reads as true.
        /// </summary>
        private static bool ReadBoolean(Dictionary<string, object> values, string name)
        {
            object value; return !values.TryGetValue(name, out value) || !(value is bool) ? true : (bool)value;
        }
        /// <summary>
        /// The serializer may return int, long, decimal or another numeric type depending on the
        /// literal, so every numeric type is accepted and widened to double. Strings such as "5"
        /// are rejected.
        /// </summary>
        private static double? ReadNumber(Dictionary<string, object> values, string name)
        {
            object value; return values.TryGetValue(name, out value) && (value is int || value is long || value is decimal || value is double || value is float) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : (double?)null;
        }
        private static DateTimeOffset? ReadDate(Dictionary<string, object> values, string name)
        {
            object value; DateTimeOffset parsed;
            // Only strings matching one of the DateFormats count; anything else becomes null.
            return values.TryGetValue(name, out value) && value is string && DateTimeOffset.TryParseExact((string)value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed) ? parsed : (DateTimeOffset?)null;
        }
        private static ManualUsageRecord ReadManual(Dictionary<string, object> values, string name)
        {
            // A nested object arrives as Dictionary<string, object>. Any other shape gives an
            // empty record.
            object raw; var value = values.TryGetValue(name, out raw) ? raw as Dictionary<string, object> : null;
            if (value == null) return new ManualUsageRecord();
            // A non-string Label is treated as null and becomes "". RemainingPercent must fall
            // between 0 and 100.
            object label; return new ManualUsageRecord { Label = Label(value.TryGetValue("Label", out label) ? label as string : null), RemainingPercent = ValidNumber(ReadNumber(value, "RemainingPercent"), true), ResetsAt = ReadDate(value, "ResetsAt"), ObservedAt = ReadDate(value, "ObservedAt") };
        }
        private static Dictionary<string, object> WriteManual(ManualUsageRecord manual)
        {
            manual = manual ?? new ManualUsageRecord();
            // Dates are written in round-trip "o" form, which ReadDate accepts through
            // DateFormats.
            return new Dictionary<string, object> { { "Label", Label(manual.Label) }, { "RemainingPercent", ValidNumber(manual.RemainingPercent, true) }, { "ResetsAt", manual.ResetsAt.HasValue ? manual.ResetsAt.Value.ToString("o", CultureInfo.InvariantCulture) : null }, { "ObservedAt", manual.ObservedAt.HasValue ? manual.ObservedAt.Value.ToString("o", CultureInfo.InvariantCulture) : null } };
        }
        /// <summary>
        /// The temporary file sits in the target's directory so that Replace or Move stays on the
        /// same volume. CreateNew refuses to overwrite an existing file.
        /// </summary>
        private static void WriteAtomically(string path, byte[] bytes)
        {
            string directory = Path.GetDirectoryName(path); Directory.CreateDirectory(directory);
            string temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // Flush(true) forces the bytes to disk before the swap, so a crash leaves either
                // the old file or the complete new one.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // Replace is used only when the target exists, and Move otherwise. If either
                // fails, finally removes the leftover temporary file.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    // Optional Higgsfield preferences. No credentials are persisted.
    public sealed class HiggsfieldSettings
    {
        public string CliPath = string.Empty;
        public string WorkspaceId = string.Empty;
        public bool WebConnected;
        public double? ApiBalanceUsd;
        public DateTimeOffset? ApiObservedAt;
    }

    /// <summary>
    /// Reads and writes the preference file with checks matching HiggsfieldSettings. Save rejects
    /// invalid input with exceptions, while Load falls back to defaults.
    /// </summary>
    public static class HiggsfieldSettingsStore
    {
        private static readonly object Gate = new object();
        private const int MaxBytes = 8192;

        public static HiggsfieldSettings Load()
        {
            lock (Gate)
            {
                string path = Path.Combine(SettingsStore.DataDirectory, "higgsfield-settings.json");
                try
                {
                    // The 8192-byte cap matches MaxBytes in Save and the serializer's limit.
                    if (!File.Exists(path) || new FileInfo(path).Length > MaxBytes) return new HiggsfieldSettings();
                    // A JSON root that is not an object gives null through the "as" cast and
                    // yields defaults.
                    var document = Serializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                    if (document == null) return new HiggsfieldSettings();
                    object value;
                    // A missing CliPath gives ""; a non-string value gives null, which
                    // ValidCliPreference accepts and the initializer turns into "".
                    string cli = document.TryGetValue("CliPath", out value) ? value as string : string.Empty;
                    // An invalid path or workspace ID discards the whole file, not just that
                    // field.
                    if (!ValidCliPreference(cli)) return new HiggsfieldSettings();
                    string workspace = document.TryGetValue("WorkspaceId", out value) ? value as string : string.Empty;
                    if (!ValidWorkspaceId(workspace)) return new HiggsfieldSettings();
                    // Balances outside 0 to 1e9, or non-numeric ones, become null.
                    double? balance = document.TryGetValue("ApiBalanceUsd", out value) ? Numeric(value, 1000000000.0) : null;
                    DateTimeOffset at;
                    // Only the exact round-trip "o" format is accepted here. This parse is
                    // stricter than ExtraSettingsStore's.
                    DateTimeOffset? observedAt = document.TryGetValue("ApiObservedAt", out value)
                        && value is string
                        && DateTimeOffset.TryParseExact((string)value, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out at)
                        ? at : (DateTimeOffset?)null;
                    // The balance and its observation time are kept only as a pair. If either is
                    // missing, both become null.
                    return new HiggsfieldSettings
                    {
                        WebConnected = document.TryGetValue("WebConnected", out value) && value is bool && (bool)value,
                        CliPath = cli ?? string.Empty,
                        WorkspaceId = string.IsNullOrWhiteSpace(workspace) ? string.Empty : workspace.Trim().ToLowerInvariant(),
                        ApiBalanceUsd = balance.HasValue && observedAt.HasValue ? balance : (double?)null,
                        ApiObservedAt = balance.HasValue && observedAt.HasValue ? observedAt : (DateTimeOffset?)null
                    };
                }
                catch (IOException) { return new HiggsfieldSettings(); }
                catch (UnauthorizedAccessException) { return new HiggsfieldSettings(); }
                catch (ArgumentException) { return new HiggsfieldSettings(); }
                catch (InvalidOperationException) { return new HiggsfieldSettings(); }
            }
        }

        public static void Save(HiggsfieldSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            if (!ValidCliPreference(settings.CliPath)) throw new ArgumentException("Higgsfield 실행 파일 경로를 확인해 주세요.");
            if (!ValidWorkspaceId(settings.WorkspaceId)) throw new ArgumentException("Higgsfield 작업 공간 ID를 UUID 형식으로 입력해 주세요.");
            // This check mirrors Load, so a value that Load would discard cannot be saved.
            double? normalizedBalance = settings.ApiBalanceUsd.HasValue ? Numeric(settings.ApiBalanceUsd.Value, 1000000000.0) : null;
            // A balance needs a valid range and an observation time. With no balance,
            // ApiObservedAt is ignored and written as null.
            if (settings.ApiBalanceUsd.HasValue && (!normalizedBalance.HasValue || !settings.ApiObservedAt.HasValue)) throw new ArgumentException("API 잔액과 입력 시간을 확인해 주세요.");
            var values = new Dictionary<string, object>
            {
                { "WebConnected", settings.WebConnected }, { "CliPath", settings.CliPath ?? string.Empty },
                { "WorkspaceId", string.IsNullOrWhiteSpace(settings.WorkspaceId) ? string.Empty : settings.WorkspaceId.Trim().ToLowerInvariant() },
                { "ApiBalanceUsd", settings.ApiBalanceUsd }, { "ApiObservedAt", settings.ApiBalanceUsd.HasValue ? settings.ApiObservedAt.Value.ToString("o", CultureInfo.InvariantCulture) : null }
            };
            var bytes = new UTF8Encoding(false).GetBytes(Serializer().Serialize(values));
            if (bytes.Length > MaxBytes) throw new ArgumentException("Higgsfield 설정이 너무 큽니다.");
            lock (Gate)
            {
                string path = Path.Combine(SettingsStore.DataDirectory, "higgsfield-settings.json");
                Directory.CreateDirectory(SettingsStore.DataDirectory);
                // The temporary file is named after the target in the same directory, so the swap
                // stays on one volume.
                string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                    // Same replace-or-move order as WriteAtomically. The finally block deletes the
                    // temporary file if the swap did not consume it.
                    if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }

        /// <summary>
        /// Accepts boxed int, long, decimal, double or float within 0 to maximum. NaN, infinities,
        /// negatives and any other type give null.
        /// </summary>
        internal static double? Numeric(object value, double maximum)
        {
            if (!(value is int || value is long || value is decimal || value is double || value is float)) return null;
            double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return double.IsNaN(number) || double.IsInfinity(number) || number < 0 || number > maximum ? null : (double?)number;
        }

        /// <summary>
        /// An empty value means no preference and passes. Otherwise the path must be at most 1024
        /// characters, contain no CR, LF, quote or NUL, be fully qualified and end in .exe,
        /// compared case-insensitively.
        /// </summary>
        internal static bool ValidCliPreference(string value)
        {
            if (string.IsNullOrEmpty(value)) return true;
            if (value.Length > 1024 || value.IndexOfAny(new[] { '\r', '\n', '"', '\0' }) >= 0) return false;
            // Path APIs can throw ArgumentException for characters they reject, and that is
            // reported as invalid rather than thrown.
            try { return FullyQualifiedPath(value) && string.Equals(Path.GetExtension(value), ".exe", StringComparison.OrdinalIgnoreCase); }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Rejects paths rooted only at the current drive ("\tools\x.exe", root "\") and
        /// drive-relative ones ("C:x.exe", root "C:"); "C:\x.exe" (root "C:\") and UNC paths pass.
        /// Where "/" is the separator (Unix), its one-character root "/" is the full root and passes.
        /// </summary>
        internal static bool FullyQualifiedPath(string value)
        {
            if (!Path.IsPathRooted(value)) return false;
            if (Path.DirectorySeparatorChar == '/') return true;
            string root = Path.GetPathRoot(value);
            return root.Length > 1 && !root.EndsWith(":", StringComparison.Ordinal);
        }

        /// <summary>
        /// Blank passes as "no workspace". Otherwise the raw value must be at most 80 characters
        /// and, after trimming, parse as a hyphenated "D" GUID.
        /// </summary>
        internal static bool ValidWorkspaceId(string value)
        {
            Guid parsed;
            return string.IsNullOrWhiteSpace(value) || value.Length <= 80 && Guid.TryParseExact(value.Trim(), "D", out parsed) && parsed != Guid.Empty;
        }

        /// <summary>
        /// The recursion limit here is lower than ExtraSettingsStore's.
        /// </summary>
        private static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 8 };
        }
    }

    /// <summary>
    /// An immutable workspace entry; only code in this assembly can create one.
    /// </summary>
    public sealed class HiggsfieldWorkspace
    {
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string PlanType { get; private set; }
        public bool IsSelected { get; private set; }
        internal HiggsfieldWorkspace(string id, string name, string planType, bool isSelected)
        { Id = id; Name = name; PlanType = planType; IsSelected = isSelected; }
    }

    /// <summary>
    /// Pairs a usage snapshot with the workspace ID it was read for.
    /// </summary>
    public sealed class HiggsfieldWebConnection
    {
        public UsageSnapshot Snapshot { get; private set; }
        public string WorkspaceId { get; private set; }

        internal HiggsfieldWebConnection(UsageSnapshot snapshot, string workspaceId)
        {
            Snapshot = snapshot;
            WorkspaceId = workspaceId;
        }
    }

    /// <summary>
    /// Carries the candidate workspaces so a caller can offer a choice. Because it derives from
    /// InvalidOperationException, handlers for that type also catch it.
    /// </summary>
    public sealed class HiggsfieldWorkspaceSelectionRequiredException : InvalidOperationException
    {
        public ReadOnlyCollection<HiggsfieldWorkspace> Workspaces { get; private set; }
        internal HiggsfieldWorkspaceSelectionRequiredException(ReadOnlyCollection<HiggsfieldWorkspace> workspaces)
            : base("Higgsfield 작업 공간을 선택해 주세요. 연결할 작업 공간이 여러 개입니다.")
        { Workspaces = workspaces; }
    }
}
