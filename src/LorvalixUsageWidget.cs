/*
 * Provides the widget's drawn visuals, its startup handoff and readiness signalling, release
 * metadata checks and usage-freshness text. PaperDetails and PaperMeter draw with vector geometry:
 * a pixel wordmark, a dotted rule brush, and a segmented bar that animates toward a clamped
 * percentage. WidgetStartup relaunches the installed executable with a one-time nonce, records
 * progress in a small JSON status file in the user profile, and waits on a session-local named
 * event that the relaunched process sets through MarkReady. The event name combines version and
 * nonce, so the waiting side and the signalling side must build identical names. UsageFreshness
 * turns provider views into source, staleness and footer text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace UsageWidget
{
    static class PaperDetails
    {
        /// <summary>
        /// Each string in the table is one 5-wide, 7-tall glyph read row by row: pixel % 5 is the
        /// column, pixel / 5 the row, and glyphs sit 6 columns apart, leaving one blank column
        /// between them. Every cell is a 2x2 square, so glyph 1, pixel 7 lands at x = (6 + 2) * 2 =
        /// 16, y = 1 * 2 = 2.
        /// </summary>
        internal static DrawingImage Wordmark()
        {
            var bitmap = new[]{
                "10001110011100110101100111001110001",
                "11111100001000011110100001000011111",
                "11110100011000111110100001000010000",
                "10001100011000111111100011000110001",
                "10001100010101000100001000010000100",
                "10000100001000010000100001000011111",
                "01110100011000110001100011000101110"};
            var group = new DrawingGroup();
            var ink = WidgetPalette.Brush("#2448F5");
            for (var glyph = 0; glyph < bitmap.Length; glyph++)
            {
                // The bound of 35 is tied to the 5x7 layout; every row string must be exactly 35
                // characters or indexing throws.
                for (var pixel = 0; pixel < 35; pixel++)
                {
                    if (bitmap[glyph][pixel] != '1') continue;
                    group.Children.Add(new GeometryDrawing(ink, null,
                        new RectangleGeometry(new Rect((glyph * 6 + pixel % 5) * 2, pixel / 5 * 2, 2, 2))));
                }
            }
            return new DrawingImage(group);
        }

        /// <summary>
        /// Dots at (0,0) and (2,2) inside a 4x4 absolute tile repeat into a diagonal dotted
        /// texture. Stretch.None with matching viewbox and viewport keeps each dot one unit wide at
        /// any brush size.
        /// </summary>
        internal static Brush Rule()
        {
            var dots = new GeometryGroup();
            dots.Children.Add(new RectangleGeometry(new Rect(0, 0, 1, 1)));
            dots.Children.Add(new RectangleGeometry(new Rect(2, 2, 1, 1)));
            return new DrawingBrush(new GeometryDrawing(WidgetPalette.Brush("#9FABB2"), null, dots))
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 4, 4),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, 4, 4),
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None
            };
        }
    }

    /// <summary>
    /// A thin meter that fills from the left to DisplayedPercentage and overlays 15 faint dividers,
    /// splitting the bar into 16 segments.
    /// </summary>
    sealed class PaperMeter : FrameworkElement
    {
        /// <summary>
        /// AffectsRender makes every animated change of this value call OnRender again, which is
        /// what moves the fill during an animation.
        /// </summary>
        internal static readonly DependencyProperty DisplayedPercentageProperty =
            DependencyProperty.Register(nameof(DisplayedPercentage), typeof(double), typeof(PaperMeter),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        private static readonly Brush Track = WidgetPalette.Brush("#E2E7F5");
        private static readonly Brush Gap = WidgetPalette.Brush("#FAFAF7");
        private readonly Brush ink = WidgetPalette.Brush("#2448F5");
        /// <summary>
        /// Incremented on each SetPercentage call, so a Completed handler from an older animation
        /// can tell that it has been superseded.
        /// </summary>
        private int animationVersion;
        private AnimationClock activeAnimation;

        internal double DisplayedPercentage => (double)GetValue(DisplayedPercentageProperty);
        internal double TargetPercentage { get; private set; }

        internal PaperMeter(double percentage)
        {
            Height = 5;
            Margin = new Thickness(0, 6, 0, 5);
            SnapsToDevicePixels = true;
            SetPercentage(percentage, false);
        }

        /// <summary>
        /// Clamps to 0..100 and maps NaN to 0, so 130 becomes 100 and -5 becomes 0. The local value
        /// is set to the target first; the animation runs from the previously displayed value with
        /// FillBehavior.Stop, so when it ends the property falls back to that local target instead
        /// of holding a stale animated value.
        /// </summary>
        internal void SetPercentage(double value, bool animate)
        {
            var target = double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(100, value));
            // Only animated calls skip an unchanged target, which avoids restarting a running
            // animation; a non-animated call always reapplies and cancels any animation.
            if (animate && target == TargetPercentage) return;
            var start = DisplayedPercentage;
            var version = ++animationVersion;
            TargetPercentage = target;
            // The accessible name uses the rounded target, for example 42.37 gives "42.4".
            AutomationProperties.SetName(this, "남은 사용량 " + target.ToString("0.#") + "%");
            SetValue(DisplayedPercentageProperty, target);
            // Passing a null clock removes any running animation so the newly set local value
            // shows at once.
            if (!animate || start == target)
            {
                BeginAnimation(DisplayedPercentageProperty, null);
                activeAnimation = null;
                return;
            }
            var animation = new DoubleAnimation(start, target, TimeSpan.FromMilliseconds(320))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
            activeAnimation = (AnimationClock)animation.CreateClock(true);
            activeAnimation.Completed += (_, __) =>
            {
                // Ignores completion of an animation that a later call has already replaced, so it
                // cannot remove the newer clock.
                if (version != animationVersion) return;
                BeginAnimation(DisplayedPercentageProperty, null);
                activeAnimation = null;
            };
            ApplyAnimationClock(DisplayedPercentageProperty, activeAnimation);
        }

        /// <summary>
        /// With width 160 the pitch is 10, dividers are centred at 10, 20 ... 150, and a displayed
        /// 25 percent clips the ink to the first 40 units.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var width = ActualWidth;
            if (width <= 0) return;
            var pitch = width / 16;
            dc.DrawRectangle(Track, null, new Rect(0, 0, width, 5));
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, width * DisplayedPercentage / 100, 5)));
            dc.DrawRectangle(ink, null, new Rect(0, 0, width, 5));
            dc.Pop();
            dc.PushOpacity(.45);
            for (var index = 1; index < 16; index++)
                dc.DrawRectangle(Gap, null, new Rect(index * pitch - .5, 0, 1, 5));
            dc.Pop();
        }
    }

    public static class WidgetStartup
    {
        private const string HandoffFlag = "--normal-profile-start";
        private const string ReadyFlag = "--update-ready";
        private static string CurrentVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private static string StatusRoot => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        private static string FixedExecutable => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "UsageWidget", "App", "UsageWidget.exe");

        /// <summary>
        /// Hands off only for the two listed profile failure reasons, and never when the process
        /// was itself started by a handoff or in demo mode, so a relaunched process cannot hand off
        /// again in a loop.
        /// </summary>
        public static bool ShouldHandoff(string[] args, ProfileInitializationException error)
        {
            return error != null && args != null
                && Array.IndexOf(args, HandoffFlag) < 0 && Array.IndexOf(args, "--demo") < 0
                && (error.Reason == "RedirectedLegacyProfile" || error.Reason == "UnsafeLegacyPath");
        }

        /// <summary>
        /// Creates the named ready event before launching so the relaunched process has something
        /// to signal, then launches through WMI and waits on that event. Any exception reports
        /// false and leaves startup to the caller.
        /// </summary>
        public static bool TryHandoff(string[] args)
        {
            try
            {
                using (var request = CreateReadyRequest(CurrentVersion))
                    return TryHandoffForTests(args, System.Reflection.Assembly.GetExecutingAssembly().Location,
                        FixedExecutable, StatusRoot, CurrentVersion, LaunchNormalContext, request.Nonce,
                        request.Wait);
            }
            catch { return false; }
        }

        /// <summary>
        /// Refuses when already handed off or in demo mode. A supplied nonce is normalised through
        /// ReadNonce and rejected if invalid; otherwise a fresh one is generated. A "handoff"
        /// status is written before launching and a "failed" status after any launch error, false
        /// launch result or 45-second wait timeout; an incoming update-ready nonce takes precedence
        /// over the handoff nonce in those records.
        /// </summary>
        internal static bool TryHandoffForTests(string[] args, string executable, string expectedExecutable,
            string root, string version, Func<string, string, bool> launch, string handoffNonce = null,
            Func<TimeSpan, bool> waitReady = null)
        {
            if (args == null || Array.IndexOf(args, HandoffFlag) >= 0 || Array.IndexOf(args, "--demo") >= 0)
                return false;
            var handoff = handoffNonce == null ? Guid.NewGuid().ToString("N")
                : ReadNonce(new[] { HandoffFlag, handoffNonce }, HandoffFlag);
            var ready = ReadNonce(args, ReadyFlag);
            if (handoff == null) return false;
            string arguments;
            try
            {
                ValidateExecutable(executable, expectedExecutable);
                arguments = HandoffFlag + " " + handoff + (ready == null ? "" : " " + ReadyFlag + " " + ready);
                WriteStatus(root, version, "handoff", "profile", ready ?? handoff, DateTime.UtcNow);
                if (launch(executable, arguments) && (waitReady == null || waitReady(TimeSpan.FromSeconds(45))))
                    return true;
            }
            catch { }
            WriteStatus(root, version, "failed", "handoff", ready ?? handoff, DateTime.UtcNow);
            return false;
        }

        public static void MarkReady(string[] args)
        {
            try { MarkReadyForTests(args, StatusRoot, CurrentVersion); }
            catch { }
        }

        /// <summary>
        /// The ready nonce takes precedence in the status file, but both events are signalled, so a
        /// restart waiter and a handoff waiter can each be released by the same process.
        /// </summary>
        internal static void MarkReadyForTests(string[] args, string root, string version)
        {
            var nonce = ReadNonce(args, ReadyFlag);
            var handoff = ReadNonce(args, HandoffFlag);
            WriteStatus(root, version, "ready", "window", nonce ?? handoff, DateTime.UtcNow);
            SignalReady(version, nonce);
            if (handoff != nonce) SignalReady(version, handoff);
        }

        /// <summary>
        /// Opening fails when no process created the event, for example on a normal start, and that
        /// failure is ignored.
        /// </summary>
        private static void SignalReady(string version, string nonce)
        {
            if (nonce == null) return;
            try
            {
                using (var ready = EventWaitHandle.OpenExisting(EventName(version, nonce)))
                    ready.Set();
            }
            catch { }
        }

        public static void MarkFailed(string[] args, string stage)
        {
            try { WriteStatus(StatusRoot, CurrentVersion, "failed", SafeStage(stage),
                    ReadNonce(args, ReadyFlag) ?? ReadNonce(args, HandoffFlag), DateTime.UtcNow); }
            catch { }
        }

        /// <summary>
        /// Owns one named manual-reset event. Construction throws if the name already exists, so
        /// each waiter is the only creator of its event and cannot attach to one that is already
        /// signalled.
        /// </summary>
        internal sealed class StartupReadyRequest : IDisposable
        {
            private readonly EventWaitHandle ready;
            internal string Arguments { get; private set; }
            internal string Nonce { get; private set; }

            internal StartupReadyRequest(string version, string nonce)
            {
                Nonce = nonce;
                bool created;
                ready = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(version, nonce), out created);
                if (!created) { ready.Dispose(); throw new IOException("Startup request already exists."); }
                Arguments = ReadyFlag + " " + nonce;
            }

            internal bool Wait(TimeSpan timeout) { return ready.WaitOne(timeout); }
            public void Dispose() { ready.Dispose(); }
        }

        internal static bool RestartInstalledAndWait(string executable, TimeSpan timeout)
        {
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(3))
                throw new ArgumentOutOfRangeException("timeout");
            ValidateExecutable(executable, FixedExecutable);
            var expectedVersion = FileVersionInfo.GetVersionInfo(executable).FileVersion;
            Version parsedVersion;
            if (!Version.TryParse(expectedVersion, out parsedVersion) || parsedVersion < new Version(1, 25, 8, 0))
                throw new InvalidDataException("Unexpected restart version.");
            using (var request = CreateReadyRequest(parsedVersion.ToString()))
            {
                var start = new ProcessStartInfo(executable, request.Arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetDirectoryName(executable)
                };
                using (var process = Process.Start(start))
                    return process != null && request.Wait(timeout);
            }
        }

        internal static StartupReadyRequest CreateReadyRequest(string version)
        { return new StartupReadyRequest(version, Guid.NewGuid().ToString("N")); }

        /// <summary>
        /// Accepts a value only when the flag occurs exactly once, is followed by another argument,
        /// and that argument is a non-empty 32-character GUID in "N" form. Hex case is accepted
        /// either way and output is lowercase "N", so "--update-ready" followed by an uppercase
        /// GUID returns the same lowercase text.
        /// </summary>
        internal static string ReadNonce(string[] args, string flag)
        {
            if (args == null) return null;
            var index = Array.IndexOf(args, flag);
            if (index < 0 || index + 1 >= args.Length || Array.IndexOf(args, flag, index + 1) >= 0) return null;
            Guid value;
            var text = args[index + 1];
            if (text == null || text.Length != 32 || !Guid.TryParseExact(text, "N", out value) ||
                value == Guid.Empty) return null;
            return value.ToString("N");
        }

        /// <summary>
        /// Reuses ReadNonce on a synthetic argument list to validate the nonce. The "Local\" prefix
        /// places the event in the current session's namespace.
        /// </summary>
        private static string EventName(string version, string nonce)
        {
            Version parsedVersion;
            if (!Version.TryParse(version, out parsedVersion) || ReadNonce(new[] { "x", ReadyFlag, nonce }, ReadyFlag) == null)
                throw new ArgumentException("Invalid startup request.");
            return "Local\\Evvatra.StartupReady.v1." + parsedVersion + "." + nonce;
        }

        /// <summary>
        /// Requires rooted paths that resolve to the same full path ignoring case, a file named
        /// UsageWidget.exe, no double quote (the WMI command line wraps the path in quotes), no UNC
        /// prefix and no packaged-app data folder. It then rejects reparse points on the path and a
        /// missing file.
        /// </summary>
        internal static void ValidateExecutable(string executable, string expected)
        {
            if (string.IsNullOrWhiteSpace(executable) || string.IsNullOrWhiteSpace(expected) ||
                !Path.IsPathRooted(executable) || !Path.IsPathRooted(expected))
                throw new InvalidDataException("Invalid installed executable.");
            var exe = Path.GetFullPath(executable);
            var expectedExe = Path.GetFullPath(expected);
            if (!string.Equals(exe, expectedExe, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFileName(exe), "UsageWidget.exe", StringComparison.OrdinalIgnoreCase) ||
                exe.IndexOf('"') >= 0 || exe.StartsWith(@"\\", StringComparison.Ordinal) ||
                exe.IndexOf(@"\AppData\Local\Packages\", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidDataException("Only the installed application can be restarted.");
            ValidatePath(exe);
            if (!File.Exists(exe)) throw new FileNotFoundException("Installed application not found.");
        }

        /// <summary>
        /// Walks from the full path up to the root, rejecting any existing component that carries
        /// the reparse-point attribute. The loop ends when GetDirectoryName returns null at the
        /// root, and the equality check stops it if the name ever stops shrinking.
        /// </summary>
        private static void ValidatePath(string path)
        {
            var current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if (File.Exists(current) || Directory.Exists(current))
                {
                    var attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Unsafe startup path.");
                }
                var parent = Path.GetDirectoryName(current);
                if (parent == current) break;
                current = parent;
            }
        }

        /// <summary>
        /// Any stage outside the five known names is recorded as "startup".
        /// </summary>
        private static string SafeStage(string stage)
        {
            return stage == "profile" || stage == "window" || stage == "handoff" ||
                stage == "restart" || stage == "initialization" ? stage : "startup";
        }

        /// <summary>
        /// Writes silently or not at all: bad versions, unknown statuses, a missing, relative or
        /// UNC root, or oversized JSON return without writing, and every exception is swallowed. An
        /// invalid nonce is stored as an empty string.
        /// </summary>
        internal static void WriteStatus(string root, string version, string status, string stage,
            string nonce, DateTime now)
        {
            string temporary = null;
            try
            {
                Version parsedVersion;
                if (!Version.TryParse(version, out parsedVersion) ||
                    (status != "ready" && status != "failed" && status != "handoff") ||
                    string.IsNullOrEmpty(root) || !Path.IsPathRooted(root) || !Directory.Exists(root))
                    return;
                root = Path.GetFullPath(root);
                if (root.StartsWith(@"\\", StringComparison.Ordinal)) return;
                var target = Path.Combine(root, ".evvatra-startup.json");
                ValidatePath(target);
                var values = new Dictionary<string, object>();
                values.Add("version", parsedVersion.ToString());
                values.Add("status", status);
                values.Add("stage", SafeStage(stage));
                values.Add("nonce", ReadNonce(new[] { "x", ReadyFlag, nonce }, ReadyFlag) ?? "");
                values.Add("timestampUtc", now.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                var json = new JavaScriptSerializer().Serialize(values);
                if (json.Length > 1024) return;
                // The uniquely named temporary file is created with CreateNew and flushed to disk
                // before it replaces the target, so readers see either the previous JSON or the
                // complete new one.
                temporary = Path.Combine(root, ".evvatra-startup-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(json);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // The path is checked again right before the swap, in case the target became a
                // reparse point while the temporary file was being written.
                ValidatePath(target);
                if (File.Exists(target)) File.Replace(temporary, target, null);
                else File.Move(temporary, target);
                // Clearing the name marks success, so the finally block deletes the temporary file
                // only after a failure.
                temporary = null;
            }
            catch { }
            finally { if (temporary != null) try { File.Delete(temporary); } catch { } }
        }

        /// <summary>
        /// Starts the executable through the WMI Win32_Process.Create method using late-bound
        /// scripting objects rather than Process.Start. ShowWindow 0 asks for a hidden window, and
        /// a ReturnValue of 0 is treated as success.
        /// </summary>
        private static bool LaunchNormalContext(string executable, string arguments)
        {
            var objects = new List<object>();
            try
            {
                var locator = Track(objects, Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator", true)));
                var service = Track(objects, Call(locator, "ConnectServer", ".", "root\\cimv2"));
                var processClass = Track(objects, Call(service, "Get", "Win32_Process"));
                var methods = Track(objects, Get(processClass, "Methods_"));
                var createMethod = Track(objects, Call(methods, "Item", "Create"));
                var inputParameters = Track(objects, Get(createMethod, "InParameters"));
                var parameters = Track(objects, Call(inputParameters, "SpawnInstance_"));
                SetWmi(objects, parameters, "CommandLine", "\"" + executable + "\" " + arguments);
                SetWmi(objects, parameters, "CurrentDirectory", Path.GetDirectoryName(executable));
                var startup = Track(objects, Call(service, "Get", "Win32_ProcessStartup"));
                var startupInstance = Track(objects, Call(startup, "SpawnInstance_"));
                SetWmi(objects, startupInstance, "ShowWindow", (ushort)0);
                SetWmi(objects, parameters, "ProcessStartupInformation", startupInstance);
                var result = Track(objects, Call(processClass, "ExecMethod_", "Create", parameters));
                var properties = Track(objects, Get(result, "Properties_"));
                var returnValue = Track(objects, Call(properties, "Item", "ReturnValue"));
                return Convert.ToUInt32(Get(returnValue, "Value"), CultureInfo.InvariantCulture) == 0;
            }
            finally
            {
                // Every COM object obtained along the way is released in reverse order of
                // acquisition, and release errors are ignored so the remaining objects are still
                // freed.
                for (var index = objects.Count - 1; index >= 0; index--)
                    try { if (Marshal.IsComObject(objects[index])) Marshal.FinalReleaseComObject(objects[index]); }
                    catch { }
            }
        }

        private static object Track(List<object> list, object item)
        {
            if (item != null) list.Add(item);
            return item;
        }

        /// <summary>
        /// OptionalParamBinding lets COM methods be called without their trailing optional
        /// parameters.
        /// </summary>
        private static object Call(object target, string member, params object[] args)
        {
            return target.GetType().InvokeMember(member,
                System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.OptionalParamBinding,
                null, target, args, CultureInfo.InvariantCulture);
        }

        private static object Get(object target, string member)
        {
            return target.GetType().InvokeMember(member, System.Reflection.BindingFlags.GetProperty |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, target, null, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A WMI property is set through Properties_.Item(name).Value; both intermediate objects
        /// are tracked so LaunchNormalContext releases them.
        /// </summary>
        private static void SetWmi(List<object> objects, object target, string name, object value)
        {
            var properties = Track(objects, Get(target, "Properties_"));
            var property = Track(objects, Call(properties, "Item", name));
            property.GetType().InvokeMember("Value", System.Reflection.BindingFlags.SetProperty |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, property,
                new[] { value }, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Property names are lowercase so JavaScriptSerializer maps them straight from the release
    /// JSON keys.
    /// </summary>
    sealed class WidgetRelease
    {
        public string version { get; set; }
        public string file { get; set; }
        public string sha256 { get; set; }

        internal static WidgetRelease Parse(string json)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 };
            var release = serializer.Deserialize<WidgetRelease>(json);
            Version version;
            if (release == null || !Version.TryParse(release.version, out version) || version.Major < 0 || version.Build < 0 ||
                version.Revision > 0 || release.file != "UsageWidget-v" + release.version + "-Windows11.zip" ||
                release.sha256 == null || !System.Text.RegularExpressions.Regex.IsMatch(release.sha256, @"\A[a-fA-F0-9]{64}\z"))
                throw new InvalidOperationException("배포 정보를 확인하지 못했습니다.");
            return release;
        }
    }

    static class UsageFreshness
    {
        /// <summary>
        /// An explicit Source wins; otherwise a fixed set of provider ids defaults to "manual", one
        /// id to "code", and every other id to "api".
        /// </summary>
        internal static string Source(ProviderView view)
        {
            if (!string.IsNullOrEmpty(view.Source)) return view.Source;
            return view.Id == "gemini" || view.Id == "cursor" || view.Id == "higgsfield-api" ? "manual"
                : view.Id == "claude" ? "code" : "api";
        }

        internal static bool Automatic(ProviderView view)
        { return Source(view) == "api" || Source(view) == "cli"; }

        internal static bool IsCode(ProviderView view)
        {
            var source = Source(view);
            return source == "code" || source.StartsWith("code:", StringComparison.Ordinal);
        }

        internal static DateTimeOffset? ObservedAt(ProviderView view)
        { return IsCode(view) ? (view.ReceiptObservedAt ?? view.LastSuccess) : view.LastSuccess; }

        /// <summary>
        /// Manual sources are never stale. A code source with no observation counts as stale, and
        /// an automatic one does not. Otherwise a future timestamp, or one older than 30 minutes
        /// for code and 10 minutes for automatic sources, is stale: an automatic source observed 12
        /// minutes ago is stale.
        /// </summary>
        internal static bool IsObservationStale(ProviderView view, DateTimeOffset now)
        {
            var isCode = IsCode(view);
            if (!isCode && !Automatic(view)) return false;
            var observed = ObservedAt(view);
            if (!observed.HasValue) return isCode;
            return observed.Value > now || now - observed.Value > TimeSpan.FromMinutes(isCode ? 30 : 10);
        }

        /// <summary>
        /// Shows only the time when both instants fall on the same local day, otherwise month, day
        /// and time.
        /// </summary>
        internal static string Stamp(DateTimeOffset time, DateTimeOffset now)
        {
            return time.ToLocalTime().ToString(time.ToLocalTime().Date == now.ToLocalTime().Date ? "HH:mm" : "MM/dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parts are joined with a middle dot. The refresh interval is shown in minutes, so 90
        /// seconds gives "1.5". A manual count becomes a single message when every service is
        /// manual. A reported error takes precedence over the hint shown when no service has
        /// succeeded yet.
        /// </summary>
        internal static string Footer(IEnumerable<ProviderView> services, int refreshSeconds)
        {
            var list = services.ToList();
            if (list.Count == 0) return "서비스 연결 필요";
            var parts = new List<string>();
            if (list.Any(Automatic)) parts.Add("자동 조회 " + (refreshSeconds / 60.0).ToString("0.#", CultureInfo.InvariantCulture) + "분");
            var manual = list.Count(v => Source(v) == "manual");
            if (manual > 0) parts.Add(list.Count == manual ? "수동 기록 · 자동 갱신 안 됨" : "수동 기록 " + manual + "개");
            if (list.Any(v => Source(v) == "code")) parts.Add("Claude 응답 시 갱신");
            if (list.Any(v => !string.IsNullOrEmpty(v.Error))) parts.Add("일부 갱신 실패");
            else if (list.All(v => v.LastSuccess == null)) parts.Add("연결 확인 필요");
            return string.Join(" · ", parts);
        }
    }

    
    /// <summary>
    /// Holds one WSL distribution's name, paths and error text; every field starts as an empty
    /// string rather than null.
    /// </summary>
    public sealed class WslDistribution
{
    public string Name = "";
    public string HomePath = "";
    public string CodexPath = "";
    public string ClaudePath = "";
    public string Error = "";
}



/// <summary>
/// Pairs a command's exit code with its output, which starts as an empty string.
/// </summary>
public sealed class WslCommandResult
{
    public int ExitCode;
    public string Output = "";
}

}
