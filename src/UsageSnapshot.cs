/*
 * Holds a text control that translates its own Text, the plain data rows produced from usage data,
 * and helpers that read values from JSON parsed into dictionaries. LocalizedTextBlock registers
 * TextBlock.TextProperty with UiL once for the type, and each instance enrolls so it follows
 * language changes and takes TextBlock's implicit style. UsageJson's accessors return null for a
 * missing key, a null container or a wrong type, so calls can be chained without checks; only Read
 * throws, when the root is not a JSON object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Windows.Controls;

namespace UsageWidget
{
    internal class LocalizedTextBlock : TextBlock
    {
        /// <summary>
        /// Runs before the first instance exists, as Register requires, so the coercion is in place
        /// before any Text is assigned.
        /// </summary>
        static LocalizedTextBlock()
        {
            UiL.Register(typeof(LocalizedTextBlock), TextBlock.TextProperty);
        }

        internal LocalizedTextBlock()
        {
            UiL.Track(this, typeof(TextBlock));
        }
    }

    public sealed class UsageRow
    {
        public string Label;
        public double? RemainingPercent;
        public double? Remaining;
        public double? Limit;
        public DateTimeOffset? ResetsAt;
        public string Detail;
        public string DisplayValue;
        public string DisplaySubtitle;
    }

    public sealed class UsageSnapshot
    {
        public string Plan;
        public string Note;
        public List<UsageRow> Rows = new List<UsageRow>();
    }

    static class UsageJson
    {
        static JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };

        internal static Dictionary<string, object> Read(string json)
        {
            Dictionary<string, object> root = serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) throw new InvalidOperationException("사용량 응답 형식을 확인할 수 없습니다.");
            Dictionary<string, object> result = Object(root, "result");
            // When the root holds a "result" object, that inner object is returned instead of the
            // root.
            return result ?? root;
        }

        internal static Dictionary<string, object> Object(Dictionary<string, object> obj, string key)
        {
            object value; return obj != null && obj.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        internal static string String(Dictionary<string, object> obj, string key)
        {
            object value; return obj != null && obj.TryGetValue(key, out value) ? value as string : null;
        }

        internal static double? Number(Dictionary<string, object> obj, string key)
        {
            object value;
            if (obj == null || !obj.TryGetValue(key, out value) || value == null || value is bool) return null;
            double parsed;
            // Numbers and numeric strings both parse, so "42.5" gives 42.5; NaN and infinity give
            // null.
            if (!double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed)) return null;
            return parsed;
        }

        internal static bool? Boolean(Dictionary<string, object> obj, string key)
        {
            object value;
            return obj != null && obj.TryGetValue(key, out value) && value is bool ? (bool?)value : null;
        }

        internal static DateTimeOffset? Epoch(Dictionary<string, object> obj, string key)
        {
            double? seconds = Number(obj, key);
            if (!seconds.HasValue) return null;
            // An offset too large for DateTimeOffset, such as 1e20 seconds, gives null instead of
            // throwing.
            try { return new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero).AddSeconds(seconds.Value); }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        /// <summary>
        /// Bounds a percentage to the range 0 to 100, so 120 gives 100 and -5 gives 0.
        /// </summary>
        internal static double Clamp(double value) { return Math.Max(0, Math.Min(100, value)); }

        internal static string Count(double value) { return value.ToString("N0", CultureInfo.GetCultureInfo("ko-KR")); }
    }
}
