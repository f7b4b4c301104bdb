using System;

namespace UsageWidget {
    /// <summary>
    /// When a service is read next. After a success the next read follows the refresh interval;
    /// repeated failures double the wait (up to an hour), and a retry time sent by the service
    /// (ConnectionException.RetryNotBefore) is never undercut. No WPF here, so tests can use it.
    /// </summary>
    internal sealed class RefreshSchedule {
        static readonly TimeSpan LongestWait = TimeSpan.FromHours(1);
        DateTimeOffset? lastResult;
        DateTimeOffset? retryNotBefore;

        public int Failures { get; private set; }

        /// <summary>MinValue (or any past time) means the service is due now.</summary>
        public DateTimeOffset NextAttempt { get; private set; } = DateTimeOffset.MinValue;

        public void Succeeded(DateTimeOffset now, int intervalSeconds) {
            Failures = 0;
            retryNotBefore = null;
            lastResult = now;
            NextAttempt = now + Wait(intervalSeconds);
        }

        public void Failed(DateTimeOffset now, int intervalSeconds, DateTimeOffset? retryNotBefore) {
            Failures++;
            this.retryNotBefore = retryNotBefore;
            lastResult = now;
            NextAttempt = Later(now + Wait(intervalSeconds));
        }

        /// <summary>A new refresh interval applies from the last result on.</summary>
        public void ChangeInterval(DateTimeOffset now, int intervalSeconds) {
            if (retryNotBefore <= now) retryNotBefore = null;
            if (lastResult.HasValue) NextAttempt = Later(lastResult.Value + Wait(intervalSeconds));
        }

        /// <summary>
        /// Once the network is back a failed service is tried at once, unless the service itself
        /// asked to wait longer.
        /// </summary>
        public void NetworkRestored(DateTimeOffset now) {
            if (Failures > 0) NextAttempt = Later(now);
        }

        TimeSpan Wait(int intervalSeconds) {
            TimeSpan interval = TimeSpan.FromSeconds(Math.Max(1, intervalSeconds));
            if (Failures == 0) return interval;
            double factor = Math.Pow(2, Math.Min(Failures - 1, 20));
            TimeSpan longest = interval > LongestWait ? interval : LongestWait;
            return TimeSpan.FromTicks((long)Math.Min(longest.Ticks, interval.Ticks * factor));
        }

        DateTimeOffset Later(DateTimeOffset time) {
            return retryNotBefore.HasValue && retryNotBefore.Value > time ? retryNotBefore.Value : time;
        }
    }
}
