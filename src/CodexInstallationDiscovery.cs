/*
 * Finds the executable of an installed Windows app package from one fixed package family, and
 * turns provider usage snapshots into short strings for a compact display; it also defines a
 * connection problem record and an exception that carries it. Package lookup lists the family's
 * full names through the native package API, sorts them newest version first, resolves each
 * install folder and returns the first candidate executable that exists. Native calls sit behind
 * ICodexPackageApi, so a substitute API and file check can be passed in. The summary side picks
 * one usage row per provider view and formats its value, period label, reset time and warning
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Panel = System.Windows.Controls.Panel;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RadioButton = System.Windows.Controls.RadioButton;
using Slider = System.Windows.Controls.Slider;
using StackPanel = System.Windows.Controls.StackPanel;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using TextBox = System.Windows.Controls.TextBox;
using Grid = System.Windows.Controls.Grid;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKeyEventHandler = System.Windows.Input.KeyEventHandler;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfBrush = System.Windows.Media.Brush;

[assembly: AssemblyVersion("1.25.33.0")]
[assembly: AssemblyFileVersion("1.25.33.0")]
[assembly: AssemblyInformationalVersion("1.25.33.0")]
[assembly: AssemblyProduct("Nephylo")]

namespace UsageWidget {
    internal static class CodexInstallationDiscovery {
        internal const string PackageFamily = "OpenAI.Codex_2p2nqsd0c76g0";
        /// <summary>
        /// Win32 ERROR_INSUFFICIENT_BUFFER, the status both package APIs return when asked for
        /// sizes with empty buffers.
        /// </summary>
        private const int InsufficientBuffer = 122;
        /// <summary>
        /// Upper bounds on sizes reported by the native calls; a larger count or length is treated
        /// as no result, not allocated.
        /// </summary>
        private const uint MaxPackages = 64;
        private const uint MaxNameBuffer = 65536;
        private const uint MaxPathBuffer = 32 * 1024;
        /// <summary>
        /// Tried in this order inside each package folder; the first path that exists wins.
        /// </summary>
        private static readonly string[] RelativeExecutables = {
            @"app\resources\codex.exe",
            @"resources\codex.exe",
            "codex.exe"
        };

        internal static string FindRegisteredExecutable() { return FindRegisteredExecutable(new NativePackageApi(), path => File.Exists(path)); }

        /// <summary>
        /// Any native loading failure (missing DLL or entry point, wrong image format) or
        /// IO/security failure ends the search with null. A file check that throws skips only that
        /// candidate. Packages sort by parsed version descending, then by full name descending,
        /// case-insensitive, so the highest version is tried first.
        /// </summary>
        internal static string FindRegisteredExecutable(ICodexPackageApi api, Func<string, bool> fileExists) {
            try {
                IEnumerable<string> names = GetPackageNames(api)
                    .OrderByDescending(PackageVersion)
                    .ThenByDescending(value => value, StringComparer.OrdinalIgnoreCase);
                foreach (string name in names) {
                    string folder = GetPackagePath(api, name);
                    if (folder == null) continue;
                    foreach (string relative in RelativeExecutables) {
                        string candidate = Path.Combine(folder, relative);
                        try { if (fileExists(candidate)) return candidate; }
                        catch (IOException) {} catch (UnauthorizedAccessException) {} catch (SecurityException) {}
                    }
                }
            } catch (DllNotFoundException) {} catch (EntryPointNotFoundException) {}
              catch (BadImageFormatException) {} catch (IOException) {}
              catch (UnauthorizedAccessException) {} catch (SecurityException) {}
            return null;
        }

        /// <summary>
        /// Uses the two-call size query: a first call with zero sizes must report the
        /// insufficient-buffer code, which yields the needed count and character length; any other
        /// status returns an empty list. Returned names are filtered to the expected family format
        /// and de-duplicated case-insensitively.
        /// </summary>
        private static List<string> GetPackageNames(ICodexPackageApi api) {
            var result = new List<string>();
            uint count = 0, length = 0;
            if (api.GetPackages(PackageFamily, ref count, null, ref length, IntPtr.Zero) != InsufficientBuffer) return result;
            // Allows one retry when the set of packages grows between the size query and the fill
            // call; a second insufficient-buffer result ends the loop with an empty list.
            for (int attempt = 0; attempt < 2; attempt++) {
                if (count == 0 || count > MaxPackages || length == 0 || length > MaxNameBuffer) return result;
                IntPtr[] pointers = new IntPtr[checked((int)count)];
                // The length is in UTF-16 characters, so the byte size is twice it; checked
                // arithmetic throws OverflowException instead of wrapping.
                int bytes = checked((int)length * 2);
                IntPtr buffer = Marshal.AllocHGlobal(bytes);
                try {
                    // Zero-fills the buffer so any unwritten region reads as NUL terminators
                    // rather than leftover memory.
                    Marshal.Copy(new byte[bytes], 0, buffer, bytes);
                    // Copies are passed so the original sizes stay available for checking that the
                    // call did not report more than was allocated.
                    uint countIn = count, lengthIn = length;
                    int status = api.GetPackages(PackageFamily, ref countIn, pointers, ref lengthIn, buffer);
                    if (status == InsufficientBuffer) { count = countIn; length = lengthIn; continue; }
                    if (status != 0 || countIn > count || lengthIn > length) return result;
                    for (int i = 0; i < (int)countIn; i++) {
                        // Each returned pointer must land inside the buffer on an even byte
                        // offset; e.g. lengthIn 100 and offset 40 bytes gives 20 characters in, so
                        // at most 80 characters are read.
                        long offset = pointers[i].ToInt64() - buffer.ToInt64();
                        if (offset < 0 || offset >= (lengthIn * 2L) || offset % 2 != 0) continue;
                        int available = Math.Min(1025, (int)lengthIn - (int)(offset / 2));
                        string packageName = Marshal.PtrToStringUni(pointers[i], available);
                        int nul = packageName.IndexOf('\0');
                        // Skips an empty name or one with no terminator within its first 1024
                        // characters.
                        if (nul <= 0 || nul > 1024) continue;
                        packageName = packageName.Substring(0, nul);
                        if (IsCodexPackage(packageName) && !result.Contains(packageName, StringComparer.OrdinalIgnoreCase)) result.Add(packageName);
                    }
                    return result;
                } finally { Marshal.FreeHGlobal(buffer); }
            }
            return result;
        }

        /// <summary>
        /// Accepts only names with the family prefix and publisher suffix, made entirely of ASCII
        /// letters, digits, '.', '-' and '_'.
        /// </summary>
        private static bool IsCodexPackage(string value) {
            if (!value.StartsWith("OpenAI.Codex_", StringComparison.Ordinal)
                || !value.EndsWith("_2p2nqsd0c76g0", StringComparison.Ordinal)) return false;
            foreach (char c in value) {
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '.' || c == '-' || c == '_')) return false;
            }
            return true;
        }

        private static Version PackageVersion(string name) {
            string[] parts = name.Split('_');
            Version version;
            return parts.Length > 1 && Version.TryParse(parts[1], out version) ? version : new Version(0, 0);
        }

        /// <summary>
        /// Same size-then-fill pattern as the name query, with one retry. The length is in
        /// characters including the terminator, so below 4 cannot hold even a drive root such as
        /// "C:\".
        /// </summary>
        private static string GetPackagePath(ICodexPackageApi api, string name) {
            uint length = 0;
            if (api.GetPath(name, ref length, null) != InsufficientBuffer) return null;
            for (int attempt = 0; attempt < 2; attempt++) {
                if (length < 4 || length > MaxPathBuffer) return null;
                int capacity = checked((int)length);
                StringBuilder path = new StringBuilder(capacity);
                int result = api.GetPath(name, ref length, path);
                if (result == InsufficientBuffer) continue;
                // Rejects a result that reports more than the buffer held or fills it completely,
                // since then no terminator fit.
                if (result != 0 || length > capacity || path.Length == 0 || path.Length >= capacity) return null;
                string value = path.ToString();
                try {
                    string root = Path.GetPathRoot(value);
                    // Only drive-letter roots of exactly three characters pass; UNC and relative
                    // paths return null, as do paths containing invalid characters.
                    if (root == null || root.Length != 3 || root[1] != ':'
                        || (root[2] != '\\' && root[2] != '/') || value.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                        return null;
                    return Path.GetFullPath(value);
                } catch (ArgumentException) { return null; } catch (NotSupportedException) { return null; }
                  catch (IOException) { return null; }
            }
            return null;
        }

        /// <summary>
        /// Forwards straight to the kernel32 imports, giving the default overload of
        /// FindRegisteredExecutable its live implementation.
        /// </summary>
        private sealed class NativePackageApi : ICodexPackageApi {
            public int GetPackages(string family, ref uint count, IntPtr[] names, ref uint length, IntPtr buffer) {
                return GetPackagesByPackageFamily(family, ref count, names, ref length, buffer);
            }
            public int GetPath(string fullName, ref uint length, StringBuilder path) {
                return GetPackagePathByFullName(fullName, ref length, path);
            }
        }

        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]
        private static extern int GetPackagesByPackageFamily(
            string packageFamilyName, ref uint count, [Out] IntPtr[] packageFullNames,
            ref uint bufferLength, IntPtr buffer);

        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]
        private static extern int GetPackagePathByFullName(
            string packageFullName, ref uint pathLength, [Out] StringBuilder path);
    }
    /// <summary>
    /// Result of From: the chosen row plus display strings, with "—" wherever nothing is known.
    /// </summary>
    internal sealed class CompactUsageSummary {
        internal UsageRow Row;
        internal string Metric;
        internal string Value;
        internal string Reset;
        internal bool Warning;
        internal string StateLabel;
        internal string StateMessage;
        internal DateTimeOffset? ObservedAt;

        /// <summary>
        /// Only the codex and claude views count as account views, and only when their source is
        /// not manual; for them the candidate rows are those whose label yields a period. The
        /// chosen row is the limit with the lowest valid remaining percent, else the first limit,
        /// else the first row of any kind. Warning starts from the presentation state's warning or
        /// stale flag and can only be raised further below.
        /// </summary>
        internal static CompactUsageSummary From(ProviderView view, DateTimeOffset now) {
            var rows = view.Snapshot == null ? new List<UsageRow>() : view.Snapshot.Rows.Where(r => r != null).ToList();
            bool account = (view.Id == "codex" || view.Id == "claude") && UsageFreshness.Source(view) != "manual";
            var limits = account ? rows.Where(r => Period(r.Label).Length != 0).ToList() : new List<UsageRow>();
            UsageRow row = limits.Where(r => ValidPercent(r.RemainingPercent))
                .OrderBy(r => r.RemainingPercent.Value).FirstOrDefault() ?? limits.FirstOrDefault()
                ?? rows.FirstOrDefault();
            UsagePresentationState state = UsagePresentation.Describe(view, now);
            CompactUsageSummary result = new CompactUsageSummary {
                Row = row, Value = "—", Reset = "—", Metric = state.Label,
                Warning = state.Warning || state.Stale, StateLabel = state.Label,
                StateMessage = state.Message, ObservedAt = state.ObservedAt };
            // With no row, the dashes stay, except for a claude code-mode view, which shows a
            // quota-unavailable or waiting text with an empty metric.
            if (row == null) {
                if (view.Id == "claude" && UsageFreshness.IsCode(view)) {
                    result.Value = view.ReceiptState == ProviderReceiptState.QuotaUnavailable ? "한도 미제공" : "수신 대기";
                    result.Metric = "";
                }
                return result;
            }
            result.Value = ValueText(row);
            string source = UsageFreshness.Source(view);
            // Manual source wins; account views show the period, e.g. "5시간"; other views show
            // nothing unless the openai rule below replaces it.
            result.Metric = source == "manual" ? "수동" : account ? Period(row.Label) : "";
            if (view.Id == "openai") result.Metric = row.Label == "설정 예산 잔여" ? "예산" : "비용";
            // The credit suffix is skipped when the value is a dash or the unlimited marker.
            if (view.Id == "higgsfield" || ((row.Label ?? "").Contains("크레딧") && !row.RemainingPercent.HasValue))
                result.Value += result.Value == "—" || result.Value == "무제한" ? "" : " cr";
            if (row.ResetsAt.HasValue) {
                result.Reset = ResetText(row.ResetsAt.Value, now);
                // A reset time already past marks the row as due, which ResetText shows as a
                // checking state.
                result.Warning |= row.ResetsAt.Value <= now;
            }
            result.Warning |= limits.Any(r => (r.Label ?? "").Contains("수신 대기") || (r.ResetsAt.HasValue && r.ResetsAt.Value <= now));
            // Snapshot cannot be null here: a null snapshot leaves no rows, so row would be null
            // and the method would already have returned.
            string note = view.Snapshot.Note ?? "";
            result.Warning |= note.Contains("이용 제한") || note.Contains("지출 한도 도달");
            return result;
        }

        /// <summary>
        /// Strips the waiting suffix, then reads the trailing segment after " · " or the whole
        /// label, e.g. "Plan · 5시간 한도" gives "5시간"; weekly and base or extra limit labels map to
        /// fixed words, anything else to an empty string.
        /// </summary>
        internal static string Period(string label) {
            string value = (label ?? "").Replace(" · 수신 대기", "");
            Match duration = Regex.Match(value, @"(?:^| · )(?<n>\d+)(?<unit>시간|일|분)(?: 한도)?$", RegexOptions.CultureInvariant);
            if (duration.Success) return duration.Groups["n"].Value + duration.Groups["unit"].Value;
            if (Regex.IsMatch(value, @"(?:^| · )주간(?: 한도)?$", RegexOptions.CultureInvariant)) return "주간";
            if (Regex.IsMatch(value, @"(?:^| · )(기본 한도|추가 한도)$", RegexOptions.CultureInvariant)) return "한도";
            return "";
        }

        /// <summary>
        /// Finite and within 0 to 100 inclusive; NaN and infinities fail.
        /// </summary>
        internal static bool ValidPercent(double? value) { return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && value.Value >= 0 && value.Value <= 100; }

        /// <summary>
        /// Priority: non-blank display value, then percent as "0.#" (37.5 gives "37.5%", 40 gives
        /// "40%"), then finite remaining amount grouped in the current culture, then the unlimited
        /// marker if the detail mentions it, else a dash.
        /// </summary>
        internal static string ValueText(UsageRow row) {
            if (!string.IsNullOrWhiteSpace(row.DisplayValue)) return row.DisplayValue;
            if (ValidPercent(row.RemainingPercent)) return row.RemainingPercent.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%";
            if (row.Remaining.HasValue && !double.IsNaN(row.Remaining.Value) && !double.IsInfinity(row.Remaining.Value))
                return row.Remaining.Value.ToString("N0", CultureInfo.CurrentCulture);
            return (row.Detail ?? "").Contains("무제한") ? "무제한" : "—";
        }

        /// <summary>
        /// Same local day shows "HH:mm", same year "MM/dd", otherwise "yy/MM/dd"; invariant culture
        /// keeps '/' as the separator.
        /// </summary>
        internal static string ResetText(DateTimeOffset reset, DateTimeOffset now) {
            if (reset <= now) return "확인 중";
            DateTimeOffset local = reset.ToLocalTime();
            string format = local.Date == now.ToLocalTime().Date ? "HH:mm" :
                local.Year == now.ToLocalTime().Year ? "MM/dd" : "yy/MM/dd";
            return local.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shortens large money or credit amounts for narrow layouts and otherwise returns
        /// fullValue unchanged, including for percent rows without a display value. The amount
        /// comes from Remaining, or for openai monthly cost rows from parsing a "$" display value
        /// such as "$1,500.00".
        /// </summary>
        internal static string NarrowValue(string serviceId, UsageRow row, string fullValue) {
            if (row == null || (ValidPercent(row.RemainingPercent) && string.IsNullOrWhiteSpace(row.DisplayValue)))
                return fullValue;
            bool money = (serviceId == "openai" || serviceId == "higgsfield-api")
                && (row.DisplayValue ?? "").StartsWith("$", StringComparison.Ordinal);
            bool credits = serviceId == "higgsfield" || (row.Label ?? "").Contains("크레딧");
            double amount;
            if (row.Remaining.HasValue && !double.IsNaN(row.Remaining.Value) && !double.IsInfinity(row.Remaining.Value))
                amount = row.Remaining.Value;
            else if (!(money && serviceId == "openai"
                && (row.Label == "이번 달 비용" || row.Label == "이번 달 순비용")
                && Regex.IsMatch(row.DisplayValue, @"^\$-?\d[\d,]*(?:\.\d+)?$")
                && double.TryParse(row.DisplayValue.Substring(1), NumberStyles.Number,
                    CultureInfo.InvariantCulture, out amount)))
                return fullValue;
            // Non-money, non-credit rows with their own display text are never abbreviated.
            if (!money && !credits && !string.IsNullOrEmpty(row.DisplayValue)) return fullValue;
            double magnitude = Math.Abs(amount);
            // Scale is chosen by magnitude so negatives abbreviate too: 2500 credits give "2.5K
            // cr", money -2500 gives "$-2.5K"; values under 1000 return fullValue.
            double scale = magnitude >= 1000000000 ? 1000000000 : magnitude >= 1000000 ? 1000000 :
                magnitude >= 1000 ? 1000 : 1;
            if (scale == 1) return fullValue;
            string suffix = scale == 1000000000 ? "B" : scale == 1000000 ? "M" : "K";
            return (money ? "$" : "") + (amount / scale).ToString("0.#", CultureInfo.InvariantCulture)
                + suffix + (credits ? " cr" : "");
        }

        /// <summary>
        /// Counts how many leading items fit in the available width. If all fit, all show;
        /// otherwise room is kept for an overflow indicator. E.g. widths 50, 60, 70, available 150,
        /// overflow 30: 50+60+30=140 fits, adding 70 does not, so 2.
        /// </summary>
        internal static int VisibleCount(IList<double> widths, double available, double overflowWidth) {
            if (widths.Count == 0) return 0;
            if (widths.Sum() <= available) return widths.Count;
            double used = 0;
            int count = 0;
            while (count < widths.Count && used + widths[count] + overflowWidth <= available) used += widths[count++];
            // When not even one item fits beside the indicator, one item still shows if at least
            // 64 units remain after the indicator's width, which is only counted when there are
            // several items.
            if (count <= 0)
                return available >= (widths.Count > 1 ? overflowWidth : 0) + 64 ? 1 : 0;
            return count;
        }
    }

    /// <summary>
    /// User-facing description of a connection problem, with an optional action label and URL.
    /// </summary>
    public sealed class ConnectionIssue {
        public string Title;
        public string Message;
        public string ActionLabel;
        public string ActionUrl;
    }

    public sealed class ConnectionException : InvalidOperationException {
        public ConnectionIssue Issue { get; private set; }
        public DateTimeOffset? RetryNotBefore { get; private set; }
        public ConnectionException(ConnectionIssue issue) : this(issue, null) { }
        /// <summary>
        /// The issue must be non-null, because its Message is read while calling the base
        /// constructor. RetryNotBefore is null when no retry time was given.
        /// </summary>
        public ConnectionException(ConnectionIssue issue, DateTimeOffset? retryNotBefore) : base(issue.Message) {
            Issue = issue;
            RetryNotBefore = retryNotBefore;
        }
    }
}
