using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UsageWidget
{
    /// <summary>
    /// One browser sign-in started through the Codex app-server. CodexService creates it before
    /// sending account/login/start, binds it to the loginId of the reply, and routes the
    /// account/login/completed notifications and the loss of the child to it.
    /// </summary>
    internal sealed class CodexLoginAttempt
    {
        // Notify and Disconnected run under CodexService's lock, so the waiter's continuation must
        // not run inline on that thread.
        private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly object gate = new object();
        // Completions that arrived before the start reply was bound; they are matched on Bind.
        private readonly List<Dictionary<string, object>> early = new List<Dictionary<string, object>>();
        private bool bound;
        private string loginId;

        /// <summary>True when the sign-in succeeded, false when the CLI reported it failed.</summary>
        public Task<bool> Completion { get { return completion.Task; } }

        public void Bind(string id)
        {
            Dictionary<string, object> match = null;
            lock (gate)
            {
                if (bound) return;
                bound = true;
                loginId = id;
                match = early.Find(Matches);
                early.Clear();
            }
            if (match != null) Complete(match);
        }

        public void Notify(Dictionary<string, object> parameters)
        {
            if (parameters == null) return;
            lock (gate)
            {
                if (!bound) { early.Add(parameters); return; }
                // A completion for another login id belongs to an earlier attempt.
                if (!Matches(parameters)) return;
            }
            Complete(parameters);
        }

        public void Disconnected()
        {
            completion.TrySetException(new ConnectionException(ConnectionDiagnostics.CodexDisconnected()));
        }

        private bool Matches(Dictionary<string, object> parameters)
        {
            return string.Equals(UsageJson.String(parameters, "loginId"), loginId, StringComparison.Ordinal);
        }

        private void Complete(Dictionary<string, object> parameters)
        {
            completion.TrySetResult(UsageJson.Boolean(parameters, "success") == true);
        }
    }
}
