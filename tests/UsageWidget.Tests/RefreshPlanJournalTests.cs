/*
 * Checks three pieces of refresh state: the retry schedule after failures, the chosen service
 * stored in a folder, and the usage journal that records readings and raises notices. The schedule
 * tests use a fixed clock. The plan and journal tests work in unique temporary folders that are
 * deleted in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UsageWidget.Tests {
    public class RefreshScheduleTests {
        static readonly DateTimeOffset Now = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

        [Fact]
        public void RepeatedFailuresWaitLongerAndSuccessReturnsToTheInterval() {
            var schedule = new RefreshSchedule();
            // A first failure waits one interval, 60 s.
            schedule.Failed(Now, 60, null);
            Assert.Equal(Now.AddSeconds(60), schedule.NextAttempt);
            schedule.Failed(Now, 60, null);
            schedule.Failed(Now, 60, null);
            Assert.Equal(3, schedule.Failures);
            // The wait doubles per failure, 60, 120, 240 s, so after the third failure the next
            // attempt is Now + 240 s.
            Assert.Equal(Now.AddSeconds(240), schedule.NextAttempt);
            // Success clears the failure count and goes back to one plain interval.
            schedule.Succeeded(Now, 60);
            Assert.Equal(0, schedule.Failures);
            Assert.Equal(Now.AddSeconds(60), schedule.NextAttempt);
        }

        [Fact]
        public void ServiceRetryTimeHoldsEvenWhenTheNetworkReturns() {
            var schedule = new RefreshSchedule();
            var limited = new ConnectionException(new ConnectionIssue(), Now.AddMinutes(30));
            // The 30-minute retry time given by the service outweighs the 60-second backoff.
            schedule.Failed(Now, 60, limited.RetryNotBefore);
            Assert.Equal(Now.AddMinutes(30), schedule.NextAttempt);
            // Restoring the network does not bring a service retry time forward.
            schedule.NetworkRestored(Now.AddMinutes(1));
            Assert.Equal(Now.AddMinutes(30), schedule.NextAttempt);
            schedule.Failed(Now.AddMinutes(30), 60, null);
            // Now only backoff is pending, so restoring the network at +31 min moves the next
            // attempt to that moment.
            schedule.NetworkRestored(Now.AddMinutes(31));
            Assert.Equal(Now.AddMinutes(31), schedule.NextAttempt);
        }
    }

    public class ServicePlanTests {
        [Fact]
        public void ChosenServiceIsReadBackAndTheDemoSavesNothing() {
            string folder = Path.Combine(Path.GetTempPath(), "plan-" + Guid.NewGuid().ToString("N"));
            string[] order = { "codex", "eleven", "openai", "claude" };
            try {
                // With nothing saved, the active service is the first id in the order that also
                // appears in the last argument; eleven comes before claude.
                var plan = new ServicePlan(folder, false, order, new[] { "claude", "eleven" });
                Assert.Equal("eleven", plan.ActiveServiceId);
                plan.Select("claude");
                // A new plan on the same folder reads back the saved choice.
                Assert.True(new ServicePlan(folder, false, order, new string[0]).IsActive("claude"));

                // With true as the second argument, Select leaves the saved claude untouched.
                new ServicePlan(folder, true, order, new string[0]).Select("openai");
                Assert.Equal("claude", new ServicePlan(folder, false, order, new string[0]).ActiveServiceId);
                // Ids outside the order are refused.
                Assert.Throws<ArgumentException>(() => plan.Select("unknown"));
            } finally {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }

    public class UsageJournalTests {
        [Fact]
        public void ObservedReadingIsKeptAndALowReadingRaisesANotice() {
            string folder = Path.Combine(Path.GetTempPath(), "journal-" + Guid.NewGuid().ToString("N"));
            try {
                var journal = new UsageJournal(folder, false);
                DateTimeOffset now = DateTimeOffset.Now;
                var first = new UsageSnapshot();
                first.Rows.Add(new UsageRow { Label = "주간 한도", RemainingPercent = 60 });
                // A first reading at 60% gives no notice but is kept as one history point.
                Assert.Empty(journal.Observe("codex", first, now, "api", now));
                var point = Assert.Single(journal.GetHistory());
                Assert.Equal("codex", point.ServiceId);
                Assert.Equal(60, point.RemainingPercent);

                var low = new UsageSnapshot();
                low.Rows.Add(new UsageRow { Label = "주간 한도", RemainingPercent = 15 });
                // Dropping to 15% on the same label yields a low notice, which also appears among
                // the recent notices.
                var notices = journal.Observe("codex", low, now.AddSeconds(30), "api", now.AddSeconds(30));
                Assert.Contains(notices, item => item.Kind == "low" && item.Label == "주간 한도");
                Assert.Contains(journal.GetRecentNotices(), item => item.Kind == "low" && item.ServiceId == "codex");
            } finally {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
