/*
 * Runs the caller's verify callback and calls select only when it returns a snapshot, which is
 * then returned.
 */
using System;
using System.Threading.Tasks;

namespace UsageWidget {
public static class FreeServiceSelectionFlow {
    /// <summary>Verifies readable usage before any caller persists a free service.</summary>
    public static async Task<UsageSnapshot> VerifyThenSelectAsync(
        Func<Task<UsageSnapshot>> verify, Action select) {
        if (verify == null || select == null)
            throw new ArgumentNullException("selection callbacks");
        UsageSnapshot snapshot = await verify().ConfigureAwait(false);
        // A null snapshot throws before select, so select never runs for an unverified service.
        if (snapshot == null) throw new InvalidOperationException(
            "먼저 아래에서 연결하거나 사용량을 기록해 주세요. 기존 서비스는 계속 이용할 수 있습니다.");
        select();
        return snapshot;
    }
}
}
