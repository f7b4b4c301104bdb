/*
 * Totals the organisation's costs from the first moment of the current UTC month by paging through
 * the costs endpoint, then turns the sum into a one-row snapshot. ReadAsync walks the pages with
 * the next_page cursor. It refuses the whole read if any bucket, amount or currency cannot be
 * confirmed, so a partial sum is never shown. Snapshot then picks the row: plain cost, cost with a
 * negative adjustment, or budget remaining. HeaderKey and SendAsync are internal and are also used
 * by ElevenLabsService, so changes to them reach both services.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace UsageWidget
{
    /// <summary>
    /// Reads the organisation's costs for the current UTC calendar month with an Admin API key.
    /// The key is only sent, never stored; the window saves it after a successful read.
    /// </summary>
    public sealed class OpenAiUsageService
    {
        /// <summary>
        /// One client with a 30 second timeout, shared by every request here and by
        /// ElevenLabsService through SendAsync.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // Test seam only: the address of a stand-in on this machine. Null keeps the real API.
        internal static Uri BaseAddressOverride = null;

        private static Uri BaseAddress { get { return BaseAddressOverride ?? new Uri("https://api.openai.com/"); } }

        public async Task<UsageSnapshot> ReadAsync(string adminKey, double? monthlyBudgetUsd)
        {
            string key = HeaderKey("openai", adminKey);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Midnight on day 1 of the current UTC month, as Unix seconds; it stays fixed across
            // all pages of one read.
            long monthStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
            // The sum is kept as decimal so that adding many small amounts does not drift, as
            // double addition would.
            decimal total = 0;
            bool negative = false;
            string page = null;
            // Cursors already followed; a repeated cursor would otherwise make the loop request
            // the same page forever.
            var pages = new HashSet<string>(StringComparer.Ordinal);
            while (true)
            {
                // A month has at most 31 daily buckets, so limit=31 normally fits it in one page;
                // the cursor is escaped because it goes into the query string.
                string path = "v1/organization/costs?start_time=" + monthStart.ToString(CultureInfo.InvariantCulture) + "&bucket_width=1d&limit=31"
                    + (page == null ? "" : "&page=" + Uri.EscapeDataString(page));
                Dictionary<string, object> root = await GetAsync(key, path).ConfigureAwait(false);
                var buckets = Value(root, "data") as object[];
                bool? hasMore = UsageJson.Boolean(root, "has_more");
                // Both the data array and the has_more flag are required; without has_more the
                // code cannot tell whether the month is complete.
                if (buckets == null || !hasMore.HasValue) throw Unreadable();
                foreach (object bucket in buckets)
                {
                    // A bucket that is not an object makes Value return null, so it is refused
                    // like a missing results array.
                    var results = Value(bucket as Dictionary<string, object>, "results") as object[];
                    if (results == null) throw Unreadable();
                    foreach (object result in results)
                    {
                        var amount = UsageJson.Object(result as Dictionary<string, object>, "amount");
                        double? value = UsageJson.Number(amount, "value");
                        if (!value.HasValue) throw Unreadable();
                        // Every amount must be in USD; one other or missing currency refuses the sum.
                        if (!string.Equals(UsageJson.String(amount, "currency"), "usd", StringComparison.OrdinalIgnoreCase))
                            throw new ConnectionException(ConnectionDiagnostics.Malformed("openai", "OpenAI 응답에 USD 이외 통화 또는 확인할 수 없는 통화가 있어 비용을 합산하지 않았습니다. 잠시 후 다시 연결을 확인해 주세요."));
                        total += (decimal)value.Value;
                        // Set by any negative amount (a credit or refund), even when the month's
                        // total is still positive.
                        negative |= value.Value < 0;
                    }
                }
                // This is the only normal exit; every other way out of the loop throws.
                if (!hasMore.Value) break;
                // More pages without a cursor, or a cursor seen before, leave the month incomplete.
                page = UsageJson.String(root, "next_page");
                if (string.IsNullOrEmpty(page) || !pages.Add(page))
                    throw new ConnectionException(ConnectionDiagnostics.Malformed("openai", "OpenAI 비용 데이터를 완전히 확인하지 못했습니다. 일부 금액만 표시하지 않고 다음 갱신 때 다시 조회합니다."));
            }
            return Snapshot(total, negative, monthlyBudgetUsd);
        }

        /// <summary>
        /// Example with a budget of 100 and a total of 30.5: left is 69.5, the percent is 69.5 and
        /// Detail has no overrun. With a total of 120, left is 0, the percent is 0 and Detail adds
        /// an overrun of $20.00.
        /// </summary>
        private static UsageSnapshot Snapshot(decimal total, bool negative, double? budgetUsd)
        {
            string cost = Usd(total);
            string note = "UTC 기준 이번 달 조직 전체 비용: " + cost + ". 구독·선불 크레딧 잔액 조회가 아닙니다.";
            // A budget of zero or below counts as no budget, so the plain cost row is kept.
            bool budgeted = budgetUsd.HasValue && budgetUsd.Value > 0;
            var row = new UsageRow { Label = negative ? "이번 달 순비용" : "이번 달 비용", DisplayValue = cost,
                DisplaySubtitle = "조직 전체 · UTC 달력 월 · 비용 반영 지연 가능 · 선불 잔액이 아닙니다." };
            if (budgeted && negative)
            {
                // Credits or refunds in the month make a remaining budget meaningless.
                row.DisplaySubtitle = "음수 비용 조정 · 잔여 예산 계산 제외";
                note += " 음수 비용 조정이 포함되어 잔여 예산으로 환산하지 않았습니다.";
            }
            else if (budgeted)
            {
                // The budget is above zero in this branch, so the percent below never divides by
                // zero.
                decimal budget = (decimal)budgetUsd.Value;
                decimal left = Math.Max(0, budget - total);
                row = new UsageRow {
                    Label = "설정 예산 잔여",
                    Remaining = (double)left,
                    Limit = budgetUsd.Value,
                    RemainingPercent = UsageJson.Clamp((double)(left / budget * 100)),
                    DisplayValue = Usd(left),
                    DisplaySubtitle = "이번 달 비용 " + cost + " · 설정 예산 " + Usd(budget),
                    Detail = "사용 " + cost + " / 예산 " + Usd(budget) + (total > budget ? " · 예산 초과 " + Usd(total - budget) : "")
                };
                note += " 직접 설정한 월 예산 " + Usd(budget) + "에서 비용을 뺀 참고값이며 API 지출 제한을 변경하지 않습니다.";
            }
            // The plan is set only by whether a budget applies. With a negative adjustment it
            // still reads as budgeted, although the row shows cost.
            return new UsageSnapshot { Plan = budgeted ? "예산 기준" : "조직 전체 · USD", Note = note, Rows = new List<UsageRow> { row } };
        }

        /// <summary>
        /// For example 1234.5 gives "$1,234.50" and -3.2 gives "$-3.20".
        /// </summary>
        private static string Usd(decimal amount) { return "$" + amount.ToString("N2", CultureInfo.InvariantCulture); }

        /// <summary>
        /// A null object and a missing key both give null, so callers check the result only by its
        /// type.
        /// </summary>
        private static object Value(Dictionary<string, object> obj, string key)
        {
            object value; return obj != null && obj.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Builds a new exception on each call; GetAsync passes it as the factory SendAsync uses
        /// for an unparsable body.
        /// </summary>
        private static ConnectionException Unreadable()
        {
            return new ConnectionException(ConnectionDiagnostics.Malformed("openai", "OpenAI 비용 응답을 확인할 수 없습니다. 금액을 합산하지 않았습니다. 잠시 후 다시 연결을 확인해 주세요."));
        }

        private static async Task<Dictionary<string, object>> GetAsync(string key, string path)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseAddress, path)))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                return await SendAsync("openai", request, Unreadable).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns the trimmed key. An empty key, or one a request header cannot carry (anything
        /// but printable ASCII), is refused with the key guidance.
        /// </summary>
        internal static string HeaderKey(string serviceId, string key)
        {
            // A null key is treated as empty. Only the ends are trimmed, so a space inside the key
            // fails the check below.
            string value = (key ?? "").Trim();
            if (value.Length == 0) throw new ConnectionException(ConnectionDiagnostics.MissingKey(serviceId));
            // '!' to '~' covers the printable ASCII characters other than space.
            foreach (char c in value)
                if (c < '!' || c > '~') throw new ConnectionException(ConnectionDiagnostics.InvalidKeyFormat(serviceId));
            return value;
        }

        /// <summary>
        /// Sends one request and reads the JSON object it answers. A refused connection, an error
        /// status and an unreadable body each become a ConnectionException with its guidance.
        /// </summary>
        internal static async Task<Dictionary<string, object>> SendAsync(string serviceId, HttpRequestMessage request, Func<ConnectionException> unreadable)
        {
            // The Accept header is added to the caller's request, so each request object should be
            // sent only once.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            HttpResponseMessage response;
            // Only HttpRequestException is turned into network guidance; other exceptions from the
            // send reach the caller unchanged.
            try { response = await Http.SendAsync(request).ConfigureAwait(false); }
            catch (HttpRequestException) { throw new ConnectionException(ConnectionDiagnostics.Network(serviceId)); }
            using (response)
            {
                // The body is read before the status check so that the error guidance can include
                // it, and the Retry-After value is taken from the same response.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new ConnectionException(ConnectionDiagnostics.Http(serviceId, (int)response.StatusCode, body), ConnectionDiagnostics.RetryAfter(response));
                // Either of these two exceptions from parsing becomes the exception supplied by
                // the caller, so each service keeps its own wording.
                try { return UsageJson.Read(body); }
                catch (ArgumentException) { throw unreadable(); }
                catch (InvalidOperationException) { throw unreadable(); }
            }
        }
    }
}
