using System;

namespace UsageWidget
{
    /// <summary>
    /// Keeps the sign-in address of the Codex login in progress, so the Codex editor can open it
    /// again or copy it when the browser did not come up.
    /// </summary>
    public sealed class CodexBrowserRecovery
    {
        private readonly object gate = new object();
        private string url;

        /// <summary>Only an absolute https address is ever handed to the browser.</summary>
        public static bool IsAllowed(string url)
        {
            Uri parsed;
            return !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out parsed) && parsed.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(parsed.Host);
        }

        public bool Available { get { lock (gate) return url != null; } }

        /// <summary>Stores the address the login opened; a refused address is not kept.</summary>
        public void Show(string address)
        {
            lock (gate) url = IsAllowed(address) ? address : null;
        }

        public void Clear()
        {
            lock (gate) url = null;
        }

        /// <summary>Hands the stored address to open or copy; fails when none is stored.</summary>
        public void Use(Action<string> action)
        {
            string current;
            lock (gate) current = url;
            if (current == null) throw new InvalidOperationException("로그인 주소가 없습니다.");
            action(current);
        }
    }
}
