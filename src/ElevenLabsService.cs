using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UsageWidget
{
    /// <summary>
    /// Reads the account's subscription credits with an API key that has User → Read. The key is
    /// only sent, never stored; the window saves it after a successful read.
    /// </summary>
    public sealed class ElevenLabsService
    {
        // Test seam only: the address of a stand-in on this machine. Null keeps the real API.
        internal static Uri BaseAddressOverride = null;

        private static Uri BaseAddress { get { return BaseAddressOverride ?? new Uri("https://api.elevenlabs.io/"); } }

        public async Task<UsageSnapshot> ReadAsync(string apiKey)
        {
            string key = OpenAiUsageService.HeaderKey("eleven", apiKey);
            Dictionary<string, object> subscription;
            using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseAddress, "v1/user/subscription")))
            {
                request.Headers.Add("xi-api-key", key);
                subscription = await OpenAiUsageService.SendAsync("eleven", request, () => new ConnectionException(ConnectionDiagnostics.Malformed("eleven"))).ConfigureAwait(false);
            }
            double? used = UsageJson.Number(subscription, "character_count");
            double? limit = UsageJson.Number(subscription, "character_limit");
            if (!used.HasValue || !limit.HasValue)
                throw new ConnectionException(ConnectionDiagnostics.Malformed("eleven", "크레딧 사용량 또는 한도가 제공되지 않았습니다."));
            double remaining = Math.Max(0, limit.Value - used.Value);
            string tier = UsageJson.String(subscription, "tier");
            return new UsageSnapshot {
                Plan = string.IsNullOrWhiteSpace(tier) ? null : tier.Trim().ToUpperInvariant(),
                Note = "계정 구독 크레딧 기준 · 웹과 API 사용량 포함",
                Rows = new List<UsageRow> { new UsageRow {
                    Label = "기본 제공 크레딧",
                    Remaining = remaining,
                    Limit = limit.Value,
                    RemainingPercent = limit.Value > 0 ? UsageJson.Clamp(remaining / limit.Value * 100) : (double?)null,
                    ResetsAt = UsageJson.Epoch(subscription, "next_character_count_reset_unix")
                } }
            };
        }
    }
}
