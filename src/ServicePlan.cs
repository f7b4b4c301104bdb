/*
 * Chooses the one service the free plan covers. A valid saved choice wins; otherwise the first
 * configured id in the user's order is used, and failing that the first supported id in that
 * order. Select writes the file before it changes ActiveServiceId, and demo mode skips both the
 * read and the write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace UsageWidget {
    /// <summary>
    /// The service the free plan uses, kept in plan-settings.json in the data folder. Without a
    /// saved choice it is the first configured service in the user's order. The demo neither
    /// reads nor saves the file.
    /// </summary>
    internal sealed class ServicePlan {
        const string FileName = "plan-settings.json";
        const int MaxBytes = 4 * 1024;
        /// <summary>
        /// This order is the fallback after the user's order and the order that OnboardingStore
        /// lists.
        /// </summary>
        internal static readonly string[] ServiceIds = { "codex", "eleven", "openai", "claude", "gemini", "cursor", "higgsfield", "higgsfield-api" };
        readonly string path;
        readonly bool demo;

        public ServicePlan(string dataDir, bool demo, IEnumerable<string> serviceOrder, IEnumerable<string> configuredIds) {
            this.demo = demo;
            path = demo ? null : Path.Combine(dataDir, FileName);
            // All known ids are appended after the user's order, so the list is never empty and
            // First cannot throw. For an order of gemini and x with openai configured, x is
            // dropped, the list starts gemini, codex, eleven, openai, and openai is chosen. With
            // nothing configured, gemini is chosen.
            var order = (serviceOrder ?? Enumerable.Empty<string>()).Concat(ServiceIds).Where(IsSupported).ToList();
            var configured = new HashSet<string>(configuredIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            string saved = demo ? null : Read(path);
            // A saved id is used even if that service is not configured.
            ActiveServiceId = IsSupported(saved) ? saved : order.FirstOrDefault(configured.Contains) ?? order.First();
        }

        public string ActiveServiceId { get; private set; }

        public static bool IsSupported(string id) {
            return id != null && Array.IndexOf(ServiceIds, id) >= 0;
        }

        public bool IsActive(string id) {
            return string.Equals(id, ActiveServiceId, StringComparison.Ordinal);
        }

        /// <summary>Saves first, so a failed write (it throws) keeps the previous service.</summary>
        public void Select(string id) {
            if (!IsSupported(id)) throw new ArgumentException("지원하지 않는 서비스입니다.", "id");
            if (!demo) {
                var value = new Dictionary<string, object> { { "Version", 1 }, { "ServiceId", id } };
                // The version is written but Read ignores it and looks only at ServiceId.
                SettingsStore.WriteAtomically(path, new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(value)));
            }
            ActiveServiceId = id;
        }

        static string Read(string path) {
            try {
                // A missing, oversized or unreadable file gives null, so the constructor falls
                // back to the order and does not throw on file problems.
                if (!File.Exists(path) || new FileInfo(path).Length > MaxBytes) return null;
                var values = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                object id;
                return values != null && values.TryGetValue("ServiceId", out id) ? id as string : null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }
    }
}
