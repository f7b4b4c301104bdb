using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace UsageWidget {
    /// <summary>
    /// The first-run guide's progress (OnboardingState) in onboarding.json in the data folder.
    /// The guide is offered until it has been shown once.
    /// </summary>
    internal static class OnboardingStore {
        const string FileName = "onboarding.json";
        const int MaxBytes = 4 * 1024;

        /// <summary>The services the guide offers, in the order it lists them.</summary>
        public static IEnumerable<string> ServiceIds { get { return ServicePlan.ServiceIds; } }

        public static bool ShouldOffer(string dataDir) {
            return !Load(dataDir).Shown;
        }

        /// <summary>A missing, oversized or unreadable file gives a new state.</summary>
        public static OnboardingState Load(string dataDir) {
            var state = new OnboardingState();
            string path = Path.Combine(dataDir, FileName);
            try {
                if (!File.Exists(path) || new FileInfo(path).Length > MaxBytes) return state;
                var values = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                if (values == null) return state;
                object value;
                if (values.TryGetValue("Version", out value) && value is int) state.Version = (int)value;
                if (values.TryGetValue("ServiceId", out value) && ServicePlan.IsSupported(value as string)) state.ServiceId = (string)value;
                if (values.TryGetValue("Shown", out value) && value is bool) state.Shown = (bool)value;
                if (values.TryGetValue("Completed", out value) && value is bool) state.Completed = (bool)value;
                return state;
            }
            catch (IOException) { return new OnboardingState(); }
            catch (UnauthorizedAccessException) { return new OnboardingState(); }
            catch (ArgumentException) { return new OnboardingState(); }
            catch (InvalidOperationException) { return new OnboardingState(); }
        }

        /// <summary>Written atomically; IO and access errors reach the caller.</summary>
        public static void Save(string dataDir, OnboardingState state) {
            if (state == null) throw new ArgumentNullException("state");
            var value = new Dictionary<string, object> {
                { "Version", state.Version }, { "ServiceId", state.ServiceId }, { "Shown", state.Shown }, { "Completed", state.Completed }
            };
            byte[] bytes = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(value));
            SettingsStore.WriteAtomically(Path.Combine(dataDir, FileName), bytes);
        }
    }
}
