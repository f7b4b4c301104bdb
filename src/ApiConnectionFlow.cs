/*
 * Validates a pasted API key, runs the caller's usage check with the trimmed key, and calls save
 * only after that check returns a snapshot; every failure throws before saving.
 */
using System;
using System.Threading.Tasks;

namespace UsageWidget {
public static class ApiConnectionFlow {
    /// <summary>Verifies readable usage before the caller persists a credential.</summary>
    public static async Task<UsageSnapshot> CheckAndSaveAsync(
        string candidate, Func<string, Task<UsageSnapshot>> check, Action<string> save) {
        if (check == null || save == null)
            throw new ArgumentNullException("connection callbacks");
        string raw = candidate ?? "";
        string key = raw.Trim();
        if (key.Length == 0)
            throw new ArgumentException("API 키를 먼저 붙여 넣어 주세요.");
        // Length and control characters are checked on the untrimmed text, so "abc\n" is rejected
        // even though trimming would clear it, while " abc " passes as "abc".
        if (raw.Length > 8192 || Array.Exists(key.ToCharArray(), char.IsWhiteSpace) ||
            Array.Exists(raw.ToCharArray(), char.IsControl))
            throw new ArgumentException("API 키에 공백이나 줄바꿈이 있습니다. 키 전체를 다시 복사해 주세요.");
        UsageSnapshot snapshot = await check(key).ConfigureAwait(false);
        if (snapshot == null)
            throw new InvalidOperationException("사용량 응답을 확인하지 못했습니다.");
        save(key);
        return snapshot;
    }
}
}
