/*
 * Builds the membership sign-in settings from an embedded JSON resource, and defines the exception
 * for rate-limited verification codes. LoadEmbedded reads the resource, pulls the URL, key and two
 * flags, and hands them to FromValues. FromValues validates them and returns either a filled
 * configuration or an empty one. Callers check IsConfigured rather than catching errors, because
 * every rejection yields an empty instance.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UsageWidget
{
    internal sealed class MembershipConfiguration
    {
        internal Uri Origin { get; private set; }
        internal string PublishableKey { get; private set; }
        internal bool GoogleEnabled { get; private set; }
        internal bool EmailEnabled { get; private set; }
        /// <summary>
        /// An empty instance returned on rejection has both values null, so this is false.
        /// </summary>
        internal bool IsConfigured { get { return Origin != null && PublishableKey != null; } }

        internal static MembershipConfiguration FromValues(
            string url, string key, bool googleEnabled = false, bool emailEnabled = true)
        {
            var result = new MembershipConfiguration();
            url = (url ?? "").Trim();
            key = (key ?? "").Trim();
            if (url.Length == 0 || key.Length == 0) return result;
            Uri uri;
            // Accepts only an absolute https URL that is not loopback, with no user info, query or
            // fragment, and a root path of exactly "/". The key must be at most 12000 characters
            // with no whitespace.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps
                || uri.IsLoopback || !String.IsNullOrEmpty(uri.UserInfo)
                || !String.IsNullOrEmpty(uri.Query) || !String.IsNullOrEmpty(uri.Fragment)
                || uri.AbsolutePath != "/" || key.Length > 12000
                || key.IndexOfAny(new[] { '\r', '\n', ' ', '\t' }) >= 0) return result;
            bool publishable = System.Text.RegularExpressions.Regex.IsMatch(
                key, @"\Asb_publishable_[A-Za-z0-9_-]{8,}\z");
            // A key starting with "sb_" that misses the publishable pattern is rejected. Any other
            // key must be a three-part dot token whose decoded middle JSON has role "anon".
            if (!publishable && !key.StartsWith("sb_", StringComparison.Ordinal))
            {
                try
                {
                    var segments = key.Split('.');
                    if (segments.Length == 3)
                    {
                        string base64 = segments[1].Replace('-', '+').Replace('_', '/');
                        // Restores base64url padding: a 10-character segment becomes (10+3)/4*4 =
                        // 12, adding two '='.
                        base64 = base64.PadRight((base64.Length + 3) / 4 * 4, '=');
                        var claims = MembershipClient.ParseJson(Encoding.UTF8.GetString(
                            Convert.FromBase64String(base64)));
                        publishable = MembershipClient.StringValue(claims, "role") == "anon";
                    }
                }
                catch { publishable = false; }
            }
            if (!publishable) return result;
            // Keeps only scheme, host and port, then appends "/".
            result.Origin = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
            result.PublishableKey = key;
            result.GoogleEnabled = googleEnabled;
            result.EmailEnabled = emailEnabled;
            return result;
        }

        internal static MembershipConfiguration LoadEmbedded()
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "UsageWidget.MembershipConfig.json"))
                {
                    // A missing resource or one over 16384 bytes yields an unconfigured instance
                    // without parsing.
                    if (stream == null || stream.Length > 16384) return new MembershipConfiguration();
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        var values = MembershipClient.ParseJson(reader.ReadToEnd());
                        object google, email;
                        // GoogleEnabled is on only for a literal true. EmailEnabled is on when
                        // absent or true, and off when present with any non-bool value.
                        return FromValues(
                            MembershipClient.StringValue(values, "SupabaseUrl"),
                            MembershipClient.StringValue(values, "PublishableKey"),
                            values.TryGetValue("GoogleEnabled", out google) && google is bool
                                && (bool)google,
                            !values.TryGetValue("EmailEnabled", out email)
                                || (email is bool && (bool)email));
                    }
                }
            }
            catch { return new MembershipConfiguration(); }
        }
    }

    public sealed class MembershipRateLimitException : InvalidOperationException
    {
        public string ErrorCode { get; private set; }
        public int RetryAfterSeconds { get; private set; }
        /// <summary>
        /// The flag selects the Korean message for sending versus checking a code. The code and
        /// wait seconds are kept for the caller.
        /// </summary>
        internal MembershipRateLimitException(string code, int seconds, bool sending)
            : base(sending
                ? "인증번호 요청이 일시 제한되었습니다. 표시된 시간이 지난 뒤 다시 보내 주세요."
                : "인증번호 확인이 일시 제한되었습니다. 표시된 시간이 지난 뒤 다시 인증해 주세요.")
        {
            ErrorCode = code; RetryAfterSeconds = seconds;
        }
    }
}
