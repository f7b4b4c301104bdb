/*
 * Translates the widget's Korean interface strings into English when the language is set to
 * English, and hands them back unchanged otherwise. Translate tries four things in turn: an exact
 * hit in the catalog dictionary, removing outer whitespace and translating the core, the first
 * regex template that matches the whole string, and finally splitting on line breaks or " · " and
 * translating each piece. It calls itself on every trimmed core, captured group and split part, up
 * to a fixed depth. The catalog field is declared, and so built, before the template list, because
 * some templates are generated from catalog keys and their English values. Text that nothing
 * matches is returned as it came.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UsageWidget
{
    /// <summary>
    /// Holds a process-wide language choice together with two static tables that are built once,
    /// the first time the type is touched: the exact-match catalog and the ordered regex template
    /// list. Text reads the choice, and Translate reads both tables.
    /// </summary>
    internal static class L
    {
        /// <summary>
        /// Backing value for Language. It starts as "ko", so Text passes strings through untouched
        /// until something sets Language to "en". Because it is static, every caller in the process
        /// shares the same choice.
        /// </summary>
        private static string language = "ko";

        /// <summary>
        /// Public face of the stored code. Reads return the normalised value, so outside code only
        /// ever sees "en" or "ko".
        /// </summary>
        internal static string Language
        {
            get { return language; }
            // Any input is reduced to one of two codes. Only the exact, case-sensitive string "en"
            // selects English. "EN", "en-US", an empty string and null all store "ko", so a
            // mistyped code quietly falls back to passing text through rather than failing.
            set { language = value == "en" ? "en" : "ko"; }
        }

        /// <summary>
        /// Worked out from the stored code on every read instead of being kept as a second field,
        /// so it cannot disagree with Language.
        /// </summary>
        internal static bool English
        {
            get { return language == "en"; }
        }

        /// <summary>
        /// Entry point for display strings. In Korean mode the argument is returned as given, null
        /// included. In English mode it starts the recursive lookup at depth 0, so callers never
        /// manage depth themselves.
        /// </summary>
        internal static string Text(string text)
        {
            // The depth argument of 0 gives the full nesting allowance of 13 levels (0 through 12)
            // to each top-level string.
            return English ? Translate(text, 0) : text;
        }

        /// <summary>
        /// Tries its strategies in a fixed order and returns from the first that applies: exact
        /// catalog entry, whitespace stripping, whole-string template, then separator splitting.
        /// Each recursive call adds one to depth, whether it handles a trimmed core, a template
        /// capture or a split part. Deeply nested text therefore stops being translated once the
        /// limit is passed, instead of recursing without bound.
        /// </summary>
        private static string Translate(string text, int depth)
        {
            // Null and empty strings return at once. This also covers optional regex groups that
            // took no part in a match, which arrive here as empty strings. Past depth 12 the text
            // comes back untranslated. For example, a capture that keeps matching the same greedy
            // template is left in Korean at the thirteenth level rather than overflowing the
            // stack.
            if (string.IsNullOrEmpty(text) || depth > 12) return text;

            string exact;
            // Runs before any trimming, so keys stored with leading or trailing spaces or line
            // breaks, such as the fragment entries, match exactly as written. The dictionary
            // compares ordinally, so there is no case, culture or Unicode-normalisation folding.
            if (EnglishText.TryGetValue(text, out exact)) return exact;

            string trimmed;
            // Text with outer whitespace never reaches the templates or the split below. It is
            // handled by translating the trimmed core and putting the original padding back, so
            // templates only ever see strings without outer whitespace.
            if (text.Trim() != text)
            {
                trimmed = text.Trim();
                // Reached only when the whole string is whitespace and had no exact entry. It is
                // returned as it was rather than collapsing to an empty string, so layout spacing
                // built from blanks survives.
                if (trimmed.Length == 0) return text;
                // Padding lengths are measured by comparing lengths before and after TrimStart and
                // TrimEnd. For "  오늘 " the leading count is 2 and the trailing count is 1.
                int leading = text.Length - text.TrimStart().Length;
                int trailing = text.Length - text.TrimEnd().Length;
                // Rebuilds the string around the translated core: "  오늘 " becomes "  " + "Today" +
                // " ". The exact padding characters are kept, including tabs and line breaks. The
                // core goes through the whole lookup again, one level deeper, so it can still hit
                // a template or be split.
                return text.Substring(0, leading) + Translate(trimmed, depth + 1) + text.Substring(text.Length - trailing);
            }

            // Templates are tried in list order and the first full match wins. The order in
            // CreateTemplates therefore decides between overlapping patterns: a later, broader
            // template never sees text that an earlier one accepts.
            foreach (Template template in Templates)
            {
                // Add anchors each pattern to the whole string, so a template either translates
                // all of the text or none of it. It never replaces just the middle of a sentence.
                Match match = template.Pattern.Match(text);
                if (!match.Success) continue;
                // Group 0 is the whole match and is skipped, so the array holds one slot per
                // capturing group, in group order. Slot i-1 fills placeholder {i-1}. For three
                // groups, Groups.Count is 4 and the array has length 3.
                object[] arguments = new object[match.Groups.Count - 1];
                for (int i = 1; i < match.Groups.Count; i++)
                {
                    // When TranslateCapture is set, each captured value is translated one level
                    // deeper, so a captured label can hit the catalog or another template.
                    // Otherwise the captured text, such as a clock time or a version, is inserted
                    // exactly as it appeared.
                    arguments[i - 1] = template.TranslateCapture
                        ? Translate(match.Groups[i].Value, depth + 1)
                        : match.Groups[i].Value;
                }
                // Fills the English format string with the captures. Only the format string is
                // parsed, so braces inside captured text are harmless, but an English pattern may
                // only use placeholders up to the group count minus one or Format throws. For
                // "초기화까지 3일 4시간" the arguments are "3" and "4", and the result is "Resets in 3d
                // 4h".
                return string.Format(CultureInfo.InvariantCulture, template.English, arguments);
            }

            // Fallback for compound text that no template accepted. Line breaks are tried before "
            // · ", so a string containing both is first cut into lines, and each line is then
            // split on its own separators in the recursive call.
            foreach (string separator in new[] { "\n", " · " })
            {
                // Only the first separator that is present is used at this level. The loop returns
                // straight after handling it, so " · " is considered here only when the text has
                // no line break.
                if (text.IndexOf(separator, StringComparison.Ordinal) < 0) continue;
                // StringSplitOptions.None keeps empty parts. Blank lines, or a separator at either
                // end, survive the round trip as empty strings, which Translate returns unchanged.
                string[] parts = text.Split(new[] { separator }, StringSplitOptions.None);
                // Each part is translated on its own, one level deeper. For "오늘 · 내일\n새로고침" the
                // line split gives "오늘 · 내일" and "새로고침". The first part is split again into "Today
                // · Tomorrow", and the whole becomes "Today · Tomorrow\nRefresh".
                for (int i = 0; i < parts.Length; i++) parts[i] = Translate(parts[i], depth + 1);
                // Rejoins with the same separator, so the number of parts and their layout match
                // the source exactly; only the part contents change.
                return string.Join(separator, parts);
            }

            // Nothing applied, so the Korean text is shown as it is rather than being dropped or
            // replaced with a placeholder.
            return text;
        }

        /// <summary>
        /// One entry of the template list. It pairs an anchored regex with an English composite
        /// format string whose {n} placeholders receive the capturing groups, plus a flag saying
        /// whether those captures are translated first.
        /// </summary>
        private sealed class Template
        {
            /// <summary>
            /// Set only through Add, which wraps the caller's pattern in whole-string anchors.
            /// </summary>
            internal Regex Pattern;
            /// <summary>
            /// Passed to string.Format as the format string. Literal braces in it would have to be
            /// doubled, and its highest placeholder index must be below the number of capturing
            /// groups.
            /// </summary>
            internal string English;
            /// <summary>
            /// False inserts captured text verbatim. True sends every capture of this template
            /// through Translate; it applies to all groups of the template, not one at a time.
            /// </summary>
            internal bool TranslateCapture;
        }

        /// <summary>
        /// Registers a template. translateCapture defaults to true, so only calls that pass false
        /// keep their captures verbatim.
        /// </summary>
        private static void Add(List<Template> list, string pattern, string english, bool translateCapture = true)
        {
            // The pattern becomes \A(?:...)\z. The non-capturing group keeps any alternation
            // inside the anchors without shifting the caller's group numbers, and \z, unlike $,
            // rejects a trailing line break. The patterns are ordinary C# strings with doubled
            // backslashes, and a malformed one throws while the type initialises.
            list.Add(new Template
            {
                Pattern = new Regex("\\A(?:" + pattern + ")\\z", RegexOptions.CultureInvariant),
                English = english,
                TranslateCapture = translateCapture
            });
        }

        /// <summary>
        /// Builds the ordered template list. Hand-written sentence patterns come first. Then come
        /// templates generated from two multi-line catalog keys, more hand-written patterns,
        /// templates generated from prefix labels, and one broad label-and-number template last. It
        /// reads EnglishText, so it depends on the catalog already being built.
        /// </summary>
        private static List<Template> CreateTemplates()
        {
            var templates = new List<Template>();
            // First template in the list. Its capture is passed with false, so the text after the
            // colon is inserted without translation.
            Add(templates,
                "Claude Code에서 대화 없이 조회한 계정 구독 한도입니다\\. 마지막 확인: (.+)",
                "Account subscription limits queried through Claude Code without a conversation. Last checked: {0}", false);
            // Captures the name before the possessive suffix and translates it. For "주간 한도의 초기화 후
            // 새 잔량을 확인했습니다." the capture "주간 한도" becomes "Weekly limit", giving "A new balance was
            // confirmed after the reset of Weekly limit."
            Add(templates,
                "(.+)의 초기화 후 새 잔량을 확인했습니다\\.",
                "A new balance was confirmed after the reset of {0}.");
            // Forecast sentences that differ only in the wording after the name. The anchors mean
            // each wording needs its own exact template; a near variant matches none of them.
            Add(templates,
                "(.+)의 최근 관측량 기준으로 초기화 전에 잔량이 소진될 것으로 예상됩니다\\.",
                "Recent observations suggest {0} will run out before its reset.");
            Add(templates,
                "(.+)의 사용 추세에 따라 초기화 전에 잔량이 부족해질 수 있습니다\\.",
                "Depending on usage, {0} may run low before its reset.");
            Add(templates,
                "(.+) 잔량이 초기화 전에 소진될 것으로 예상됩니다\\.",
                "{0} is estimated to run out before its reset.");
            // The name before " 잔량이" is captured and translated. "5시간 한도 잔량이 하루 안에 소진될 것으로 예상됩니다."
            // misses the template above, which requires the wording about the reset, and yields
            // "5-hour limit is estimated to run out within a day."
            Add(templates,
                "(.+) 잔량이 하루 안에 소진될 것으로 예상됩니다\\.",
                "{0} is estimated to run out within a day.");
            // Alert-title count. The captured digits are translated but come back unchanged, so a
            // count of 3 stays 3 inside the English title. It has to match here: the " · " in the
            // title would otherwise send it to the separator split, where the part holding the
            // count has no entry.
            Add(templates,
                "Evvatra · 잔여량 알림 (\\d+)개",
                "Evvatra · {0} balance alerts");
            // "늦게 확인한 초기화 일정 3개입니다. 실제 잔량은 새로고침으로 확인하세요." becomes "3 reset schedules were checked
            // late. Refresh to check actual remaining usage." The plain title without a count is a
            // separate catalog entry.
            Add(templates,
                "늦게 확인한 초기화 일정 (\\d+)개입니다\\. 실제 잔량은 새로고침으로 확인하세요\\.",
                "{0} reset schedules were checked late. Refresh to check actual remaining usage.");
            // "최근 알림 · 4개" becomes "Recent notices · 4". Without this template the split on " · "
            // would give "Recent notices · 4개", because "4개" has no entry of its own.
            Add(templates,
                "최근 알림 · (\\d+)개",
                "Recent notices · {0}");
            // The captured time is inserted verbatim: "다음 재시도 14:05:09" becomes "Next retry at
            // 14:05:09". Each field must have exactly two digits for the pattern to match.
            Add(templates,
                "다음 재시도 (\\d{2}:\\d{2}:\\d{2})",
                "Next retry at {0}", false);
            // Generates templates from catalog keys instead of repeating their text, so the
            // pattern suffix and the English stay identical to the catalog entries. Without them,
            // these messages would reach the line-break split, and their numbered lines, which
            // have no entries of their own, would stay Korean. Two keys qualify in this catalog,
            // and their order does not matter because their suffixes differ.
            foreach (string reason in EnglishText.Keys)
            {
                // StartsWith is ordinal, so the leading space of the timeout prefix is part of the
                // test. The trimmed copy of that key, added later by the catalog's trim pass,
                // lacks the space and is skipped.
                if (!reason.StartsWith(" 응답 시간이 초과되었습니다.", StringComparison.Ordinal) &&
                    !reason.StartsWith("에 연결할 수 없습니다.", StringComparison.Ordinal)) continue;
                // The key is escaped as a literal, so its line breaks, periods and numbered steps
                // must match exactly. The prefix group excludes \r and \n, so only the text on the
                // first line before the message is captured, and it is inserted verbatim ahead of
                // the English help block.
                Add(templates,
                    "([^\\r\\n]+)" + Regex.Escape(reason),
                    "{0}" + EnglishText[reason], false);
            }
            // Days-and-hours countdown: "초기화까지 3일 4시간" becomes "Resets in 3d 4h". The digits pass
            // through Translate unchanged. The reversed word order further down produces the same
            // English.
            Add(templates,
                "초기화까지 (\\d+)일 (\\d+)시간",
                "Resets in {0}d {1}h");
            // A number, two spaces, then a label: "2  주간 한도" becomes "2  Weekly limit", with the
            // label translated and the double space kept. Text with a single space there does not
            // match this template.
            Add(templates,
                "(\\d+)  (.+)",
                "{0}  {1}");
            // Hours-and-minutes and minutes-only countdowns: "초기화까지 2시간 5분" gives "Resets in 2h
            // 5m", and "초기화까지 45분" gives "Resets in 45m". Because of the anchors, neither can
            // match the other's text.
            Add(templates,
                "초기화까지 (\\d+)시간 (\\d+)분",
                "Resets in {0}h {1}m");
            Add(templates,
                "초기화까지 (\\d+)분",
                "Resets in {0}m");
            // The "… 후 초기화" word order with the same English results: "1일 6시간 후 초기화" gives "Resets
            // in 1d 6h", "2시간 5분 후 초기화" gives "Resets in 2h 5m", and "30분 후 초기화" gives "Resets in
            // 30m".
            Add(templates,
                "(\\d+)일 (\\d+)시간 후 초기화",
                "Resets in {0}d {1}h");
            Add(templates,
                "(\\d+)시간 (\\d+)분 후 초기화",
                "Resets in {0}h {1}m");
            Add(templates,
                "(\\d+)분 후 초기화",
                "Resets in {0}m");
            // "5분마다" becomes "Every 5 min". The bare catalog entry for "분마다" is a separate
            // fragment that matches only when exactly that text is looked up.
            Add(templates,
                "(\\d+)분마다",
                "Every {0} min");
            // Accepts a decimal interval: "자동 조회 2.5분" becomes "Checks every 2.5 min". The generic
            // "(\d+)분" form only takes whole numbers, so the decimal case needs this pattern.
            Add(templates,
                "자동 조회 ([\\d.]+)분",
                "Checks every {0} min");
            // "수동 기록 3개" becomes "3 manual services". The label template for "수동 기록: " cannot take
            // this text, because that label needs the colon.
            Add(templates,
                "수동 기록 (\\d+)개",
                "{0} manual services");
            // "15분 묶음" becomes "15-minute intervals". The fragment "분 묶음" in the catalog gives a
            // different wording, " min intervals", and applies only on an exact lookup.
            Add(templates,
                "(\\d+)분 묶음",
                "{0}-minute intervals");
            // "잔량 20% 이하" becomes "20% remaining or less". Only whole-number percentages match; a
            // value such as 12.5 does not fit \d+.
            Add(templates,
                "잔량 (\\d+)% 이하",
                "{0}% remaining or less");
            // The space before the unit is optional, so "100 크레딧 이하" and "100크레딧 이하" both give
            // "100 credits or less". The number may contain periods and commas, as in "1,250.5".
            Add(templates,
                "([\\d.,]+) ?크레딧 이하",
                "{0} credits or less");
            // "5.00 USD 이하" becomes "USD 5.00 or less", with the currency moved ahead of the
            // number in English.
            Add(templates,
                "([\\d.,]+) ?USD 이하",
                "USD {0} or less");
            // Balance over total: "1,200 / 5,000 크레딧" gives "1,200 / 5,000 credits". The number
            // classes exclude spaces and letters, so this cannot take the "사용 …" form below, which
            // starts with a word.
            Add(templates,
                "([\\d.,]+) / ([\\d.,]+) 크레딧",
                "{0} / {1} credits");
            // "사용 300 / 1,000 크레딧" becomes "Used 300 / 1,000 credits".
            Add(templates,
                "사용 ([\\d.,]+) / ([\\d.,]+) 크레딧",
                "Used {0} / {1} credits");
            // A single amount: "750 크레딧" gives "750 credits". The anchors stop it from swallowing
            // the two-number forms above.
            Add(templates,
                "([\\d.,]+) 크레딧",
                "{0} credits");
            // "포함량 초과 12.5" becomes "Over allowance: 12.5". The fragment entry " · 포함량 초과 " is
            // used only for that exact padded text.
            Add(templates,
                "포함량 초과 ([\\d.,]+)",
                "Over allowance: {0}");
            // For "주간 한도 잔량이 1,200 크레딧입니다." the groups are "주간 한도", "1,200", " 크레딧" and an empty
            // fourth. The unit " 크레딧" hits its space-prefixed catalog entry before trimming,
            // giving " credits", so the result is "Weekly limit remaining: 1,200 credits." When
            // the optional sentence is present, it maps to " Based on manually entered values."
            // after the period.
            Add(templates,
                "(.+) 잔량이 ([\\d.,]+)(%| USD| 크레딧)입니다\\.( 수동 입력값 기준입니다\\.)?",
                "{0} remaining: {1}{2}.{3}");
            // The optional trailing sentence becomes {1}. If it is present, it hits the padded
            // catalog entry " Based on the manually entered schedule."; if absent, {1} is empty
            // and the English ends after "remaining usage.".
            Add(templates,
                "(.+)의 예정된 초기화 시각이 지났습니다\\. 새로고침하여 실제 잔량을 확인하세요\\.( 수동 입력한 일정 기준입니다\\.)?",
                "The scheduled reset time for {0} has passed. Refresh to check actual remaining usage.{1}");
            // "최근 기록 · 1,200개 중 최근 150개 표시" gives "Recent records · 1,200 · Showing the latest
            // 150", with the optional group hitting its padded entry. This template sits ahead of
            // the label template for "최근 ", which would otherwise accept the same text.
            Add(templates,
                "최근 기록 · ([\\d,]+)개( 중 최근 150개 표시)?",
                "Recent records · {0}{1}");
            // "예시 데이터 12개를 CSV로 저장했습니다." gives {0} from the padded entry "예시 데이터 ", so the result
            // is "Example data 12 records saved to CSV.". Without the prefix, {0} is empty and the
            // result is "12 records saved to CSV.".
            Add(templates,
                "(예시 데이터 )?([\\d,]+)개를 CSV로 저장했습니다\\.",
                "{0}{1} records saved to CSV.");
            // Same structure as the balance-alert title above, with the usage-alert wording. The
            // count is kept and the " · " never reaches the separator split.
            Add(templates,
                "Evvatra · 사용량 알림 (\\d+)개",
                "Evvatra · {0} usage alerts");
            // "외 3개 · 클릭하여 이력 확인" becomes "Plus 3 more · Click to view history". Matching the
            // whole line here keeps the count and the suffix together instead of splitting them.
            Add(templates,
                "외 (\\d+)개 · 클릭하여 이력 확인",
                "Plus {0} more · Click to view history");
            // Countdown buttons: "다시 보내기 · 45초" becomes "Resend · 45s", and the verify variant
            // below works the same way.
            Add(templates,
                "다시 보내기 · (\\d+)초",
                "Resend · {0}s");
            Add(templates,
                "다시 인증 · (\\d+)초",
                "Verify again · {0}s");
            // "표시 순서 2 / 5" becomes "Display order 2 / 5", and "서비스 1 / 3" in the next template
            // becomes "Service 1 / 3".
            Add(templates,
                "표시 순서 (\\d+) / (\\d+)",
                "Display order {0} / {1}");
            Add(templates,
                "서비스 (\\d+) / (\\d+)",
                "Service {0} / {1}");
            // "서비스 (3) 연결됨" gives {0} = Translate("서비스") = "Service", so the result is "Service
            // (3) connected". The parentheses are escaped, so they match literally.
            Add(templates,
                "(.+) \\((\\d+)\\) 연결됨",
                "{0} ({1}) connected");
            // "5시간 한도 추이" is not in the catalog, so this template captures "5시간 한도", which the
            // catalog maps to "5-hour limit", giving "5-hour limit trend". A title that is itself
            // a catalog key, such as "잔량 추이", is found exactly before templates run.
            Add(templates,
                "(.+) 추이",
                "{0} trend");
            // Must stay ahead of the two templates below. "(.+) 펼치기" would also accept "주간 한도 접기 /
            // 펼치기", capturing "주간 한도 접기 /". Here the capture is verbatim, giving "Collapse /
            // expand 주간 한도".
            Add(templates,
                "(.+) 접기 / 펼치기",
                "Collapse / expand {0}", false);
            Add(templates,
                "(.+) 접기",
                "Collapse {0}", false);
            Add(templates,
                "(.+) 펼치기",
                "Expand {0}", false);
            // The three templates that pass false keep the captured name as typed: "주간 한도 남은 비율"
            // becomes "주간 한도 remaining percentage", not a translated label.
            Add(templates,
                "(.+) 기록 기준 이름",
                "{0} metric name", false);
            Add(templates,
                "(.+) 남은 비율",
                "{0} remaining percentage", false);
            Add(templates,
                "(.+) 초기화 시각",
                "{0} reset time", false);
            // Unlike the field-label templates just above, this one translates its capture: "주간 한도
            // 알림 기준" becomes "Weekly limit alert threshold".
            Add(templates,
                "(.+) 알림 기준",
                "{0} alert threshold");
            // The name before the validation sentence is translated. The escaped parentheses and
            // periods must appear literally, so the sentence has to match the source wording
            // exactly.
            Add(templates,
                "(.+) 기준은 0부터 1,000,000,000 사이의 숫자로 입력해 주세요\\. 소수점은 마침표\\(\\.\\)를 사용합니다\\.",
                "Enter {0} as a number from 0 to 1,000,000,000. Use a period (.) for decimals.");
            // The capture is inserted verbatim, so the name of the service being switched to
            // appears exactly as the caller wrote it.
            Add(templates,
                "(.+)로 전환하면 현재 서비스의 조회가 중단됩니다\\. 연결 정보는 보관됩니다\\.",
                "Switching to {0} stops checking the current service. Connection details are preserved.", false);
            // The version text is kept verbatim: "새 버전 1.4.0이 있습니다. 다운로드 페이지에서 받아 주세요." gives
            // "Version 1.4.0 is available. Get it from the download page.".
            Add(templates,
                "새 버전 (.+)이 있습니다\\. 다운로드 페이지에서 받아 주세요\\.",
                "Version {0} is available. Get it from the download page.", false);
            // Only a timestamp written as four-digit year, two-digit month and day with dots, then
            // HH:mm, matches. The whole timestamp is one capture and comes back unchanged after
            // "Until".
            Add(templates,
                "(\\d{4}\\.\\d\\d\\.\\d\\d \\d\\d:\\d\\d)까지",
                "Until {0}");
            // "웹 크레딧 잔액" has no exact entry, so "웹 크레딧" is captured and translated to "Website
            // credits", giving "Website credits balance".
            Add(templates,
                "(.+) 잔액",
                "{0} balance");
            // "서비스 연결을 확인해 주세요" gives "Check the Service connection". The padded fragment " 연결을
            // 확인해 주세요" is a separate key that only an exact lookup reaches.
            Add(templates,
                "(.+) 연결을 확인해 주세요",
                "Check the {0} connection");
            // The name before "API 키" is captured and translated, and the rest must match the
            // source sentence word for word, including its escaped periods.
            Add(templates,
                "(.+) API 키 형식이 올바르지 않습니다\\. 키 전체를 다시 복사해 붙여넣고, 줄바꿈이나 불필요한 공백이 없는지 확인해 주세요\\.",
                "The {0} API key format is invalid. Copy and paste the entire key again without line breaks or extra spaces.");
            Add(templates,
                "(.+) 조회가 일시 제한되었습니다\\. 1분 정도 기다린 뒤 다시 시도해 주세요\\. 제한이 계속되면 더 기다려 주세요\\.",
                "{0} requests are temporarily rate limited. Wait about a minute and try again. Wait longer if the limit continues.");
            // Server-error sentence: for a status of 503 the digits are captured, pass through
            // unchanged, and land inside "(HTTP 503)" in the English.
            Add(templates,
                "(.+) 서버에서 오류가 발생했습니다 \\(HTTP (\\d+)\\)\\. 잠시 후 다시 연결을 확인해 주세요\\.",
                "The {0} server returned an error (HTTP {1}). Check the connection again shortly.");
            // Same shape as the server-error template, with a different sentence and English
            // wording. Only digits are accepted inside the HTTP parentheses.
            Add(templates,
                "(.+) 조회에 실패했습니다 \\(HTTP (\\d+)\\)\\. 잠시 후 다시 확인하고, 문제가 계속되면 위젯을 최신 버전으로 업데이트해 주세요\\.",
                "Could not retrieve {0} usage (HTTP {1}). Retry shortly. If the problem continues, update the widget.");
            // Single-line timeout message. The multi-line help form is handled by a generated
            // template instead, because . does not match line breaks.
            Add(templates,
                "(.+) 응답 시간이 초과되었습니다\\.",
                "The {0} request timed out.");
            // Single-line connection failure: the name captured before "에" is translated and
            // placed after "Could not connect to".
            Add(templates,
                "(.+)에 연결할 수 없습니다\\.",
                "Could not connect to {0}.");
            Add(templates,
                "(.+) 사용량 응답을 읽을 수 없습니다\\. 잠시 후 다시 확인하고, 문제가 계속되면 위젯과 연결 도구를 최신 버전으로 업데이트해 주세요\\.",
                "Could not read the {0} usage response. Retry shortly. If the problem continues, update the widget and connection tool.");
            // "현재 한도에서 42.5% 사용" becomes "42.5% of the current limit used". The padded fragment
            // "현재 한도에서 " is an unrelated exact key.
            Add(templates,
                "현재 한도에서 ([\\d.]+)% 사용",
                "{0}% of the current limit used");
            // Bare counts: "3일" gives "3 days", "12시간" gives "12 hours", and "45분" gives "45 min".
            // Values with their own catalog entries, such as "7일" or "24시간", are found in the
            // catalog before templates run.
            Add(templates,
                "(\\d+)일",
                "{0} days");
            Add(templates,
                "(\\d+)시간",
                "{0} hours");
            Add(templates,
                "(\\d+)분",
                "{0} min");
            // The name before "지출 한도 도달" is translated. The text "지출 한도 도달" on its own is a
            // separate catalog entry.
            Add(templates,
                "(.+) 지출 한도 도달",
                "{0} spending limit reached");
            // The dollar sign is part of each capture, so "사용 $12.00 / 예산 $50.00" becomes "Spent
            // $12.00 / Budget $50.00"; a bare number without $ does not match.
            Add(templates,
                "사용 (\\$[\\d.,]+) / 예산 (\\$[\\d.,]+)",
                "Spent {0} / Budget {1}");
            // "예산 초과 $5.25" becomes "Over budget by $5.25".
            Add(templates,
                "예산 초과 (\\$[\\d.,]+)",
                "Over budget by {0}");
            // {1} takes whatever follows the fixed sentence, possibly nothing, and translates it
            // as a separate string, so any appended note gets its own lookup.
            Add(templates,
                "UTC 기준 이번 달 조직 전체 비용: (\\$[\\d.,]+)\\. 구독·선불 크레딧 잔액 조회가 아닙니다\\.(.*)",
                "Organization-wide costs this month (UTC): {0}. This is not a subscription or prepaid credit balance.{1}");
            Add(templates,
                " 직접 설정한 월 예산 (\\$[\\d.,]+)에서 비용을 뺀 참고값이며 API 지출 제한을 변경하지 않습니다\\.(.*)",
                " This reference value subtracts costs from your monthly budget of {0}. It does not change API spending limits.{1}");
            Add(templates,
                "Claude Code 마지막 수신: (.+)",
                "Last Claude Code reading: {0}");
            // The text after the final colon is captured and translated. Because this sentence is
            // longer than its catalog fragment, a full sentence with a value is handled here
            // rather than by the fragment entry.
            Add(templates,
                "Claude Code 마지막 응답에서 받은 구독 한도입니다\\. 다른 기기에서 사용한 내용은 다음 응답 후 반영됩니다\\. 마지막 수신: (.+)",
                "Subscription limits from the last Claude Code response. Usage on other devices appears after the next response. Last received: {0}");
            // Prefix labels that are followed by a value such as a time, version, count or path.
            // Each one becomes a template only if the catalog has an entry for it, and the
            // template reuses that entry's English as its prefix.
            string[] labelledReadings = {
                "마지막 확인: ", "마지막 확인 ", "마지막 수신 ", "마지막 기록 ", "마지막 수동 기록 ",
                "자동 조회 · ", "기록했습니다 · ", "기록 ", "수동 기록: ", "초기화 예정: ", "현재 버전 ", "이력 ", "최근 ",
                "구독 상태:", "이메일 인증 후 이용 권한 확인이 필요합니다. ", "Google 로그인 후 이용 권한 확인이 필요합니다. ",
                "설치를 마치지 못해 이전 파일 백업을 보관했습니다. 위젯을 종료한 뒤 다시 설치하세요. 백업 위치: "
            };
            // All 17 labels currently have catalog entries, so this loop adds 17 templates after
            // the hand-written ones. Hand-written patterns that start with the same words, such as
            // the records-count form, therefore win.
            foreach (string label in labelledReadings)
            {
                string english;
                // A label without a catalog entry is skipped rather than producing a template with
                // no English prefix.
                if (!EnglishText.TryGetValue(label, out english)) continue;
                // "마지막 확인: 12:30" becomes "Last checked: 12:30", and "현재 버전 1.4.0" becomes
                // "Current version 1.4.0". The value is translated one level deeper, which leaves
                // digits unchanged. Each label's English is used as format text, so it must not
                // contain braces.
                Add(templates,
                    Regex.Escape(label) + "(.+)",
                    english + "{0}");
            }
            // Last-resort label-and-number template: "잔량 40%" gives "Remaining 40%", and "이번 달 비용
            // $11.75" gives "This month's spending $11.75". The label part excludes " · ", so
            // compound text falls through to the separator split instead.
            Add(templates,
                "([^·\\r\\n]+) ([\\d.,]+%?|\\$[\\d.,]+)",
                "{0} {1}");

            // Order in the returned list is the match priority that Translate relies on.
            return templates;
        }

        /// <summary>
        /// Static field initialisers run in declaration order, so the catalog is complete before
        /// Templates is built. CreateTemplates reads EnglishText for its generated entries; with
        /// this field declared after Templates, it would still be null at that point and type
        /// initialisation would fail.
        /// </summary>
        internal static readonly Dictionary<string, string> EnglishText = CreateCatalog();

        /// <summary>
        /// Built once during type initialisation and only read by Translate afterwards.
        /// </summary>
        private static readonly List<Template> Templates = CreateTemplates();

        /// <summary>
        /// Builds the exact-match table. Most entries are assigned in one long run, then a trim
        /// pass adds whitespace-free copies of padded keys, then a last group is assigned after
        /// that pass. Each assignment uses the indexer, so a key written twice keeps its later
        /// value instead of throwing.
        /// </summary>
        private static Dictionary<string, string> CreateCatalog()
        {
            // Ordinal comparison: keys must equal the looked-up text code unit for code unit, with
            // no culture or normalisation handling.
            var catalog = new Dictionary<string, string>(StringComparer.Ordinal);
            // Entries with and without outer whitespace coexist; lookups try the padded key first,
            // because Translate checks the catalog before trimming.
            catalog["CODE 조회"] = "CODE query";
            catalog["잔여량 조회"] = "Check remaining usage";
            catalog["잔여량 조회 중…"] = "Checking remaining usage…";
            catalog["질문을 보내지 않고 Claude 구독 한도를 확인합니다."] = "Checking Claude subscription limits without sending a message.";
            catalog["잔여량 조회 완료"] = "Remaining usage updated";
            // A key containing " · " is found whole by the exact lookup before any splitting
            // happens. Text that differs even slightly goes on to templates and then the split.
            catalog["이전 값 · 새로고침 필요"] = "Previous reading · Refresh needed";
            catalog["연결 설정됨 · 조회 대기"] = "Connected · Ready to query";
            catalog["잔여량 조회 후 연결을 저장하세요"] = "Check remaining usage to save this connection";
            catalog["새로고침하여 현재 잔여량을 확인하세요."] = "Refresh to check your current remaining usage.";
            catalog["새로고침으로 대화 없이 잔여량을 갱신합니다."] = "Refresh remaining usage without sending a message.";
            catalog["‘Claude Code 연결’을 눌러 선택한 환경을 연결하세요."] = "Click Connect Claude Code for the selected environment.";
            // Matched literally, including the version number inside it; a source sentence with a
            // different number misses this entry.
            catalog["Claude Code 2.1.304 이상은 대화 없이 ‘잔여량 조회’와 위젯 새로고침으로 확인할 수 있습니다."] = "With Claude Code 2.1.304 or later, check remaining usage or refresh the widget without a conversation.";
            catalog["‘잔여량 조회’로 대화 없이 현재 한도를 확인하세요. Claude Code 2.1.304 이상과 구독 로그인이 필요합니다."] = "Check your current limits without a conversation. Requires Claude Code 2.1.304 or later and a subscription login.";
            catalog["‘잔여량 조회’로 현재 한도를 확인하세요."] = "Check remaining usage for your current limits.";
            catalog["‘잔여량 조회’를 누르면 선택한 환경을 저장합니다."] = "Checking remaining usage saves the selected environment.";
            catalog["기존 응답 수신도 유지하며 새로고침으로 직접 조회할 수 있습니다."] = "Response-based updates remain available, and refresh queries usage directly.";
            catalog["기존 상태 표시줄을 유지하려면 체크한 뒤 ‘잔여량 조회’를 누르세요. 아래 명령으로 같은 JSON 입력을 전달하면 기존 응답 수신도 함께 사용할 수 있습니다."] = "Select this option and check remaining usage to keep your existing status line. Forwarding the same JSON input to the command below also keeps response-based updates available.";
            catalog["기존 스크립트에서 같은 JSON 입력을 이 명령에 전달하면 응답 수신도 함께 사용할 수 있습니다."] = "Forward the same JSON input from your existing script to this command to keep response-based updates available.";
            catalog["Claude 잔여량을 확인해 주세요"] = "Check your Claude remaining usage";
            catalog["Claude 연결 안내"] = "Claude connection guide";
            catalog["공식 Claude Code를 설치한 뒤 다시 조회해 주세요."] = "Install the official Claude Code CLI and try again.";
            catalog["대화 없는 잔여량 조회에는 Claude Code 2.1.304 이상이 필요합니다. CLI를 업데이트한 뒤 다시 조회해 주세요."] = "Checking remaining usage without a conversation requires Claude Code 2.1.304 or later. Update the CLI and try again.";
            catalog["Claude Code에서 구독 계정으로 로그인한 뒤 다시 조회해 주세요."] = "Sign in to Claude Code with your subscription account and try again.";
            catalog["조회 중 Claude 계정이 변경되었습니다. 새로고침하여 현재 계정을 다시 확인해 주세요."] = "The Claude account changed during the query. Refresh to verify the current account.";
            catalog["현재 Claude 계정은 구독 한도를 제공하지 않습니다. Free·API 키 계정은 수동 기록을 이용해 주세요."] = "Subscription limits are unavailable for this Claude account. Use manual records for Free or API-key accounts.";
            catalog["Claude 잔여량 조회 시간이 초과되었습니다. 연결 상태를 확인한 뒤 다시 조회해 주세요."] = "The Claude usage query timed out. Check your connection and try again.";
            catalog["Claude 잔여량 응답을 확인하지 못했습니다. 잠시 후 새로고침해 주세요. 계속되면 Claude Code 업데이트와 로그인을 확인해 주세요."] = "Could not verify the Claude usage response. Refresh shortly. If the problem persists, check your Claude Code version and login.";
            catalog["Claude 사용량 기록이 사용 중입니다. 잠시 후 다시 조회해 주세요."] = "The Claude usage record is busy. Try again shortly.";
            catalog["연결 시작 도우미"] = "Connection guide";
            catalog["주간 요약"] = "Weekly summary";
            catalog["주간 요약 · Pro"] = "Weekly summary · Pro";
            catalog["관측 기록 기준 · 오늘 제외 · 전체 합계 없음"] = "Observed records · Today excluded · No combined total";
            // Multi-line key matched as one block. Because the exact lookup comes first, the whole
            // block is translated at once. Text that differs is split on line breaks instead, and
            // each line is then looked up on its own.
            catalog["지원 서비스 등록 무제한\n잔량·초기화 알림 · 하루 평균 소모량 · 소진 예상\n주간 요약 · 30일 이력 · CSV 내보내기\n다크·라이트 테마"] = "Unlimited supported services\nBalance and reset alerts · Daily average · Depletion estimate\nWeekly summary · 30-day history · CSV export\nDark and light themes";
            catalog["← 주간 요약"] = "← Weekly summary";
            catalog["오늘을 제외한 최근 7일의 관측 기록을 정리합니다."] = "A summary of the last seven completed days, excluding today.";
            catalog["한 주의 변화를 한눈에"] = "Your week at a glance";
            catalog["Pro에서 서비스별 관측 소모량, 이전 7일과의 변화, 잔량이 부족했던 날을 확인하세요."] = "See observed consumption, changes from the preceding seven days, and days with low balance readings in Pro.";
            catalog["이력 기록이 꺼져 있습니다."] = "History recording is off.";
            catalog["이력 기록을 다시 켜면 이후 관측값으로 요약을 만듭니다. 기존 기록은 사용 이력에서 확인할 수 있습니다."] = "Turn history recording back on to summarize new readings. Existing records remain available in History.";
            catalog["관측한 구간의 소모량입니다. 앱을 끈 시간과 누락 구간은 추정하지 않으며 실제 총사용량과 다를 수 있습니다."] = "Consumption covers observed intervals only. Time while the app was closed and recording gaps are not estimated, so this may differ from total usage.";
            catalog["서비스·한도마다 단위가 달라 전체 합계는 표시하지 않습니다."] = "Services and limits use different units, so no combined total is shown.";
            catalog["요약 복사"] = "Copy summary";
            catalog["관측 소모량"] = "Observed consumption";
            catalog["날짜는 이 PC의 현지 시간을 기준으로 합니다. 오늘 진행 중인 사용량은 다음 날 요약에 포함됩니다."] = "Dates use this PC's local time. Today's ongoing usage is included starting tomorrow.";
            catalog["관측일은 기록이 있는 날이며 하루 전체를 관측했다는 뜻은 아닙니다. 저잔량 관측일은 한도 부족을 확인한 날의 수이며 소진 횟수가 아닙니다."] = "Observed days contain readings, not necessarily full-day coverage. Low-balance days count dates with low readings, not the number of times a limit ran out.";
            catalog["아직 요약할 기록이 없습니다."] = "No records to summarize yet.";
            catalog["서비스를 연결하고 위젯을 실행해 두세요. 기록이 쌓이면 완료된 날짜부터 요약합니다."] = "Connect a service and keep the widget running. Completed days appear as readings accumulate.";
            catalog["해당 이력 보기"] = "View this history";
            // Keys holding composite-format placeholders match only text that still contains the
            // literal "{0}" and "{1}". The English value keeps the same indices, so the same
            // arguments can be substituted after translation.
            catalog["관측 {0}/7일 · 확정 구간 {1}시간"] = "Observed on {0}/7 days · {1} covered hours";
            catalog["이전 7일 · 관측 {0}/7일 · 확정 구간 {1}시간"] = "Previous seven days · Observed on {0}/7 days · {1} covered hours";
            catalog["날짜 경계를 넘은 구간은 주간 합계에만 포함하며 일별 최다 계산에서는 제외합니다."] = "Intervals spanning midnight are included only in weekly totals, not in the peak-day calculation.";
            catalog["현지 시간 · 오늘 제외"] = "Local time · Excludes today";
            catalog["비교 기간 · {0} – {1}"] = "Comparison period · {0} – {1}";
            // The arrow and placeholders are part of the literal key; the value keeps all three
            // placeholders in the same order.
            catalog["이전 7일 · {0} → {1} · 이전 소모량이 0이라 증감률은 표시하지 않습니다."] = "Previous seven days · {0} → {1} · No percentage change because previous consumption was zero.";
            catalog["이전 7일과 비교할 기록이 부족합니다."] = "Not enough records to compare with the preceding seven days.";
            catalog["이전 7일 대비 {0}% · {1} → {2}"] = "{0}% versus the preceding seven days · {1} → {2}";
            catalog["이전 7일 대비 {0}%"] = "{0}% versus the preceding seven days";
            // Three placeholders, {0} to {2}, appear in both the key and the English value, in the
            // same order.
            catalog["저잔량 관측 {0}일 · {1}% 이하 · 비율 확인 {2}일"] = "Low balance on {0} days · At or below {1}% · Percentage readings on {2} days";
            catalog["저잔량 관측일 · 비율 정보 없음"] = "Low-balance days · No percentage readings";
            catalog["일별 관측 소모 최다 · {0} · {1} {2}"] = "Highest observed daily consumption · {0} · {1} {2}";
            catalog["일별 관측 소모 최다 · 기록 부족"] = "Highest observed daily consumption · Not enough records";
            catalog["일별 관측 소모 최다 · 관측된 소모 없음"] = "Highest observed daily consumption · No observed consumption";
            catalog["{0}개 항목의 관측 소모량을 정리했습니다."] = "Summarized observed consumption for {0} metrics.";
            catalog["기록을 모으고 있습니다. 관측하지 못한 사용량을 0으로 표시하지 않습니다."] = "Collecting readings. Unobserved usage is not shown as zero.";
            catalog["주간 요약을 복사했습니다."] = "Weekly summary copied.";
            catalog["복사하지 못했습니다. 잠시 뒤 다시 시도해 주세요."] = "Could not copy. Try again shortly.";
            catalog["수동 기록은 주간 관측 소모량을 계산하지 않습니다."] = "Manual records are not used to calculate weekly observed consumption.";
            catalog["자료 부족 · 자동 조회 출처를 확인할 수 없습니다."] = "Not enough data · The automatic source could not be verified.";
            catalog["자료 부족 · 현재 연결 기준의 기록이 쌓이면 요약합니다."] = "Not enough data · A summary will appear as readings accumulate for the current connection.";
            catalog["자료 부족 · 비교할 수치 기록이 아직 없습니다."] = "Not enough data · No numeric readings to compare yet.";
            catalog["자료 부족 · 단위가 바뀐 기록은 합산하지 않습니다."] = "Not enough data · Readings with different units are not combined.";
            catalog["자료 부족 · 수치 범위를 확인할 수 없습니다."] = "Not enough data · The numeric range could not be verified.";
            catalog["자료 부족 · 완료된 최근 7일의 관측 기록이 없습니다."] = "Not enough data · No readings in the last seven completed days.";
            catalog["자료 부족 · 잔량 기록은 있지만 계산 가능한 관측 구간이 없습니다."] = "Not enough data · Balance readings exist, but no usable consumption intervals were recorded.";
            catalog["비교 자료 부족 · 두 주 모두 25% 이상 관측하고 유효 구간이 3개 이상이면 비교합니다."] = "Not enough comparison data · Both weeks need at least 25% coverage and three valid intervals.";
            catalog["관측 시간의 차이가 커서 주간 증감률을 비교하지 않습니다."] = "Observed durations differ too much to compare weekly percentage changes.";
            catalog["로그인 만료 · 다시 로그인"] = "Sign-in expired · sign in again";
            catalog["로그인이 만료되었거나 서버에서 종료되었습니다. 연결 설정과 이력은 유지됩니다. 계정에서 다시 로그인해 주세요."] = "Your sign-in has expired or was ended by the server. Your connections and history are preserved. Sign in again from Account.";
            catalog["일부 기록 복구 안내"] = "Some records need recovery";
            catalog["복구 안내를 닫지 못했습니다. 설정 폴더의 파일 권한을 확인한 뒤 다시 시도해 주세요."] = "Could not dismiss the recovery notice. Check permissions for the settings folder and try again.";
            catalog["업데이트 설치를 마쳤습니다. 새 버전의 시작 상태를 확인하고 있습니다."] = "The update is installed. Checking that the new version starts successfully.";
            catalog["업데이트를 완료했습니다."] = "Update completed.";
            catalog["저장된 로그인 정보를 불러오지 못했습니다. 연결 설정은 유지됩니다. 계정에서 다시 로그인하면 이용 권한을 확인합니다."] = "Could not load your saved sign-in. Your service settings are preserved. Sign in again from Account to verify your access.";
            catalog["저장된 로그인 확인 필요"] = "Saved sign-in needs attention";
            catalog["계정에서 다시 로그인"] = "Sign in again from Account";
            catalog["대시보드"] = "Dashboard";
            catalog["기록·비교 기준"] = "Record and comparison details";
            catalog["관측 시간 차이가 20% 이내일 때만 증감률을 표시하며, 기록되지 않은 시간은 추정하지 않습니다."] = "Changes are shown only when observed durations differ by no more than 20%; unrecorded time is not estimated.";
            catalog["기록 공백과 초기화·충전 구간은 소모량 계산에서 제외합니다."] = "Recording gaps, resets and top-ups are excluded from consumption calculations.";
            catalog["이전 30일 기록이 부족하여 비교를 표시하지 않습니다."] = "The preceding 30 days do not have enough records for comparison.";
            catalog["선택 기간의 기록이 없습니다. 새 잔량을 확인하면 기록이 쌓입니다."] = "No records in the selected period. New balance readings will build the history.";
            catalog["이전 기간의 비교 기록이 부족합니다. 현재 관측 소모량만 표시합니다."] = "The preceding period has insufficient records. Only the current observed consumption is shown.";
            catalog["비교 자료 수집 중 · 기록이 충분해지면 증감률을 표시합니다."] = "Collecting comparison data · Changes will appear when there are enough records.";
            catalog["이 기간의 기록 없음"] = "No records in this period";
            catalog["기록 {0}개 · 소모량 계산 대기"] = "{0} records · Waiting to calculate consumption";
            catalog["계산 가능한 기록 없음"] = "No usable calculation records";
            catalog["계산 대기"] = "Calculation pending";
            catalog["← 개요"] = "← Overview";
            catalog["← 초기화 일정"] = "← Reset schedule";
            catalog["← 사용 이력"] = "← History";
            catalog["← 잔량 분석"] = "← Analysis";
            catalog["← 설정 · 계정"] = "← Settings";
            catalog["{0}/{1}개 서비스 표시"] = "Showing {0} of {1} services";
            catalog["필터 해제"] = "Clear filters";
            // Reassigned later in this method to "Limit", so the last assignment is what lookups
            // of "한도" return.
            catalog["한도"] = "limits";
            catalog["외 {0}개 한도"] = "+ {0} other limits";
            // Only this exact formatted form has an entry. The "{0}" form above matches only the
            // unformatted template text, not "외 1개 한도" after substitution.
            catalog["외 1개 한도"] = "+ 1 other limit";
            catalog["일정 확인 필요"] = "Check reset time";
            catalog["서비스에서 잔량을 확인하고 수동 기록을 갱신하세요."] = "Check your balance with the service and update the manual record.";
            catalog["새로고침으로 최신 잔량을 확인하세요. 문제가 계속되면 연결 · 설정을 확인하세요."] = "Refresh to check the latest balance. If the issue persists, review Connect · Settings.";
            catalog["서비스별 다음 초기화를 날짜순으로 확인하세요."] = "Review upcoming service resets in date order.";
            catalog["실제 초기화는 새 사용량을 확인한 뒤 반영됩니다."] = "Actual resets are confirmed with fresh readings.";
            catalog["초기화 시각이 없는 항목은 제외됩니다."] = "Metrics without a reset time are excluded.";
            catalog["일부 일정은 새 사용량 확인이 필요합니다."] = "Some schedules need fresh readings.";
            catalog["서비스 관리"] = "Manage services";
            catalog["미리보기에 적용됨"] = "Applied to preview";
            catalog["저장됨"] = "Saved";
            catalog["저장하지 못했습니다. 폴더 쓰기 권한을 확인한 뒤 다시 선택해 주세요."] = "Could not save. Check folder write permissions, then select again.";
            catalog["개요와 사이드바에서 먼저 표시합니다. 클릭하면 해제합니다."] = "Shown first in Overview and the sidebar. Click to unpin.";
            catalog["개요와 사이드바에서 먼저 표시하도록 고정합니다."] = "Pin this service first in Overview and the sidebar.";
            catalog["개요에 표시할 잔량이 없습니다."] = "No balance available for Overview.";
            catalog["개요 표시 · {0} · {1}"] = "Overview · {0} · {1}";
            catalog["개요의 이전 값 · {0} · {1}"] = "Overview previous reading · {0} · {1}";
            catalog["Alt+아래쪽 방향키로 목록을 열고 방향키로 선택하세요. 선택한 한도를 확인할 수 없으면 다른 잔량을 표시합니다."] = "Open with Alt+Down and choose with the arrow keys. If your selected metric is unavailable, another balance is shown.";
            catalog["자동 · 낮은 잔량 우선"] = "Auto · Lowest balance";
            catalog["자동 선택으로 변경"] = "Use automatic";
            catalog["선택한 한도 확인 대기 · 선택은 유지됩니다."] = "Selected metric unavailable · Preference kept";
            catalog["초기화 일정 · Pro"] = "Reset schedule · Pro";
            catalog["초기화 일정"] = "Reset schedule";
            // Two different Korean keys may share one English value; this one and "초기화 일정" both
            // give "Reset schedule".
            catalog["초기화 타임라인"] = "Reset schedule";
            catalog["오늘부터 7일간의 초기화 예정입니다. 실제 반영은 새 사용량을 확인한 뒤 갱신됩니다."] = "Scheduled resets for the next 7 calendar days. Actual resets are confirmed with fresh readings.";
            // Used as a worked case in the split path: "오늘 · 내일" has no entry as a whole, and
            // splits into "Today · Tomorrow".
            catalog["오늘"] = "Today";
            catalog["내일"] = "Tomorrow";
            catalog["예정 시각은 서비스에서 확인한 일정 또는 수동 입력값입니다. 초기화 완료를 보장하지 않습니다."] = "Times come from your services or manual entries. A scheduled time does not confirm a completed reset.";
            catalog["오래된 값·연결 오류·수신 대기 항목은 제외했습니다. 서비스를 새로 확인해 주세요."] = "Older readings, connection errors and pending receipts are excluded. Refresh your services to check them.";
            catalog["초기화 시각이 없는 잔액은 일정에 표시하지 않습니다."] = "Balances without a reset time are not shown in the schedule.";
            catalog["전체 보기"] = "View all";
            catalog["다가오는 초기화"] = "Upcoming resets";
            catalog["연결된 서비스가 없습니다."] = "No connected services.";
            catalog["7일 안에 확인된 초기화 일정이 없습니다."] = "No known resets within 7 days.";
            catalog["현재부터 7일 · 현지 시간"] = "Next 7 days · Local time";
            catalog["서비스를 연결하면 확인된 초기화 일정이 여기에 표시됩니다."] = "Connect a service to see its known reset schedule here.";
            catalog["새 사용량을 확인하면 초기화 일정을 다시 표시합니다."] = "Reset schedules will appear after fresh readings are confirmed.";
            catalog["다음 초기화는 표시 기간 이후에 예정되어 있습니다."] = "The next reset is scheduled beyond this period.";
            catalog["서비스가 초기화 시각을 제공하지 않거나 직접 입력한 일정이 없습니다."] = "No reset time is provided by the service or entered manually.";
            catalog["수동 입력 일정"] = "Manual schedule";
            catalog["Pro에서 서비스별 초기화 일정을 모아 보세요."] = "View your services' reset schedules together with Pro.";
            catalog["다음 초기화를 한곳에서"] = "All your upcoming resets";
            catalog["Pro에서는 앞으로 7일의 초기화 일정과 서비스별 잔량을 함께 확인할 수 있습니다."] = "Pro shows the next 7 calendar days of reset schedules alongside each service's balance.";
            catalog["즐겨찾기만"] = "Favorites only";
            catalog["서비스 상세에서 즐겨찾기를 설정할 수 있습니다."] = "Manage favorites in service details.";
            catalog["즐겨찾기만 보기를 해제하거나 서비스 상세에서 즐겨찾기를 추가하세요."] = "Turn off Favorites only, or add favorites in service details.";
            catalog["★ 즐겨찾기"] = "★ Favorite";
            catalog["☆ 즐겨찾기"] = "☆ Favorite";
            catalog["즐겨찾기 해제"] = "Remove favorite";
            catalog["즐겨찾기 추가"] = "Add favorite";
            catalog["즐겨찾기에 추가됨"] = "Added to favorites";
            catalog["즐겨찾기에 없음"] = "Not a favorite";
            catalog["개요에 표시할 한도"] = "Overview metric";
            catalog["선택한 한도를 확인할 수 없으면 다른 잔량을 자동 표시합니다."] = "If the selected metric is unavailable, another balance is shown automatically.";
            catalog["자동 선택은 확인 가능한 한도 중 잔여 비율이 가장 낮은 항목을 표시합니다."] = "Automatic selection shows the available metric with the lowest remaining percentage.";
            catalog["자동 선택"] = "Automatic";
            catalog["현재 확인 불가"] = "Currently unavailable";
            catalog["선택한 한도를 확인할 수 없어 다른 잔량을 표시합니다. 선택은 유지됩니다."] = "Your selected metric is unavailable, so another balance is shown. Your preference is kept.";
            catalog["표시 설정을 저장하지 못했습니다. 폴더 쓰기 권한을 확인해 주세요."] = "Could not save display preferences. Check the folder's write permissions.";
            catalog["서비스와 항목을 하나 선택하면 기간별 관측 소모량을 비교합니다."] = "Select one service and metric to compare observed consumption across periods.";
            catalog["비교할 관측 기록이 아직 없습니다."] = "No observations to compare yet.";
            catalog["수동 기록은 관측 소모량을 계산하지 않습니다."] = "Observed consumption is not calculated from manual records.";
            catalog["기록의 출처를 확인할 수 없어 비교하지 않습니다."] = "Comparison is unavailable because the record source is unknown.";
            catalog["단위가 바뀐 기록은 합산하거나 비교하지 않습니다."] = "Records with different units are not combined or compared.";
            catalog["비교할 수치 기록이 아직 없습니다."] = "No numeric observations to compare yet.";
            catalog["30일 비교에는 이전 30일 기록도 필요합니다. 현재 보관 범위에서는 비교 자료가 부족합니다."] = "A 30-day comparison also needs the preceding 30 days. The retained history does not cover enough of that period.";
            catalog["출처 또는 한도가 바뀐 이후의 기록만 사용합니다. 이전 기간 비교 자료가 부족합니다."] = "Only records since the source or limit changed are used. There is not enough data for the preceding period.";
            catalog["두 기간 모두 25% 이상 관측하고 유효 구간이 3개 이상 쌓이면 비교합니다."] = "Comparison needs at least 25% coverage and 3 valid intervals in each period.";
            catalog["관측 시간의 차이가 커서 증감률을 비교하지 않습니다."] = "Observation coverage differs too much to compare percentage changes.";
            catalog["출처 또는 한도가 바뀐 이후의 기록만 비교합니다."] = "Only records since the source or limit changed are compared.";
            catalog["전체 사용량이 아닌 기록된 구간 기준입니다."] = "Based on observed intervals, not total usage.";
            catalog["관측 소모량 비교"] = "Observed consumption";
            catalog["현재 연결 기준의 기록이 쌓이면 비교합니다. 이전 연결 기록은 합산하지 않습니다."] = "Comparison starts after observations are collected for this connection. Records from earlier connections are excluded.";
            catalog["현재 연결 기준 이후의 기록만 사용합니다. 이전 기간 비교 자료가 부족합니다."] = "Only records for the current connection are used. There is not enough data for the preceding period.";
            catalog["수치 범위를 확인할 수 없어 비교하지 않습니다."] = "Comparison is unavailable because the numeric range could not be verified.";
            catalog["선택 기간"] = "Selected period";
            catalog["직전 같은 기간"] = "Preceding equal period";
            catalog["관측 소모량 변화 없음"] = "No change in observed consumption";
            catalog["직전 기간보다 {0}% 증가"] = "{0}% more than the preceding period";
            catalog["직전 기간보다 {0}% 감소"] = "{0}% less than the preceding period";
            catalog["직전 기간은 관측 소모량 0 · 이번 기간 소모 확인"] = "No consumption observed in the preceding period; consumption observed in this period";
            catalog["두 기간 모두 관측 소모량 0"] = "No consumption observed in either period";
            catalog["선택 기간 {0}개 기록 · 마지막 확인 {1}"] = "{0} records in the selected period · Last checked {1}";
            catalog["관측 {0}시간 · 기간의 {1}%"] = "Observed for {0}h · {1}% of the period";
            catalog["등록 서비스"] = "Services";
            catalog["현재 요금제에서 표시하는 서비스"] = "Services visible on your plan";
            catalog["항목별 잔량 알림 기준 · 클릭하여 필터"] = "Per-metric balance thresholds · Click to filter";
            catalog["연결 오류 · 이전 값 · 수신 대기"] = "Connection errors, previous values and pending receipts";
            catalog["확인 가능한 초기화 일정 · 클릭하여 필터"] = "Known reset schedules · Click to filter";
            catalog["확인 불가"] = "Unavailable";
            catalog["선택됨"] = "Selected";
            catalog["해당하는 항목이 없습니다."] = "No matching items.";
            catalog["현재 잔량을 판단할 수 없습니다. 확인 필요 항목을 살펴보세요."] = "Current balances are unavailable. Review the items that need attention.";
            catalog["다른 요약을 선택하면 해당 서비스가 표시됩니다."] = "Select another summary to view its services.";
            catalog["최근 확인값 기준 · 카드를 선택하면 모든 한도와 연결 상태를 확인합니다."] = "Based on latest readings · Select a card for all limits and connection details.";
            catalog["현재 잔량 확인 불가"] = "Current balance unavailable";
            catalog["초기화 일정 없음"] = "No reset schedule";
            catalog["일부 항목 확인 필요"] = "Some limits need attention";
            catalog["최근 확인"] = "Last checked";
            catalog["서비스별 연결 상태와 모든 한도를 관리하세요."] = "Manage connections and all limits for each service.";
            catalog["이전 값 또는 확인 불가 · 현재 잔량으로 판단하지 마세요."] = "Previous or unavailable reading · Not a confirmed current balance.";
            catalog["← 서비스 목록"] = "← Services";
            catalog["하루 평균 소모량"] = "Average per day";
            catalog["하루 권장 소모량"] = "Suggested per day";
            catalog["현지 시간"] = "Local time";
            catalog["24시간 환산"] = "24-hour equivalent";
            catalog["마지막 확인 · {0}"] = "Last checked · {0}";
            catalog["최근 잔량 확인 필요"] = "A fresh balance is needed";
            catalog["마지막 확인 기록으로 평균만 표시합니다. 새 잔량을 확인하면 예측을 다시 표시합니다."] = "Only the historical average is shown. Estimates resume after a fresh balance is confirmed.";
            catalog["잔량 추이 그래프"] = "Balance history chart";
            catalog["방향키로 실제 관측값을 확인합니다."] = "Use the arrow keys to inspect actual observations.";
            catalog["소비 변화 없음"] = "No consumption change";
            catalog["초기화 시각 없음"] = "No reset time";
            catalog["지원하지 않는 항목"] = "Unsupported metric";
            catalog["기록 부족"] = "More observations needed";
            catalog["짧은 한도"] = "Short quota window";
            catalog["오래된 기록"] = "Older observations";
            catalog["업데이트가 준비되었습니다. 설정 · 계정의 버전 · 설치 · 업데이트에서 설치할 수 있습니다."] = "An update is ready. Open Version, installation and updates from Settings and account to install it.";
            catalog["대시보드 열기"] = "Open dashboard";
            catalog["후원하기 ↗"] = "Sponsor ↗";
            catalog["후원은 선택입니다. 후원 여부와 관계없이 모든 위젯 기능을 무료로 사용할 수 있습니다."] = "Sponsorship is optional. All widget features are free, whether or not you sponsor.";
            catalog["개요"] = "Overview";
            catalog["이 PC의 사용량"] = "Usage on this PC";
            catalog["사이드바 접기 · 펼치기"] = "Toggle sidebar";
            catalog["페이지 선택"] = "Select page";
            catalog["서비스 추가"] = "Add service";
            catalog["설정 · 계정"] = "Settings and account";
            catalog["잔량 분석"] = "Balance analysis";
            catalog["연결된 서비스"] = "Connected services";
            catalog["현재 이용 가능한 서비스"] = "Available on your plan";
            catalog["잔량 확인 필요"] = "Low balances";
            catalog["24시간 내 초기화"] = "Resets within 24h";
            catalog["예정된 초기화 항목"] = "Scheduled quota resets";
            catalog["서비스별 잔량"] = "Balances by service";
            catalog["자세히 보기"] = "View details";
            catalog["Claude Code 수신"] = "Claude Code receipt";
            catalog["자동 조회"] = "Auto refresh";
            // Assigned again later with the same value, so the repeat changes nothing.
            catalog["초기화 예정"] = "Next reset";
            // Reassigned later to "Needs attention", which is the value lookups return.
            catalog["확인 필요"] = "Check required";
            catalog["서비스별 잔량과 다음 초기화를 한눈에 확인하세요."] = "Review each service's balance and next reset at a glance.";
            catalog["위젯과 같은 데이터를 사용합니다. 잔량은 서비스마다 단위와 기준이 다릅니다."] = "Shared with your widget. Balance units and limits differ by service.";
            catalog["연결한 서비스의 모든 잔량을 확인하고 관리하세요."] = "View and manage the balances of your connected services.";
            catalog["Free에서는 선택한 서비스 1개를 이용할 수 있습니다."] = "Free includes one selected service.";
            catalog["첫 서비스를 연결해 보세요"] = "Connect your first service";
            catalog["연결된 서비스가 여기에 표시됩니다. 로그인이나 API 키가 없는 서비스는 숨겨집니다."] = "Your connected services appear here. Services without a connection stay hidden.";
            catalog["잔량 · 초기화 · 연결 상태"] = "Balance, resets and connection status";
            catalog["Pro에서 잔량의 흐름을 확인하세요."] = "Understand your balance over time with Pro.";
            catalog["기록이 쌓이면 더 정확하게"] = "More observations, better insights";
            catalog["Pro에서는 30일 사용 이력, CSV 내보내기, 하루 평균과 소진 예측을 이용할 수 있습니다."] = "Pro includes 30-day history, CSV export, daily averages and depletion estimates.";
            catalog["연결과 표시 방법, 내 이용 권한을 관리하세요."] = "Manage connections, appearance and account access.";
            // Reassigned later to "Account · Sign in", which replaces this value.
            catalog["계정 · 로그인"] = "Account and sign-in";
            catalog["Free · 서비스 1개"] = "Free · One service";
            catalog["언어 · 표시 · 시작 프로그램"] = "Language, appearance and startup";
            catalog["잔량 부족 · 초기화 · 사용 이력"] = "Low balances, resets and history";
            catalog["Pro 전용"] = "Pro feature";
            catalog["열기"] = "Open";
            catalog["업데이트와 설치 상태를 확인하세요."] = "Check your installation and updates.";
            catalog["사용량 기록과 서비스 연결 정보는 이 PC에서 관리합니다."] = "Usage history and service connections are managed on this PC.";
            catalog["업데이트가 준비되었습니다. 적용하려면 대시보드와 다른 관리 화면을 닫아 주세요."] = "An update is ready. Close the dashboard and other management windows to apply it.";
            catalog["최근 7일의 관측 기록으로 하루 평균과 소진 가능성을 확인합니다."] = "Review daily averages and possible depletion using observations from the last 7 days.";
            catalog["최근 100개 표시"] = "Showing the latest 100";
            catalog["이력을 불러오지 못했습니다. 잠시 뒤 다시 확인해 주세요."] = "Could not load history. Please try again shortly.";
            catalog["오늘을 제외한 최근 7일 중 기록이 충분한 날의 평균입니다. 실제 하루 전체 사용량과 다를 수 있습니다."] = "Average of sufficiently observed days in the last 7 days, excluding today. It may differ from total daily usage.";
            catalog["최근 7일 분석"] = "Last 7 days";
            catalog["추세상 24시간 내 소진 예상"] = "At this pace, may run out within 24h";
            catalog["추세상 초기화 전 소진 예상"] = "At this pace, expected to run out before reset";
            catalog["추세상 초기화 전 소진 가능"] = "At this pace, may run out before reset";
            catalog["현 추세라면 초기화까지 여유"] = "At this pace, balance should last until reset";
            catalog["잔량 분석 자세히 보기"] = "View balance analysis";
            catalog["관측한 사용 추세에 따른 참고값입니다. 사용 패턴에 따라 달라질 수 있습니다."] = "An estimate based on observed usage. It may change with your usage patterns.";
            catalog["분석 항목"] = "Analysis metric";
            catalog["관측·계산 안내"] = "Observation and calculation details";
            catalog["소진 참고 범위 · {0} 이후 (상한 미정)"] = "Depletion reference range · {0} or later (no upper bound)";
            catalog["소진 참고 범위 · {0} 무렵"] = "Depletion reference range · around {0}";
            catalog["소진 참고 범위 · {0} ~ {1}"] = "Depletion reference range · {0}–{1}";
            catalog["관측 범위에서는 24시간 안에 소진이 예상됩니다."] = "The observed range suggests depletion within 24 hours.";
            catalog["관측 범위 전체에서 초기화 전 소진이 예상됩니다."] = "The full observed range suggests depletion before reset.";
            catalog["관측 범위 일부에서 초기화 전 소진 가능성이 있습니다."] = "Part of the observed range suggests possible depletion before reset.";
            catalog["하루 권장 소모량 · {0} {1} 이하"] = "Suggested daily consumption · up to {0} {1}";
            catalog["하루 권장 소모량 · {0} {1} 이하 (24시간 환산)"] = "Suggested daily consumption · up to {0} {1} (24-hour equivalent)";
            catalog["초기화 전에는 현재 잔량까지만 사용할 수 있습니다."] = "Until the reset, only the current remaining balance is available.";
            catalog["현재 소모 추세가 권장 소모량을 넘고 있습니다."] = "The current consumption trend exceeds the suggested amount.";
            catalog["현재 소모 추세 · {0} {1}/일"] = "Current consumption trend · {0} {1}/day";
            catalog["현재 소모 추세는 권장 소모량 이내입니다."] = "The current consumption trend is within the suggested amount.";
            catalog["최근 평균이 권장 소모량을 넘고 있습니다."] = "Recent average consumption exceeds the suggested amount.";
            catalog["최근 평균은 권장 소모량 이내입니다."] = "Recent average consumption is within the suggested amount.";
            catalog["오늘 관측된 소모 증가를 참고 범위에 반영했습니다."] = "The reference range includes today's observed increase in consumption.";
            catalog["평균 기록 {0}일 · 유효 관측 {1}시간 (오늘 포함)"] = "{0} days in the average · {1} observed hours (including today)";
            catalog["관측 충분도 · 기록 조건 충족"] = "Observation coverage · data requirements met";
            catalog["관측 충분도 · 관측 범위 제한적"] = "Observation coverage · limited observations";
            catalog["예측용 기록 {0}/{1}일 · 관측 {2}/{3}시간"] = "Forecast data: {0}/{1} days · {2}/{3} observed hours";
            catalog["수집 경과 {0}시간 · 최소 {1}시간 필요"] = "{0} hours since collection began · at least {1} required";
            catalog["하루 {0}시간 이상 관측한 완료일을 예측에 사용합니다."] = "Forecasts use completed days with at least {0} observed hours.";
            catalog["관측 충분도는 기록 조건의 충족 여부이며, 통계적 신뢰도나 예측 정확도가 아닙니다."] = "Observation coverage describes data requirements, not statistical confidence or prediction accuracy.";
            catalog["하루 평균은 오늘을 제외한 최근 7일 중 1시간 이상 관측한 날의 실제 소모량 평균입니다. 하루 전체로 환산하지 않습니다."] = "The average uses actual consumption on days with at least one observed hour in the last 7 days, excluding today. It is not extrapolated to a full day.";
            catalog["권장량은 현재 잔량을 초기화까지 남은 기간에 고르게 나눈 참고값입니다."] = "The suggested amount spreads the current balance evenly over the time until reset.";
            catalog["초기화까지 하루 미만 남아 권장량을 하루 기준으로 환산했습니다."] = "Less than a day remains until reset, so the suggested amount is expressed per day.";
            catalog["소진 참고 범위는 관측일별 변동을 반영하며, 통계적 신뢰구간이 아닙니다. 사용 패턴에 따라 달라질 수 있습니다."] = "The reference range reflects variation between observed days. It is not a statistical confidence interval and may change with usage patterns.";
            catalog["서비스와 항목을 하나 선택하면 분석을 표시합니다."] = "Select one service and metric to see its analysis.";
            catalog["분석을 불러오지 못했습니다. 잠시 뒤 다시 확인해 주세요."] = "Analysis could not be loaded. Please try again shortly.";
            catalog["퍼센트포인트"] = "percentage points";
            catalog["일평균 사용량 · {0} {1}"] = "Daily average usage · {0} {1}";
            catalog["하루 평균 소모량 · {0} {1}"] = "Average daily consumption · {0} {1}";
            catalog["기록 {0}일 · 관측 {1}시간"] = "{0} recorded days · {1} observed hours";
            catalog["예상 소진"] = "Estimated depletion";
            catalog["초기화 예정"] = "Next reset";
            catalog["초기화 전에 소진될 수 있습니다."] = "The remaining balance may run out before the reset.";
            catalog["현재 추세에서는 소진 예상보다 초기화가 먼저입니다."] = "At the current pace, the reset comes before estimated depletion.";
            catalog["현재 추세에서는 초기화가 먼저입니다."] = "At the current pace, the reset comes first.";
            catalog["이 PC에서 관측한 구간의 추정치입니다. 사용 패턴과 초기화에 따라 달라질 수 있습니다."] = "Estimated from observations on this PC. Usage patterns and resets can change this estimate.";
            catalog["이력 기록을 켜면 새 기록을 바탕으로 분석합니다."] = "Enable history to start collecting data for analysis.";
            catalog["분석에 필요한 기록을 모으고 있습니다. 관측 시간이 충분해지면 표시합니다."] = "Collecting observations. Analysis appears when enough data is available.";
            catalog["수동 기록의 변화만 요약합니다. 소진 시점은 예측하지 않습니다."] = "Manual records are shown as entered. Depletion is not predicted.";
            catalog["짧게 초기화되는 한도는 소진 시점을 예측하지 않습니다. 주간 한도를 확인하세요."] = "Depletion is not predicted for short reset windows. Check the weekly limit instead.";
            catalog["최근 확인값이 오래되어 예측을 표시하지 않습니다. 새로고침하거나 새 사용량을 수신하세요."] = "The latest reading is too old for a forecast. Refresh or receive a new usage reading.";
            catalog["이 항목은 잔량 분석을 지원하지 않습니다."] = "Remaining-balance analysis is not available for this metric.";
            catalog["초기화 일정이 없어 소진 시점을 예측하지 않습니다."] = "Depletion is not predicted without a reset schedule.";
            catalog["관측한 구간에 소비 변화가 없어 소진 시점을 계산하지 않습니다."] = "No consumption was observed, so a depletion time cannot be estimated.";
            catalog["긴급 기준은 0 이상이며 잔량 부족 기준보다 작아야 합니다."] = "The critical threshold must be zero or greater and lower than the low-balance threshold.";
            catalog["긴급 잔량 알림 기준"] = "Critical balance threshold";
            catalog["긴급 단계 끄기"] = "Critical tier off";
            catalog["긴급 기준"] = "Critical threshold";
            catalog["부족 알림 이후 더 낮아지면 한 번 더 알립니다. 0% 소진 알림은 별도입니다."] = "Notify once more if the balance falls further. A separate alert is sent at zero.";
            catalog["소진 예상 알림"] = "Depletion forecast alerts";
            catalog["위험이 커지거나 회복 후 다시 부족해질 때만 재알림합니다. 소진 예상 알림 사이에는 최소 6시간 간격을 둡니다."] = "Notify again only when risk increases or returns after recovery. Depletion forecast alerts are at least 6 hours apart.";
            catalog["최근 7일의 관측 추세에서 초기화 전에 소진될 것으로 예상하면 알립니다. 이력 기록이 필요합니다."] = "Notify when observations from the last 7 days indicate depletion before the reset. History is required.";
            catalog["초기화 예정 시각이 지났습니다. 새 잔량을 확인한 뒤 예측을 다시 표시합니다."] = "The scheduled reset time has passed. A new balance reading is required before forecasting resumes.";
            catalog["분석 상태를 저장하지 못했습니다. 저장 공간과 폴더 쓰기 권한을 확인해 주세요."] = "Analysis state could not be saved. Check free disk space and folder permissions.";
            catalog["잔량 매우 부족"] = "Very low balance";
            catalog["잔량 소진"] = "Balance exhausted";
            catalog["초기화 전 소진 예상"] = "Depletion expected before reset";
            catalog["초기화 확인"] = "Reset confirmed";
            catalog["잔여량 알림"] = "Remaining-balance alert";
            catalog["데이터 수집 중"] = "Collecting data";
            catalog["클릭하여 자세히 보기"] = "Click for details";
            catalog["예산"] = "Budget";
            // This assignment replaces the earlier lowercase "limits" for the same key.
            catalog["한도"] = "Limit";
            catalog["확인된 한도 정보가 없습니다."] = "No usage limit information is available.";
            catalog["초기화 일정이 제공되지 않았습니다."] = "No reset schedule was provided.";
            catalog["연결 및 지원 안내"] = "Connection and support";
            // Replaces the earlier "Check required" for "확인 필요".
            catalog["확인 필요"] = "Needs attention";
            catalog["마지막 기록"] = "Last recorded";
            catalog["수동으로 기록한 초기화 예정 시각이 지났습니다. 사용량을 확인하고 다시 기록하세요."] = "The recorded reset time has passed. Check your usage and update the manual record.";
            catalog["초기화 후 수신 대기"] = "Awaiting reset data";
            catalog["초기화 확인 필요"] = "Reset needs confirmation";
            catalog["이전 값"] = "Previous value";
            // Reassigned later to "Manual · Past reset time", which is the surviving value.
            catalog["수동 · 기한 경과"] = "Manual · Reset overdue";
            catalog["한도 미제공"] = "Limits unavailable";
            catalog["한도 없음"] = "No limit data";
            catalog["연결 상태"] = "Connection status";
            catalog["마지막 확인"] = "Last checked";
            catalog["마지막 수신"] = "Last received";
            catalog["갱신 중"] = "Updating";
            catalog["연결됨"] = "Connected";
            catalog["초기화 예정 시각이 지났습니다. 새로고침하여 실제 잔량을 확인하세요."] = "The reset time has passed. Refresh to check the actual remaining usage.";
            catalog["아이콘·잔량·초기화 날짜를 한 줄의 작은 위젯으로 표시합니다."] = "Show icons, remaining usage and reset dates in a small single-line widget.";
            catalog["드래그하여 위젯 이동"] = "Drag to move widget";
            catalog["추가 서비스 보기"] = "Show more services";
            catalog["일반 보기로 전환"] = "Switch to full view";
            catalog["새로고침 · 확인 필요"] = "Refresh · Attention needed";
            catalog["초기화"] = "Resets";
            catalog["비용"] = "Cost";
            catalog["다음 재시도"] = "Next retry";
            catalog["자동 잔량 연동 · Claude Pro·Max"] = "Automatic limits · Claude Pro / Max";
            catalog["Claude Free는 자동 잔량 연동을 지원하지 않습니다. Free·API 키·웹 사용자는 아래 수동 기록을 이용해 주세요."] = "Automatic limits are not available with Claude Free. Free, API-key and web-only users can use manual records below.";
            catalog["Claude Code에서 Pro 또는 Max 계정으로 로그인하세요."] = "Sign in to Claude Code with a Pro or Max account.";
            catalog["수동 기록 · Free·API 키·웹 사용자"] = "Manual records · Free / API key / Web";
            catalog["Claude Code 데이터는 도착했지만 구독 한도는 없습니다. 연결 · 설정에서 지원 범위와 수동 기록을 확인하세요."] = "Claude Code data arrived without subscription limits. Open Connection and settings for supported plans and manual records.";
            catalog["이전 버전의 Claude 설정 잠금이 남아 있습니다. 이전 위젯과 연결 작업을 종료한 뒤 해당 배포판의 settings.json.evvatra-lock을 확인해 주세요. 기존 잠금과 설정은 변경하지 않았습니다."] = "A legacy Claude settings lock remains. Close the previous widget and connection tasks, then check settings.json.evvatra-lock in that distribution. The existing lock and settings were preserved.";
            catalog["WSL 설정 잠금 기능을 사용할 수 없습니다. 배포판의 util-linux(flock) 설치 상태를 확인해 주세요."] = "WSL settings locking is unavailable. Check that util-linux (flock) is installed in the distribution.";
            catalog["수신됨 · 한도 미제공"] = "Received · Limits unavailable";
            catalog["최근 조회값이 아닙니다. 새로고침하여 실제 잔량을 확인하세요."] = "This is an older reading. Refresh to check the actual remaining usage.";
            catalog["관측 구간의 소모량과 시간을 별도로 보관합니다. 기간 경계에 걸친 집계는 나누어 추정하지 않고 제외합니다."] = "Observed consumption and time are stored separately. Aggregates crossing a period boundary are excluded rather than estimated.";
            catalog["Claude Code 데이터는 도착했지만 5시간·주간 한도는 포함되지 않았습니다. 이 한도는 Claude Pro·Max에서 제공됩니다. Free·API 키 사용자는 아래 수동 기록을 이용하세요. 첫 응답 전에도 한도가 없을 수 있습니다."] = "Claude Code data arrived without 5-hour or weekly limits. These limits are available with Claude Pro or Max. Free and API-key users can use manual records below. Limits may also be absent before the first response.";
            catalog["5시간·주간 한도는 Claude Pro·Max 계정에서 제공됩니다. Free·API 키 사용자는 수동 기록을 이용하세요."] = "5-hour and weekly limits are available with Claude Pro or Max. Free and API-key users can use manual records.";
            catalog["Windows Claude 설정 폴더"] = "Windows Claude settings folder";
            catalog["비워 두면 CLAUDE_CONFIG_DIR 또는 기본 .claude 폴더를 사용합니다. 설정할 폴더 안의 settings.json을 변경합니다."] = "Leave blank to use CLAUDE_CONFIG_DIR or the default .claude folder. Connection setup edits settings.json inside the selected folder.";
            catalog["설정 폴더 찾기"] = "Browse settings folder";
            catalog["기존 상태 표시줄에서 수신"] = "Receive from existing status line";
            catalog["기존 스크립트가 아래 명령에도 같은 JSON 입력을 전달하도록 설정한 뒤 체크하고 ‘수신 확인’을 누르세요. 기존 상태 표시줄은 변경하지 않습니다."] = "Configure your existing script to forward the same JSON input to the command below, then enable this option and select Check received data. Your existing status line is preserved.";
            catalog["수신 명령 복사"] = "Copy receiver command";
            catalog["수신 명령을 복사했습니다"] = "Receiver command copied";
            catalog["기존 스크립트에서 같은 JSON 입력을 이 명령에 전달한 뒤 ‘수신 확인’을 누르세요."] = "Forward the same JSON input from your existing script to this command, then select Check received data.";
            catalog["고급 연결 · 설정 폴더 · 기존 상태 표시줄"] = "Advanced · Settings folder · Existing status line";
            catalog["고급 연결에서 수신 명령을 기존 스크립트에 연결하고 ‘기존 상태 표시줄에서 수신’을 선택하세요. 수동 기록도 사용할 수 있습니다."] = "In Advanced, connect the receiver command to your existing script and enable Receive from existing status line. You can also use manual records.";
            catalog["수신 확인 후 연결을 저장하세요"] = "Check received data to save this connection";
            catalog["‘수신 확인’을 누르면 선택한 환경을 저장합니다."] = "Select Check received data to save the selected environment.";
            catalog["Claude Code를 다시 열고 다음 응답을 받은 뒤 확인하세요."] = "Reopen Claude Code and check again after its next response.";
            catalog["• 데이터 수신과 구독 한도 제공 여부는 다릅니다. 한도 미제공만으로 계정의 요금제를 판단하지 않습니다.\n• 프로젝트 설정이 상태 표시줄을 덮어쓰거나 실행을 막고 있는지 확인하세요.\n• Free·API 키·웹 전용 사용자는 수동 기록을 이용할 수 있습니다."] = "• Receiving data does not mean subscription limits are available. Missing limits do not identify the account plan.\n• Check whether project settings override or block your status line.\n• Free, API-key and web-only users can use manual records.";
            catalog["WSL은 배포판 기본 사용자의 ~/.claude/settings.json에 연결합니다. Windows 프로그램 실행(interop)이 허용되어 있어야 합니다. WSL의 별도 설정 폴더는 지원하지 않습니다."] = "WSL uses ~/.claude/settings.json for the distribution's default user. Windows application interoperability must be enabled. Custom WSL settings folders are not supported.";
            catalog["Claude 설정 폴더를 확인해 주세요"] = "Check the Claude settings folder";
            catalog["Claude 설정 폴더는 이 PC의 전체 경로로 입력해 주세요."] = "Enter an absolute path to the Claude settings folder on this PC.";
            catalog["Claude Code 응답은 받았지만 구독 한도 정보가 포함되지 않았습니다. 현재 계정이나 사용 환경에서 한도가 제공되는지 확인해 주세요."] = "A Claude Code response was received without subscription limits. Check whether limits are available for the current account and environment.";
            catalog["자동 업데이트"] = "Automatic updates";
            catalog["업데이트가 준비되었습니다. 지금 설치하고 다시 시작을 눌러 적용해 주세요."] = "The update is ready. Choose Install and restart now to apply it.";
            catalog["자동으로 최신 버전 유지"] = "Keep Evvatra up to date";
            catalog["새 버전을 확인하고 다운로드·설치한 뒤 다시 시작합니다."] = "Check for updates, download, install and restart automatically.";
            catalog["시작 후와 6시간마다 확인합니다. 설정·로그인 화면을 사용 중이면 설치를 기다리며, 연결 정보와 이력을 유지합니다."] = "Checks after launch and every 6 hours. Installation waits while settings or sign-in screens are open. Connections and history are kept.";
            catalog["ZIP 실행 중에는 자동 설치하지 않습니다. Evvatra-Setup.exe로 한 번 설치하면 자동 업데이트를 사용할 수 있습니다."] = "Portable ZIP copies do not install updates automatically. Install once with Evvatra-Setup.exe to enable automatic updates.";
            catalog["아직 새 버전을 확인하지 않았습니다."] = "Updates have not been checked yet.";
            catalog["자동 업데이트가 켜졌습니다."] = "Automatic updates are on.";
            catalog["자동 업데이트가 꺼졌습니다. 새 버전 확인으로 직접 업데이트할 수 있습니다."] = "Automatic updates are off. Use Check for updates to update manually.";
            catalog["지금 설치하고 다시 시작"] = "Install and restart now";
            catalog["다운로드한 업데이트의 배포 서명과 파일 무결성을 검증합니다. Windows 코드 서명 인증서는 아직 적용되지 않았습니다."] = "Downloaded updates are checked against a signed release manifest and file hash. Windows code signing is not yet enabled.";
            catalog["지난 업데이트를 완료하지 못했습니다. 현재 버전을 계속 사용하며, 새 버전 확인에서 다시 시도할 수 있습니다."] = "The previous update did not finish. Your current version remains available. Use Check for updates to retry.";
            catalog["업데이트가 준비되었습니다. 관리 화면을 닫으면 자동으로 설치하고 다시 시작합니다."] = "The update is ready. Close the management screens to install and restart automatically.";
            catalog["새 버전을 확인하고 있습니다…"] = "Checking for updates…";
            catalog["새 버전이 있습니다. 자동 설치를 사용하려면 Evvatra-Setup.exe로 한 번 설치해 주세요."] = "An update is available. Install once with Evvatra-Setup.exe to enable automatic installation.";
            catalog["새 버전을 다운로드하고 검증하고 있습니다…"] = "Downloading and verifying the update…";
            catalog["업데이트를 확인하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요."] = "Could not check for updates. Check your internet connection and try again.";
            catalog["업데이트가 준비되었습니다. 연결 작업을 마치고 다른 관리 화면을 닫아 주세요."] = "The update is ready. Finish connecting services and close other management screens.";
            catalog["업데이트를 설치한 뒤 자동으로 다시 시작합니다…"] = "Installing the update and restarting automatically…";
            catalog["업데이트를 시작하지 못했습니다. 현재 버전과 기록을 유지합니다. 저장 공간을 확인한 뒤 다시 시도해 주세요."] = "Could not start the update. Your current version and records are kept. Check free disk space and try again.";
            catalog["인증번호 요청이 일시 제한되었습니다. 표시된 시간이 지난 뒤 다시 보내 주세요."] = "Verification code requests are temporarily limited. Wait for the countdown to finish before requesting another code.";
            catalog["인증번호 확인이 일시 제한되었습니다. 표시된 시간이 지난 뒤 다시 인증해 주세요."] = "Code verification is temporarily limited. Wait for the countdown to finish before trying again.";
            catalog["인증 요청을 처리하고 있습니다. 완료될 때까지 기다려 주세요."] = "An authentication request is in progress. Wait for it to finish.";
            catalog["설치와 업데이트"] = "Installation and updates";
            catalog["버전과 업데이트"] = "Version and updates";
            catalog["화면과 언어"] = "Appearance and language";
            catalog["연결 상태를 확인하고 위젯에 표시할 서비스를 관리하세요."] = "Check connections and manage the services shown in your widget.";
            catalog["현재 Free에서 이용 중"] = "Active on Free";
            catalog["연결 보관됨"] = "Connection retained";
            catalog["코드 수신 · 수동 기록"] = "Code updates · manual entries";
            catalog["웹 구독 동기화"] = "Web subscription sync";
            catalog["예시 데이터"] = "Sample data";
            catalog["연결 확인 필요"] = "Check connection";
            catalog["기록 없음"] = "No entries";
            catalog["기록 있음"] = "Entry saved";
            catalog["로그인 발견"] = "Sign-in found";
            catalog["수신 대기"] = "Awaiting data";
            catalog["로그인 저장됨"] = "Sign-in saved";
            catalog["키 저장됨"] = "Key saved";
            catalog["기록 방법"] = "How to record usage";
            catalog["연결 방법"] = "How to connect";
            catalog["로그인과 현재 이용 권한을 관리합니다."] = "Manage sign-in and your current access.";
            catalog["로그인"] = "Sign in";
            catalog["내 계정"] = "My account";
            catalog["계정 관리"] = "Account management";
            catalog["요금제"] = "Plans";
            catalog["서비스 연결 범위와 추가 기능을 비교합니다."] = "Compare service limits and additional features.";
            catalog["Free · 현재 이용 중"] = "Free · Current plan";
            catalog["연결된 지원 서비스를 함께 표시합니다."] = "Show connected supported services together.";
            catalog["현재 선택한 서비스만 위젯에 표시합니다."] = "Show only the selected service in the widget.";
            catalog["로그인만으로 Pro가 활성화되지는 않습니다. 결제는 아직 준비 중입니다."] = "Signing in alone does not activate Pro. Payments are not available yet.";
            catalog["무제한은 지원 서비스 수 기준이며 같은 서비스의 여러 계정을 뜻하지 않습니다. 각 AI 서비스의 구독·API 비용은 별도입니다."] = "Unlimited means supported services, not multiple accounts for the same service. AI service subscriptions and API charges are separate.";
            catalog["화면 테마 · Pro"] = "Theme · Pro";
            catalog["Free는 기본 블랙 화면을 사용합니다. 이전 테마 선택은 보관합니다."] = "Free uses the default black theme. Your previous theme preference is kept.";
            catalog["위젯 표시"] = "Widget display";
            catalog["막대와 세부 내역을 줄여 더 많은 서비스를 표시합니다."] = "Show more services with fewer bars and details.";
            catalog["끄면 직접 조절한 높이를 유지합니다."] = "Turn off to keep the height you set.";
            catalog["자동 실행과 갱신"] = "Startup and refresh";
            catalog["연결과 계정"] = "Connections and account";
            catalog["기록 필터"] = "Filter history";
            catalog["잔량 알림"] = "Low balance alerts";
            catalog["같은 부족 상태를 반복해서 알리지 않습니다."] = "The same low balance state will not trigger repeated alerts.";
            catalog["백분율이 있는 항목에 적용합니다."] = "Applies to metrics with a percentage.";
            catalog["서비스별 알림 기준"] = "Service-specific thresholds";
            catalog["초기화 알림"] = "Reset alerts";
            catalog["최근 30일의 확인값을 이 PC에 보관합니다. 끄면 새 기록을 남기지 않습니다."] = "Keep 30 days of observations on this PC. Turn off to stop recording new values.";
            catalog["사용 이력 보기"] = "View usage history";
            catalog["알림 확인"] = "Check notifications";
            // Fragment entries with leading spaces. They match only when exactly that padded text
            // is looked up, because the catalog check runs before trimming. The trim pass later
            // adds unpadded copies where no such key exists yet.
            catalog[" · 개인 지출 한도"] = " · Personal spending limit";
            catalog[" · 구독 상태: "] = " · Subscription status: ";
            catalog[" · 수신 대기"] = " · Waiting for an update";
            catalog[" · 예산 초과 "] = " · Over budget by ";
            catalog[" · 초기화 시간이 지났습니다. 다음 Claude Code 응답 후 새 한도가 표시됩니다."] = " · The reset time has passed. New limits will appear after the next Claude Code response.";
            catalog[" · 추가 크레딧"] = " · Extra credits";
            catalog[" · 포함 사용량 이용 제한 상태"] = " · Included usage is restricted";
            catalog[" · 포함량 초과 "] = " · Above included usage by ";
            catalog[" / 예산 "] = " / Budget ";
            // Differs from the full-sentence template for the same wording. Text that starts with
            // a service name goes to the template; this key is reached only for the padded
            // fragment itself.
            catalog[" 사용량 응답을 읽을 수 없습니다. 잠시 후 다시 확인하고, 문제가 계속되면 위젯과 연결 도구를 최신 버전으로 업데이트해 주세요."] = " usage response could not be read. Try again shortly. If this continues, update the widget and the connected tool.";
            // Opening half of an HTTP sentence. Its closing half is a separate key beginning with
            // "). ". Each half is matched only as an exact fragment, while full sentences with a
            // status code go through templates.
            catalog[" 서버에서 오류가 발생했습니다 (HTTP "] = " server error (HTTP ";
            catalog[" 연결 문제 해결 방법"] = " connection help";
            catalog[" 연결을 확인해 주세요"] = " connection needs attention";
            catalog[" 음수 비용 조정이 포함되어 잔여 예산으로 환산하지 않았습니다."] = " includes negative cost adjustments, so no remaining budget was calculated.";
            // Multi-line help block; CreateTemplates turns this key into a template so that a
            // service name placed before it is kept. The trim pass also adds a copy without the
            // leading space.
            catalog[" 응답 시간이 초과되었습니다.\n1. 인터넷 연결과 VPN·프록시 상태를 확인해 주세요.\n2. 잠시 후 다시 연결을 확인해 주세요."] = " request timed out.\n1. Check your internet connection, VPN, and proxy.\n2. Try checking the connection again shortly.";
            catalog[" 조회가 일시 제한되었습니다. 1분 정도 기다린 뒤 다시 시도해 주세요. 제한이 계속되면 더 기다려 주세요."] = " requests are temporarily limited. Wait about a minute and try again. Wait longer if the limit continues.";
            catalog[" 조회에 실패했습니다 (HTTP "] = " request failed (HTTP ";
            catalog[" 지출 한도 도달"] = " spending limit reached";
            catalog[" 직접 설정한 월 예산 "] = " Monthly budget you set: ";
            catalog[" 차감·조정 항목 포함."] = " Includes credits or adjustments.";
            catalog[" 크레딧"] = " credits";
            catalog[" API 키 형식이 올바르지 않습니다. 키 전체를 다시 복사해 붙여넣고, 줄바꿈이나 불필요한 공백이 없는지 확인해 주세요."] = " API key format is invalid. Copy the entire key again and remove any line breaks or extra spaces.";
            catalog[". 구독·선불 크레딧 잔액 조회가 아닙니다."] = ". This is not your subscription or prepaid credit balance.";
            catalog["‘고급 설정’에서 존재하는 codex.exe를 선택하거나 경로를 비워 자동 검색하세요."] = "Select an existing codex.exe in Advanced settings, or clear the path to search automatically.";
            // Closing fragment paired with the "(HTTP " opening above; the status code between
            // them would be looked up as a separate piece.
            catalog["). 잠시 후 다시 연결을 확인해 주세요."] = "). Try checking the connection again shortly.";
            catalog["). 잠시 후 다시 확인하고, 문제가 계속되면 위젯을 최신 버전으로 업데이트해 주세요."] = "). Try again shortly. If this continues, update the widget.";
            // Leading line-break keys are found exactly; after trimming, the unpadded text would
            // only match if it has its own entry.
            catalog["\n기존에 저장된 키는 유지했습니다."] = "\nYour previously saved key was kept.";
            catalog["\n키는 저장하지 않았습니다."] = "\nThe key was not saved.";
            catalog["% 사용"] = "% used";
            // Markup is translated like any other string. The escaped quotes are ordinary quote
            // characters, and the value changes the lang attribute and title along with the text.
            catalog["<!doctype html><html lang=\"ko\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Evvatra 로그인</title>"] = "<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Evvatra sign-in</title>";
            catalog["0.01 USD 이상의 금액을 입력하거나 비워 두세요. 예: 20.00"] = "Enter at least 0.01 USD or leave this blank. Example: 20.00";
            catalog["1. 서비스 연결에서 로그인 또는 API 키를 확인해 주세요.\n2. 인터넷 연결을 확인한 뒤 다시 연결을 확인해 주세요."] = "1. Check your sign-in or API key in Service connections.\n2. Check your internet connection, then try again.";
            catalog["1. 서비스 연결에서 상태줄 연결을 확인해 주세요.\n2. Claude Code를 새로 열고 평소처럼 사용하다 다음 응답을 받은 뒤 다시 확인해 주세요. 상태줄 연결만으로 사용량이 즉시 표시되지는 않습니다."] = "1. Check the status line connection in Service connections.\n2. Reopen Claude Code and check again after its next response during normal use. Connecting the status line does not immediately provide usage data.";
            // Numbered multi-line steps match only as a whole. A different line would send the
            // text to the line split.
            catalog["1. ElevenLabs API 키 설정에서 사용 중인 키를 선택해 주세요.\n2. 사용자 → 읽기 (User → Read, user_read)를 켜고 저장한 뒤 연결을 다시 확인해 주세요."] = "1. Select your key in ElevenLabs API key settings.\n2. Enable User → Read (user_read), save, and check the connection again.";
            catalog["5시간 한도"] = "5-hour limit";
            catalog["계정 구독 크레딧 기준 · 웹과 API 사용량 포함"] = "Account subscription credits · Includes web and API usage";
            catalog["계정에서 사용량 정보가 제공되지 않았습니다."] = "This account did not provide usage data.";
            catalog["계정의 개인 지출 한도 기준"] = "Based on the account's personal spending limit";
            catalog["고급 설정 · Codex 실행 파일 위치"] = "Advanced settings · Codex executable";
            catalog["관리자 키 발급 ↗"] = "Create an admin key ↗";
            catalog["구독 크레딧"] = "Subscription credits";
            catalog["권한에서 사용자 → 읽기 (User → Read)를 켜세요."] = "Enable User → Read in the key permissions.";
            catalog["기본 브라우저를 열지 못했습니다. Windows 기본 브라우저 설정을 확인하거나 이메일 인증을 이용해 주세요."] = "Could not open your default browser. Check the Windows default browser setting or use an email code.";
            catalog["기본 한도"] = "Base limit";
            catalog["기존 로그인 연결 · API 키 불필요"] = "Use your existing sign-in · No API key needed";
            catalog["기존 상태 표시줄을 유지했어요"] = "Your existing status line was kept";
            catalog["기존 Claude 상태 표시줄 사용 중"] = "Using an existing Claude status line";
            catalog["기존 Claude 상태 표시줄 설정은 변경하지 않았습니다. 서비스 연결에서 직접 기록을 사용하거나, 공식 안내에 따라 기존 상태 표시줄과 위젯을 함께 사용하도록 설정해 주세요."] = "Your existing Claude status line was not changed. Use manual entry in Service connections, or follow the official guide to connect the widget alongside your status line.";
            catalog["기존 Claude 상태 표시줄을 유지했습니다. 기존 스크립트에서 위젯의 --claude-statusline 명령에 같은 JSON 입력을 전달하도록 연결해 주세요."] = "Your existing Claude status line was kept. Configure your script to pass the same JSON input to the widget's --claude-statusline command.";
            catalog["기존 Claude 상태 표시줄이 위젯 연결과 달라 변경하지 않았습니다."] = "Your existing Claude status line differs from the widget connection and was not changed.";
            catalog["기존 Codex 로그인으로 사용량을 확인했습니다."] = "Usage was retrieved using your existing Codex sign-in.";
            catalog["다른 설정 작업이 끝난 뒤 다시 시도해 주세요"] = "Finish the other settings task and try again";
            catalog["로그인 대기 시간 초과"] = "Sign-in timed out";
            catalog["로그인 완료"] = "Signed in";
            catalog["로그인 응답을 받았습니다. 위젯으로 돌아가 결과를 확인해 주세요."] = "A sign-in response was received. Return to the widget to check the result.";
            catalog["로그인 응답을 받을 수 없습니다. 보안 프로그램의 로컬 연결 설정을 확인하거나 이메일 인증을 이용해 주세요."] = "Could not receive the sign-in response. Check whether your security software allows local connections, or use an email code.";
            catalog["로그인 정보를 이 PC에 저장하지 못했습니다. 다음 실행 시 다시 로그인해 주세요."] = "Could not save your sign-in on this PC. Please sign in again the next time you open the widget.";
            catalog["로그인 취소"] = "Cancel sign-in";
            catalog["로그인 취소됨"] = "Sign-in canceled";
            catalog["먼저 ‘연결 확인’으로 이 PC의 로그인을 확인하세요."] = "First, select Check connection to check your sign-in on this PC.";
            catalog["무제한 크레딧"] = "Unlimited credits";
            catalog["미리보기"] = "Preview";
            catalog["별도 크레딧 잔액 · 구독 한도와 별개"] = "Separate credit balance · Independent of subscription limits";
            catalog["분"] = "min";
            catalog["붙여 넣은 키는 화면에 표시되지 않습니다."] = "Pasted keys are hidden on screen.";
            catalog["브라우저 로그인 대기"] = "Waiting for browser sign-in";
            catalog["브라우저 로그인이 완료되면 사용량을 자동으로 표시합니다."] = "Usage will appear automatically when browser sign-in finishes.";
            // \' in a C# string is just an apostrophe, so this key contains plain ' characters and
            // no backslash.
            catalog["브라우저 인증이 취소되거나 실패했습니다. \'브라우저로 로그인\'을 다시 눌러 완료해 주세요. 기존 위젯 설정과 이력은 유지됩니다."] = "Browser sign-in was canceled or failed. Select Sign in with browser and complete the process. Your widget settings and history are unchanged.";
            catalog["브라우저로 로그인"] = "Sign in with browser";
            catalog["브라우저에서 Codex 계정으로 로그인하세요. 완료하면 자동으로 갱신합니다. 최대 3분 동안 기다립니다."] = "Sign in to your Codex account in the browser. Usage will refresh automatically when you finish. The widget will wait for up to 3 minutes.";
            catalog["비우면 사용 금액만 표시합니다. 입력하면 설정 예산에서 사용 금액을 뺍니다. 실제 결제 한도는 바뀌지 않습니다."] = "Leave blank to show spending only. Enter a budget to show the amount left after spending. This does not change your actual billing limit.";
            catalog["사용 "] = "Used ";
            catalog["사용 비율이 제공되지 않았습니다."] = "No usage percentage was provided.";
            catalog["사용 한도"] = "Usage limit";
            catalog["사용량"] = "Usage";
            catalog["사용량 응답 형식을 확인할 수 없습니다."] = "The usage response format could not be verified.";
            catalog["사용량 응답을 확인하지 못했습니다."] = "The usage response could not be verified.";
            catalog["사용량 응답을 확인하지 못했어요"] = "Could not verify the usage response";
            catalog["사용량 조회에 성공하면 키를 저장합니다."] = "Your key is saved only after usage is retrieved successfully.";
            catalog["사용량 페이지 ↗"] = "Usage dashboard ↗";
            catalog["사용량을 가져오지 못했어요"] = "Could not retrieve usage";
            catalog["사용량을 확인했습니다. 선택한 서비스는 위젯에서 자동으로 갱신합니다."] = "Usage retrieved. The selected service will refresh automatically in the widget.";
            catalog["사용량을 확인했습니다. 이후에는 위젯에서 자동 갱신합니다."] = "Usage retrieved. The widget will refresh it automatically.";
            catalog["사용자 읽기 권한이 필요해요"] = "User read permission is required";
            catalog["상태 표시줄 안내 열기"] = "Open the status line guide";
            catalog["새 로그인 대기를 종료했습니다. 기존 위젯 설정과 이력은 유지됩니다."] = "Stopped waiting for a new sign-in. Your widget settings and history are unchanged.";
            catalog["이 창을 닫아도 로그인 대기는 계속됩니다."] = "Sign-in will continue even if you close this window.";
            catalog["이 서비스의 연결을 확인하고 있습니다."] = "Checking this service's connection.";
            catalog["연결 작업이 끝났습니다. 다시 연결을 확인해 주세요."] = "This connection task has ended. Check the connection again.";
            catalog["계정 또는 사용 중인 서비스가 변경되었습니다. 현재 선택을 유지했으니 연결을 다시 확인해 주세요."] = "Your account or active service changed. Your current selection was kept. Check the connection again.";
            catalog["새 키를 붙여 넣으면 다시 연결할 수 있습니다."] = "Paste a new key to reconnect.";
            catalog["새로고침으로 Codex에 다시 연결해 주세요. 계속 연결되지 않으면 서비스 연결에서 로그인 상태와 실행 파일 경로를 확인해 주세요."] = "Refresh to reconnect to Codex. If this continues, check your sign-in and executable path in Service connections.";
            catalog["서비스 연결에서 \'브라우저로 로그인\'을 누르고 로그인을 마쳐 주세요. 완료되면 사용량을 자동으로 확인합니다. API 키 로그인은 Codex 구독 한도를 제공하지 않습니다."] = "Select Sign in with browser in Service connections and complete sign-in. Usage will be checked automatically. API key sign-in does not provide Codex subscription limits.";
            catalog["서비스"] = "Service";
            catalog["서비스가 잠시 응답하지 않아요"] = "The service is temporarily unavailable";
            catalog["선택한 Codex 실행 파일을 찾거나 시작할 수 없습니다. 고급 설정에서 실제 codex.exe 파일을 선택하거나 경로를 비워 자동 검색해 주세요."] = "Could not find or start the selected Codex executable. Select the actual codex.exe file in Advanced settings, or clear the path to search automatically.";
            catalog["설정 예산 잔여"] = "Budget remaining";
            catalog["설정 파일의 JSON 형식이 올바르지 않아 변경하지 않았습니다. 기존 설정 파일을 백업하고 JSON 문법을 수정한 뒤 다시 연결해 주세요."] = "The settings file contains invalid JSON and was not changed. Back up the existing file, fix its JSON syntax, and reconnect.";
            catalog["설정 파일이 너무 커서 변경하지 않았습니다."] = "The settings file is too large and was not changed.";
            catalog["수동 입력"] = "Manual entry";
            catalog["시간"] = "h";
            catalog["시간별 한도 정보가 제공되지 않았습니다."] = "No limits by time window were provided.";
            catalog["실제 로그인 페이지는 열지 않습니다."] = "The real sign-in page will not be opened.";
            catalog["실제 연결과 설정은 변경하지 않았습니다."] = "Your actual connections and settings were not changed.";
            catalog["실제 저장된 키는 변경하지 않았습니다."] = "Your saved key was not changed.";
            catalog["실제 API를 호출하거나 키를 저장하지 않았습니다."] = "No API request was made and no key was saved.";
            catalog["실행 파일을 확인해 주세요"] = "Check the executable";
            catalog["아래에 키를 붙여 넣고 ‘연결 확인 후 저장’을 누르세요."] = "Paste your key below and select Check & save.";
            // Second key picked up by the generated-template loop, through its "에 연결할 수 없습니다."
            // prefix. It has no leading space, so the trim pass adds no copy.
            catalog["에 연결할 수 없습니다.\n1. 인터넷 연결과 VPN·프록시 상태를 확인해 주세요.\n2. 회사 네트워크라면 서비스 접속이 허용되는지 확인한 뒤 다시 시도해 주세요."] = " could not be reached.\n1. Check your internet connection, VPN, and proxy.\n2. On a company network, check that access to the service is allowed and try again.";
            catalog["에서 비용을 뺀 참고값이며 API 지출 제한을 변경하지 않습니다."] = " minus spending, for reference only. This does not change your API spending limit.";
            catalog["연결 완료 · 저장됨"] = "Connected · Saved";
            catalog["연결 완료"] = "Connected";
            catalog["연결 준비"] = "Ready to connect";
            catalog["연결 해제 실패"] = "Could not disconnect";
            catalog["연결 해제됨"] = "Disconnected";
            catalog["연결 확인 중…"] = "Checking connection…";
            catalog["연결 확인 후 저장"] = "Check & save";
            catalog["연결 확인"] = "Check connection";
            // Same key and same value as an earlier assignment, so the repeat has no effect.
            catalog["연결됨"] = "Connected";
            catalog["연결에 성공한 키만 이 PC에 암호화 저장합니다."] = "Only a successfully verified key is saved, encrypted on this PC.";
            catalog["연결을 확인해 주세요"] = "Check the connection";
            catalog["올바른 이메일 주소를 입력해 주세요."] = "Enter a valid email address.";
            catalog["요청이 많습니다. 잠시 기다린 뒤 다시 시도해 주세요."] = "Too many requests. Wait a moment and try again.";
            catalog["워크스페이스 접근 권한이 없어요"] = "Workspace access is required";
            catalog["월 예산 · 표시 범위 · 연결 해제"] = "Monthly budget · Display · Disconnect";
            catalog["월 예산 (USD · 선택)"] = "Monthly budget (USD · Optional)";
            catalog["월 예산은 0.01~1,000,000,000 USD 사이로 입력해 주세요."] = "Enter a monthly budget between 0.01 and 1,000,000,000 USD.";
            catalog["월 예산을 확인해 주세요"] = "Check your monthly budget";
            catalog["웹 구독"] = "Web subscription";
            catalog["웹 잔여 크레딧"] = "Web credits remaining";
            catalog["웹 크레딧과 별도 · API 콘솔에서 확인한 금액"] = "Separate from web credits · Amount checked in the API console";
            catalog["웹과 API가 함께 사용하는 구독 크레딧입니다. 별도 PAYG 선불 잔액은 포함하지 않습니다."] = "These subscription credits are shared by web and API usage. A separate PAYG prepaid balance is not included.";
            catalog["웹사이트 구독 크레딧 · 개발자 API 잔액과 별도"] = "Website subscription credits · Separate from the developer API balance";
            catalog["위의 발급 페이지에서 키를 만든 뒤 입력란에 붙여 넣어 주세요."] = "Create a key using the page above, then paste it in the field.";
            catalog["위젯 경로가 올바르지 않습니다."] = "The widget path is invalid.";
            catalog["위젯 실행 파일을 찾지 못했습니다."] = "Could not find the widget executable.";
            catalog["위젯 위치 변경 · 연결 복구 필요"] = "Widget moved · Repair connection";
            catalog["위젯을 다시 실행한 뒤 연결을 확인해 주세요."] = "Restart the widget and check the connection.";
            catalog["음수 비용 조정 · 잔여 예산 계산 제외"] = "Negative cost adjustments · Remaining budget not calculated";
            catalog["응답을 기다리다 시간이 초과됐어요"] = "The request timed out";
            catalog["이 로그인 요청은 사용할 수 없습니다."] = "This sign-in request is no longer valid.";
            catalog["이 한도의 정보가 제공되지 않았습니다."] = "No data was provided for this limit.";
            catalog["이 Codex 버전의 사용량 조회 연결을 확인할 수 없습니다. Codex 앱 또는 CLI를 최신 버전으로 업데이트한 뒤 다시 연결해 주세요."] = "Could not verify usage retrieval for this Codex version. Update the Codex app or CLI, then reconnect.";
            catalog["이 Higgsfield 계정에 작업 공간 조회 권한이 없습니다. workspace list에서 본인 작업 공간 ID를 확인하고, 같은 문제가 계속되면 Higgsfield 지원팀에 문의해 주세요."] = "This Higgsfield account cannot access the workspace. Find your workspace ID with workspace list. If this continues, contact Higgsfield support.";
            catalog["이 PC의 로그인 정보를 지우지 못했습니다. 파일 권한을 확인해 주세요."] = "Could not remove the sign-in data on this PC. Check the file permissions.";
            catalog["이메일 로그인은 인증 서버 연결 후 사용할 수 있습니다. 무료 기능은 로그인 없이 이용할 수 있습니다."] = "Email sign-in will be available once the authentication server is connected. Free features do not require sign-in.";
            catalog["이메일로 받은 6자리 숫자 인증 코드를 입력해 주세요."] = "Enter the 6-digit verification code from your email.";
            catalog["이번 달 비용"] = "This month's spending";
            catalog["이번 달 순비용"] = "This month's net cost";
            catalog["인증 메일을 보내지 못했습니다. 이메일 주소와 서버 인증 설정을 확인해 주세요."] = "Could not send the verification email. Check the email address and server authentication settings.";
            catalog["인증 서버에 연결할 수 없습니다. 잠시 후 다시 시도해 주세요."] = "Could not reach the authentication server. Try again shortly.";
            catalog["인증 서버의 응답을 확인할 수 없습니다. 관리자에게 문의해 주세요."] = "Could not verify the authentication server response. Contact the administrator.";
            catalog["인증 코드가 올바르지 않거나 로그인이 만료되었습니다. 다시 로그인해 주세요."] = "The verification code is invalid or your sign-in has expired. Please sign in again.";
            catalog["인터넷 연결을 확인해 주세요"] = "Check your internet connection";
            // Bare unit fragments give abbreviations, while the count templates give full words:
            // "일" gives "d", but "3일" gives "3 days".
            catalog["일"] = "d";
            catalog["일반 API 키 대신 조직의 관리자 키를 사용하세요."] = "Use your organization's admin key, not a regular API key.";
            catalog["자동 검색에 실패한 경우에만 codex.exe를 선택하세요."] = "Select codex.exe only if automatic detection fails.";
            catalog["저장된 키 삭제 · 연결 해제"] = "Delete saved key · Disconnect";
            catalog["저장된 키가 있습니다. 비워 두면 기존 키로 다시 확인합니다."] = "A key is already saved. Leave this blank to check it again.";
            catalog["저장된 키로 사용량을 확인했습니다."] = "Usage was retrieved using your saved key.";
            catalog["저장된 키를 삭제했습니다. 다시 연결하거나 위에서 다른 서비스로 전환할 수 있습니다."] = "The saved key was deleted. Reconnect or switch to another service above.";
            catalog["조직 관리자가 발급한 Admin API 키를 붙여넣고 연결을 확인해 주세요. 일반 프로젝트 API 키로는 조직 비용을 조회할 수 없습니다."] = "Paste an Admin API key issued by your organization administrator and check the connection. A regular project API key cannot retrieve organization costs.";
            catalog["조직 비용 조회 권한이 필요해요"] = "Organization cost access is required";
            catalog["조직 소유자 계정으로 Admin API 키를 만드세요."] = "Create an Admin API key using an organization owner account.";
            catalog["조직 전체 · USD"] = "Entire organization · USD";
            catalog["조직 전체 · UTC 달력 월 · 비용 반영 지연 가능 · 선불 잔액이 아닙니다."] = "Entire organization · UTC calendar month · Reporting may be delayed · Not a prepaid balance.";
            catalog["조회 성공 · 설정 저장 실패"] = "Usage retrieved · Could not save settings";
            catalog["조회 성공 · 저장 실패"] = "Usage retrieved · Could not save";
            catalog["조회 접근이 거부되었어요"] = "Access was denied";
            catalog["조회 진행 중"] = "Retrieving usage";
            catalog["조회가 일시 제한되었어요"] = "Requests are temporarily limited";
            catalog["조회하려는 ElevenLabs 워크스페이스에서 발급한 키인지 확인해 주세요. 해당 워크스페이스의 키를 붙여넣고 연결을 다시 확인해 주세요."] = "Check that your key was issued in the ElevenLabs workspace you want to view. Paste a key from that workspace and check the connection again.";
            catalog["존재하는 codex.exe를 선택하거나 경로를 비워 자동 검색하세요."] = "Select an existing codex.exe, or clear the path to search automatically.";
            catalog["주간 한도"] = "Weekly limit";
            catalog["주간"] = "Weekly";
            catalog["찾기"] = "Browse";
            catalog["첫 사용량 기록을 기다리고 있어요"] = "Waiting for the first usage update";
            catalog["추가 한도"] = "Additional limit";
            catalog["크레딧 · 공식 CLI 조회"] = "Credits · Official CLI";
            catalog["크레딧 사용량 또는 한도가 제공되지 않았습니다."] = "No credit usage or limit was provided.";
            catalog["키 발급 · 권한 설정 ↗"] = "Create key · Permissions ↗";
            catalog["키 발급 페이지에서 API 키를 만드세요."] = "Create an API key on the key management page.";
            catalog["키를 삭제하지 못했습니다. 위젯을 다시 실행한 뒤 시도해 주세요."] = "Could not delete the key. Restart the widget and try again.";
            catalog["키를 저장하지 못했습니다. 위젯을 다시 실행한 뒤 연결해 주세요."] = "Could not save the key. Restart the widget and reconnect.";
            catalog["표시 범위 · 연결 해제"] = "Display · Disconnect";
            catalog["해결 방법"] = "How to fix it";
            catalog["현재 조회 또는 로그인이 끝난 뒤 다시 눌러 주세요."] = "Wait for the current request or sign-in to finish and try again.";
            catalog["현재 조회가 끝난 뒤 다시 눌러 주세요."] = "Wait for the current request to finish and try again.";
            catalog["현재 조회가 끝난 뒤 연결을 해제해 주세요."] = "Wait for the current request to finish before disconnecting.";
            catalog["현재 한도에서 "] = "Within the current limit: ";
            catalog["회원 서버가 아직 준비되지 않았습니다. 관리자에게 문의해 주세요."] = "The membership server is not ready yet. Contact the administrator.";
            catalog["회원 서버에 연결할 수 없습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요."] = "Could not reach the membership server. Check your internet connection and try again.";
            catalog["Admin 키 설정 열기"] = "Open admin key settings";
            catalog["Admin API 키를 확인해 주세요"] = "Check your Admin API key";
            catalog["API 달러 잔액 · 수동"] = "API balance in USD · Manual";
            catalog["API 선불 잔액 · USD"] = "Prepaid API balance · USD";
            catalog["API 연결 · 한 번 설정하면 자동 갱신"] = "API connection · Set up once for automatic refresh";
            catalog["API 잔액과 입력 시간을 확인해 주세요."] = "Check the API balance and recorded time.";
            catalog["API 콘솔 Billing에서 달러 잔액을 확인한 뒤 직접 입력해 주세요."] = "Check your USD balance under Billing in the API console, then enter it manually.";
            catalog["API 키 권한 설정 열기"] = "Open API key permissions";
            catalog["API 키 또는 권한을 확인해 주세요"] = "Check your API key or permissions";
            catalog["API 키 설정 열기"] = "Open API key settings";
            catalog["API 키 형식을 확인해 주세요"] = "Check the API key format";
            catalog["API 키가 필요합니다"] = "An API key is required";
            catalog["API 키를 먼저 붙여 넣어 주세요."] = "Paste your API key first.";
            catalog["API 키를 인증할 수 없어요"] = "Could not verify the API key";
            catalog["API 키를 입력해 주세요"] = "Enter your API key";
            catalog["API 키를 확인해 주세요"] = "Check your API key";
            catalog["API 키에 공백이나 줄바꿈이 있습니다. 키 전체를 다시 복사해 주세요."] = "The API key contains spaces or line breaks. Copy the entire key again.";
            catalog["ChatGPT 로그인이 필요해요"] = "ChatGPT sign-in is required";
            catalog["Claude 설정 파일을 확인해 주세요"] = "Check the Claude settings file";
            catalog["Claude 설정 JSON 형식이 올바르지 않아 변경하지 않았습니다."] = "The Claude settings contain invalid JSON and were not changed.";
            catalog["Claude 설정을 다른 작업에서 변경 중입니다. 잠시 후 다시 시도해 주세요."] = "Another task is changing Claude settings. Try again shortly.";
            catalog["Claude 설정을 다른 작업에서 변경 중입니다. 잠시 후 다시 연결해 주세요."] = "Another task is changing Claude settings. Try connecting again shortly.";
            catalog["Claude 설정을 동시에 변경하는 작업이 있어 중단했습니다. 다른 설정 작업을 마친 뒤 연결 상태를 확인하고 다시 시도해 주세요."] = "Stopped because another task was changing Claude settings at the same time. Finish the other task, check the connection, and try again.";
            catalog["Claude 설정이 변경되어 연결 해제를 중단했습니다. 다시 시도해 주세요."] = "Claude settings changed, so disconnection was stopped. Try again.";
            catalog["Claude 설정이 변경되어 연결을 중단했습니다. 다시 시도해 주세요."] = "Claude settings changed, so connection was stopped. Try again.";
            catalog["Claude Code 마지막 수신: "] = "Last received from Claude Code: ";
            catalog["Claude Code 마지막 응답에서 받은 구독 한도입니다. 다른 기기에서 사용한 내용은 다음 응답 후 반영됩니다. 마지막 수신: "] = "Subscription limits from the last Claude Code response. Usage on other devices appears after the next response. Last received: ";
            catalog["Claude Code 사용량 기록을 읽지 못했습니다. 다음 응답 후 다시 확인해 주세요."] = "Could not read Claude Code usage. Check again after its next response.";
            catalog["Claude Code 안내 열기"] = "Open the Claude Code guide";
            catalog["Claude Code 연결 전"] = "Claude Code not connected";
            catalog["Claude Code 연결 후 대화를 시작하면 사용량이 표시됩니다."] = "Connect Claude Code, then start a conversation to receive usage data.";
            catalog["Claude Code 연결됨 · 다음 응답 대기"] = "Claude Code connected · Waiting for its next response";
            catalog["Claude Code 연결을 확인해 주세요"] = "Check the Claude Code connection";
            catalog["Claude Code가 이 한도 정보를 아직 제공하지 않았습니다."] = "Claude Code has not provided data for this limit yet.";
            catalog["CODE 수신"] = "FROM CODE";
            catalog["Codex 계정 전체 사용량 · 잔여 메시지 수와 다를 수 있음"] = "Total Codex account usage · May differ from messages remaining";
            catalog["Codex 구독 한도와 추가 크레딧을 표시합니다. 일반 ChatGPT 대화의 남은 횟수는 포함하지 않습니다."] = "Shows Codex subscription limits and extra credits. It does not include remaining messages for regular ChatGPT conversations.";
            catalog["Codex 로그인과 사용량을 확인합니다."] = "Checks Codex sign-in and usage.";
            catalog["Codex 로그인이 시간 내 완료되지 않았습니다. 다시 로그인해 주세요."] = "Codex sign-in did not finish in time. Please sign in again.";
            catalog["Codex 로그인이 완료되지 않았어요"] = "Codex sign-in did not finish";
            catalog["Codex 사용량을 확인했습니다. 이후에는 자동 갱신됩니다."] = "Codex usage retrieved. It will refresh automatically.";
            catalog["Codex 설치 안내 ↗"] = "Codex installation guide ↗";
            catalog["Codex 설치 안내 열기"] = "Open the Codex installation guide";
            catalog["Codex 설치 안내 열기 ↗"] = "Open the Codex installation guide ↗";
            catalog["Codex 실행 경로를 확인해 주세요"] = "Check the Codex executable path";
            catalog["Codex 실행 파일 (*.exe)|*.exe"] = "Codex executable (*.exe)|*.exe";
            catalog["Codex 실행 파일 경로"] = "Codex executable path";
            catalog["Codex 실행 파일과 로그인 상태를 함께 확인합니다."] = "Checks both the Codex executable and sign-in status.";
            catalog["Codex 업데이트 안내 열기"] = "Open the Codex update guide";
            catalog["Codex 연결이 종료되었어요"] = "Codex disconnected";
            catalog["Codex Windows 앱 또는 CLI를 찾지 못했습니다. 같은 Windows 계정에 설치했는지 확인한 뒤 다시 시도해 주세요. 이미 설치했다면 고급 설정에서 codex.exe를 직접 선택할 수 있어요."] = "Could not find the Codex Windows app or CLI. Check that it is installed for the same Windows account, then try again. If it is already installed, select codex.exe in Advanced settings.";
            catalog["Codex를 설치해 주세요"] = "Install Codex";
            catalog["Codex를 업데이트해 주세요"] = "Update Codex";
            catalog["ElevenLabs 인증 또는 조회 권한을 확인할 수 없습니다 (HTTP 401).\n1. 유효한 API 키를 다시 붙여넣어 주세요.\n2. 사용자 → 읽기 (User → Read, user_read) 권한을 확인해 주세요."] = "Could not verify ElevenLabs authentication or usage permissions (HTTP 401).\n1. Paste a valid API key again.\n2. Check the User → Read (user_read) permission.";
            catalog["ElevenLabs 접근이 거부되었습니다 (HTTP 403). 키의 사용자 읽기 권한, 워크스페이스 접근 권한, IP 제한을 확인한 뒤 다시 시도해 주세요."] = "ElevenLabs denied access (HTTP 403). Check the key's User read permission, workspace access, and IP restrictions, then try again.";
            catalog["ElevenLabs API 키"] = "ElevenLabs API key";
            catalog["ElevenLabs API 키가 만료·삭제되었거나 올바르지 않습니다. API 키 설정에서 유효한 키를 다시 복사해 붙여넣고 연결을 확인해 주세요."] = "Your ElevenLabs API key is expired, deleted, or invalid. Copy a valid key from API key settings, paste it, and check the connection.";
            catalog["ElevenLabs API 키를 붙여넣고 연결을 확인해 주세요. 키에 사용자 → 읽기 (User → Read, user_read) 권한이 필요합니다."] = "Paste your ElevenLabs API key and check the connection. The key needs User → Read (user_read) permission.";
            catalog["Google 로그인 시간이 만료되었습니다. 다시 시도해 주세요."] = "Google sign-in timed out. Try again.";
            catalog["Google 로그인은 인증 서버와 Google 연결 설정 후 사용할 수 있습니다."] = "Google sign-in will be available once the authentication server and Google provider are configured.";
            catalog["Google 로그인을 완료하지 못했습니다. 다시 시도하거나 이메일 인증을 이용해 주세요."] = "Could not complete Google sign-in. Try again or use an email code.";
            catalog["Google 로그인이 완료되지 않았습니다. 위젯으로 돌아가 다시 시도해 주세요."] = "Google sign-in did not finish. Return to the widget and try again.";
            catalog["Google 로그인이 취소되었거나 인증되지 않았습니다. 다시 시도하거나 이메일 인증을 이용해 주세요."] = "Google sign-in was canceled or not authorized. Try again or use an email code.";
            catalog["Higgsfield 공식 CLI가 필요합니다. 공식 설치 안내에 따라 설치하거나 실행 파일을 선택해 주세요."] = "The official Higgsfield CLI is required. Follow the official installation guide or select its executable.";
            catalog["Higgsfield 로그인이 시간 내 완료되지 않았습니다. 다시 로그인해 주세요."] = "Higgsfield sign-in did not finish in time. Please sign in again.";
            catalog["Higgsfield 로그인이 필요하거나 만료되었습니다. ‘힉스필드 로그인’을 눌러 다시 연결해 주세요."] = "Higgsfield sign-in is required or has expired. Select Sign in to Higgsfield to reconnect.";
            catalog["Higgsfield 사용량을 확인하지 못했습니다. CLI 로그인과 인터넷 연결을 확인하고 다시 시도해 주세요."] = "Could not retrieve Higgsfield usage. Check your CLI sign-in and internet connection, then try again.";
            catalog["Higgsfield 설정이 너무 큽니다."] = "The Higgsfield settings are too large.";
            catalog["Higgsfield 실행 파일 경로를 확인해 주세요."] = "Check the Higgsfield executable path.";
            catalog["Higgsfield 실행 파일을 찾지 못했습니다. 설치 경로에서 .exe 파일을 다시 선택해 주세요."] = "Could not find the Higgsfield executable. Select the .exe file in its installation folder.";
            catalog["Higgsfield 응답에서 잔여 크레딧을 확인하지 못했습니다. 공식 CLI를 업데이트하고 다시 연결해 주세요."] = "No remaining credits were found in the Higgsfield response. Update the official CLI and reconnect.";
            catalog["Higgsfield 작업 공간 선택이 필요합니다. 로그인 후 터미널에서 higgsfield workspace list로 확인한 ID를 위젯의 ‘작업 공간 ID’에 입력하고 다시 연결해 주세요."] = "Select a Higgsfield workspace. After signing in, run higgsfield workspace list in a terminal. Enter its ID in the widget's Workspace ID field and reconnect.";
            catalog["Higgsfield 작업 공간 ID를 UUID 형식으로 입력해 주세요."] = "Enter the Higgsfield workspace ID in UUID format.";
            catalog["Higgsfield 조회 시간이 초과되었습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요."] = "The Higgsfield request timed out. Check your internet connection and try again.";
            catalog["Higgsfield CLI를 실행하지 못했습니다. Windows용 공식 실행 파일인지 확인해 주세요."] = "Could not start the Higgsfield CLI. Check that this is the official Windows executable.";
            catalog["OpenAI 비용 데이터를 완전히 확인하지 못했습니다. 일부 금액만 표시하지 않고 다음 갱신 때 다시 조회합니다."] = "Could not retrieve the full OpenAI cost data. Partial amounts will not be displayed; the widget will try again on the next refresh.";
            catalog["OpenAI 비용 응답을 확인할 수 없습니다. 금액을 합산하지 않았습니다. 잠시 후 다시 연결을 확인해 주세요."] = "Could not verify the OpenAI cost response. No amounts were added. Check the connection again shortly.";
            catalog["OpenAI 비용 조회 권한이 없습니다. 조직 관리자에게 Admin API 키와 해당 조직의 비용 조회 권한을 확인해 달라고 요청해 주세요."] = "You do not have access to OpenAI costs. Ask your organization administrator to check your Admin API key and cost permissions for this organization.";
            catalog["OpenAI 월 예산 USD"] = "OpenAI monthly budget in USD";
            catalog["OpenAI 응답에 USD 이외 통화 또는 확인할 수 없는 통화가 있어 비용을 합산하지 않았습니다. 잠시 후 다시 연결을 확인해 주세요."] = "The OpenAI response contains a currency other than USD or an unknown currency, so costs were not added. Check the connection again shortly.";
            catalog["OpenAI 인증에 실패했습니다. 일반 프로젝트 키가 아닌 조직의 Admin API 키를 다시 복사해 붙여넣고 연결을 확인해 주세요."] = "OpenAI authentication failed. Copy your organization's Admin API key, not a regular project key, and check the connection again.";
            catalog["OpenAI Admin API 키"] = "OpenAI Admin API key";
            catalog["UTC 기준 이번 달 조직 전체 비용: "] = "Organization costs this month (UTC): ";
            catalog["UTC 기준 이번 달 조직 전체 API 비용입니다. ChatGPT 구독·선불 잔액은 포함하지 않으며 집계가 지연될 수 있습니다."] = "Organization-wide API costs for the current UTC month. Excludes ChatGPT subscriptions and prepaid balances. Reporting may be delayed.";
            catalog[" · 계정 확인"] = " · Check account";
            catalog[" · 선택 저장 확인"] = " · Check saved selection";
            catalog[" · 이 서비스로 전환"] = " · Switch to this service";
            catalog[" · 이력 저장 확인"] = " · Check history storage";
            catalog[" · 자동 갱신 안 됨"] = " · Not updated automatically";
            // The padded form differs from the "최근 " label key. The trim pass adds "최근" with value
            // "· Recent", because no unpadded "최근" key exists before it.
            catalog[" · 최근 "] = " · Recent ";
            catalog[" 기록 기준 이름"] = " recorded metric name";
            catalog[" 기준은 0부터 1,000,000,000 사이의 숫자로 입력해 주세요. 소수점은 마침표(.)를 사용합니다."] = " must be a number from 0 to 1,000,000,000. Use a period (.) for decimals.";
            catalog[" 남은 비율"] = " remaining percentage";
            catalog[" 수동 입력값 기준입니다."] = " Based on manually entered values.";
            catalog[" 수동 입력한 일정 기준입니다."] = " Based on the manually entered schedule.";
            catalog[" 알림 기준"] = " alert threshold";
            catalog[" 잔량이 "] = " remaining is ";
            catalog[" 접기 / 펼치기"] = " Collapse / expand";
            catalog[" 접기"] = " Collapse";
            // Reached as the optional group of the recent-records template, which is how " ·
            // Showing the latest 150" gets appended.
            catalog[" 중 최근 150개 표시"] = " · Showing the latest 150";
            catalog[" 초기화 시각"] = " reset time";
            catalog[" 추이"] = " trend";
            catalog[" 펼치기"] = " Expand";
            catalog[" 한도"] = " limit";
            catalog[" 후 초기화"] = " until reset";
            catalog["‘힉스필드 로그인’을 누르고 브라우저에서 로그인하세요."] = "Select \u2018Sign in to Higgsfield\u2019 and sign in in your browser.";
            catalog["‘Claude Code 연결’을 누른 뒤 Claude Code를 다시 열어 주세요."] = "Select \u2018Connect Claude Code\u2019, then restart Claude Code.";
            catalog["/ 사용량"] = "/ Usage";
            catalog["/ 예시"] = "/ Preview";
            catalog["\n구독 해지됨 · 남은 이용기간까지 Pro를 사용할 수 있습니다."] = "\nSubscription canceled \u00b7 Pro remains available until the end of your paid period.";
            catalog["\n기존 연결 정보·설정·사용 이력은 유지됩니다."] = "\nYour connections, settings, and usage history are preserved.";
            catalog["\n기존 Windows 자동 실행도 설치 경로로 변경했습니다."] = "\nWindows startup now uses the installed location.";
            catalog["\n마지막 확인 "] = "\nLast checked ";
            catalog["\n연결 정보와 이전 이력은 보관합니다."] = "\nConnections and previous history are preserved.";
            // The trim pass adds an unpadded "외" key mapped to "Plus", since no "외" key exists
            // beforehand.
            catalog["\n외 "] = "\nPlus ";
            catalog["\n위의 연결 버튼을 누르면 사용량 수신을 설정합니다."] = "\nUse the connection button above to receive usage data.";
            catalog["\n이후 Claude Code 응답에서 자동 갱신됩니다."] = "\nUpdates automatically after future Claude Code responses.";
            catalog["\n잔액이 바뀌면 새 값을 기록하세요."] = "\nRecord a new value when your balance changes.";
            catalog["\nClaude Code를 다시 열고 다음 응답을 받은 뒤 확인하세요. 구독 계정인지도 확인해 주세요."] = "\nRestart Claude Code, receive a response, and check again. Make sure you are signed in with a subscription account.";
            catalog["% 이하"] = "% or less";
            catalog["• 기존 상태 표시줄이 있으면 덮어쓰지 않습니다. 아래 수동 기록을 이용할 수 있습니다.\n• 연결 후 Claude Code를 다시 열어 주세요.\n• 프로젝트 설정이나 별도 설정 폴더가 기본 설정보다 우선하면 그 설정을 확인하세요.\n• 웹에서만 사용한다면 아래 ‘수동으로 기록’을 이용하세요."] = "• An existing status line will not be overwritten. You can record values manually below.\n• Restart Claude Code after connecting.\n• Check project settings or custom settings folders if they override the defaults.\n• If you only use the website, use ‘Record manually’ below.";
            catalog["• 실행 파일을 못 찾으면 CLI 설치 후 위젯을 다시 실행하거나 고급 설정에서 선택하세요.\n• 인증 만료는 ‘힉스필드 로그인’으로 다시 연결하세요.\n• 브라우저가 열리지 않으면 터미널에서 higgsfield auth login을 실행한 뒤 ‘연결 확인’을 누르세요.\n• 워크스페이스 선택이 필요하면 로그인 후 higgsfield workspace list의 ID를 고급 설정에 입력하세요.\n• 응답 형식 오류는 공식 CLI를 업데이트하세요.\n• 전체 한도·초기화일이 제공되지 않아 잔여 비율과 초기화 알림을 표시하지 않습니다."] = "• If the executable is missing, install the CLI, then restart the widget or select it in advanced settings.\n• If authentication expires, sign in to Higgsfield again.\n• If the browser does not open, run higgsfield auth login in a terminal, then select \u2018Check connection\u2019.\n• To choose a workspace, enter an ID from higgsfield workspace list in advanced settings.\n• For response format errors, update the official CLI.\n• Remaining percentages and reset alerts are unavailable because the total limit and reset date are not provided.";
            catalog["0~1,000,000,000 사이의 USD 금액을 입력하세요. 예: 12.50"] = "Enter a USD amount from 0 to 1,000,000,000. Example: 12.50";
            catalog["0~1,000,000,000 사이의 USD 금액을 입력하세요."] = "Enter a USD amount from 0 to 1,000,000,000.";
            catalog["24시간"] = "24 hours";
            catalog["30일"] = "30 days";
            catalog["5시간 구독 잔여량"] = "5-hour remaining";
            catalog["5시간"] = "5 hours";
            catalog["7일"] = "7 days";
            catalog["간략 보기"] = "Compact view";
            catalog["서비스 수에 맞춘 너비"] = "Fit width to services";
            catalog["표시하는 서비스 수에 맞춰 미니바 너비를 조절합니다. 직접 크기를 조절하면 자동 너비가 꺼지며 이 메뉴에서 다시 켤 수 있습니다."] = "Automatically fit the minibar to visible services. Resizing it manually turns automatic width off; use this menu to turn it back on.";
            catalog["너비 설정을 저장하지 못했습니다."] = "Could not save the width setting.";
            // Fragment containing " · "; found only on an exact lookup, while full lines with a
            // count go through the "외 (\d+)개 · …" template.
            catalog["개 · 클릭하여 이력 확인"] = " more · Click to view history";
            // Reassigned later to " records", so " items" is never returned for "개".
            catalog["개"] = " items";
            catalog["개를 CSV로 저장했습니다."] = " records saved to CSV.";
            catalog["개발자 API 달러 잔액 · 수동 기록"] = "Developer API balance in USD · Manual entry";
            catalog["개인 구독 사용량 페이지를 확인하고 기록하세요."] = "Check your personal subscription usage page and record the value.";
            catalog["갱신 실패 · "] = "Update failed · ";
            // Same value as the earlier assignment for this key.
            catalog["갱신 중"] = "Updating";
            catalog["결제 잔액 ↗"] = "Billing balance ↗";
            // This later value replaces "Account and sign-in" for the same key.
            catalog["계정 · 로그인"] = "Account · Sign in";
            catalog["계정 · 요금제"] = "Account · Plan";
            catalog["계정 · 이메일 로그인"] = "Account · Email sign-in";
            catalog["계정 · 이용 권한"] = "Account · Access";
            catalog["계정 이용 권한 상태"] = "Account access status";
            catalog["고급 설정 · CLI · 워크스페이스"] = "Advanced · CLI · Workspace";
            catalog["공개 문서에서 잔액 조회 API를 확인하지 못해 자동 조회를 제공하지 않습니다. 웹 구독 크레딧과 별도이며 API 키를 등록할 필요가 없습니다."] = "Automatic balance lookup is unavailable because no balance API was found in the public documentation. This is separate from website subscription credits and does not require an API key.";
            catalog["공식 설치 안내를 따라 설치한 뒤 연결하세요. 별도로 받은 실행 파일은 고급 설정에서 선택할 수 있습니다."] = "Follow the official installation guide, then connect. You can select a separately installed executable in advanced settings.";
            catalog["공식 CLI 설치 안내 ↗"] = "Official CLI setup guide ↗";
            catalog["공식 CLI가 로그인을 관리합니다. 위젯은 잔량 조회만 실행하며 이미지·영상 생성 요청을 보내지 않습니다."] = "The official CLI handles sign-in. The widget only reads your balance and does not request image or video generation.";
            catalog["공식 CLI로 현재 웹 구독 크레딧을 확인합니다."] = "Checks your current website subscription credits using the official CLI.";
            catalog["공식 CLI의 workspace list에 표시된 UUID 형식 ID를 입력하거나 비워 두세요."] = "Enter a UUID shown by the official CLI workspace list, or leave this blank.";
            catalog["공식 Higgsfield CLI를 설치하세요. API 키는 필요하지 않습니다."] = "Install the official Higgsfield CLI. No API key is required.";
            catalog["관리자 · 회원 관리 ↗"] = "Admin · Manage members ↗";
            catalog["관리할 AI 서비스"] = "AI service to manage";
            catalog["구독 만료 여부를 아직 확인하지 못했습니다. 확인 전까지 Free로 표시합니다."] = "Your subscription expiration has not been verified yet. Free is shown until verification completes.";
            catalog["구독 상태:"] = "Subscription status:";
            catalog["구독 잔여량"] = "Subscription remaining";
            catalog["구독 제공량 이용 제한 · 크레딧 잔액은 별도"] = "Included usage restricted · Credit balance is separate";
            catalog["그래프로 표시할 수치가 없습니다. 아래 기록을 확인하세요."] = "No numeric values are available for a chart. View the records below.";
            catalog["금액 확인"] = "Check amount";
            catalog["기간"] = "Period";
            catalog["기록 "] = "Records ";
            catalog["기록 비우기"] = "Clear records";
            catalog["기록 삭제 실패"] = "Could not delete records";
            catalog["기록 삭제를 파일에 저장하지 못했습니다. 저장 폴더 권한을 확인한 뒤 다시 시도해 주세요."] = "Could not save the deletion. Check the storage folder permissions and try again.";
            catalog["기록 저장 실패"] = "Could not save records";
            catalog["기록 지우기"] = "Delete records";
            catalog["기록된 잔량 추이 · 항목별 백분율, 크레딧 또는 USD"] = "Recorded remaining usage · Percentage, credits, or USD by metric";
            catalog["기록은 지금부터 쌓입니다. 서비스가 새로 확인되거나 수동 기록을 저장하면 표시되며, 과거 사용량은 복원하지 않습니다."] = "History starts now. Records appear when usage is checked or a manual value is saved. Past usage cannot be restored.";
            catalog["기록을 비웠습니다."] = "Records cleared.";
            catalog["기록의 단위가 변경되었습니다. 아래에서 개별 수치를 확인하세요."] = "The unit changed between records. View individual values below.";
            catalog["기록한 값과 시각이 표시되며 자동으로 최신화되지 않습니다."] = "Shows the recorded value and time. It is not updated automatically.";
            catalog["기록했습니다 · "] = "Recorded · ";
            catalog["기본 브라우저에서 계정을 선택한 뒤 위젯으로 돌아오세요."] = "Select your account in the default browser, then return to the widget.";
            catalog["기본 브라우저에서 Google 로그인을 완료해 주세요. 기다리는 동안 취소할 수 있습니다."] = "Complete Google sign-in in your default browser. You can cancel while waiting.";
            catalog["기본 제공 크레딧"] = "Included credits";
            catalog["기존 상태 표시줄 사용 중"] = "Existing status line in use";
            catalog["기존 상태 표시줄 연결 ↗"] = "Connect an existing status line ↗";
            catalog["기존 설정을 유지하고 있습니다. 아래 수동 기록을 이용하거나 기존 상태 표시줄 연결 방법을 확인하세요."] = "Your existing settings are preserved. Record values manually below, or view how to connect your existing status line.";
            catalog["기존 CLI 로그인이 있으면 ‘연결 확인’을 누르세요. 처음 연결한다면 ‘힉스필드 로그인’을 누르세요."] = "Already signed in with the CLI? Select \u2018Check connection\u2019. For your first connection, select \u2018Sign in to Higgsfield\u2019.";
            catalog["기존"] = "Existing";
            catalog["기준 이름"] = "Metric name";
            catalog["기준 이름과 남은 비율을 입력한 뒤 저장하세요."] = "Enter the metric name and remaining percentage, then save.";
            catalog["까지"] = "until";
            catalog["남은 비율 (%)"] = "Remaining (%)";
            catalog["남은 비율을 0~100 사이로 입력하세요."] = "Enter a remaining percentage from 0 to 100.";
            catalog["남은 사용량 "] = "Remaining usage ";
            catalog["남은 크레딧"] = "Remaining credits";
            catalog["내 계정 · 이용 권한 확인"] = "My account · Check access";
            catalog["내 계정 · 이용 권한"] = "My account · Access";
            catalog["내 사용 방식에 맞는 요금제"] = "A plan for the way you work";
            catalog["내용에 맞는 높이"] = "Fit height to content";
            catalog["내용에 맞춰 위젯 높이 조절"] = "Fit widget height to content";
            catalog["높이 설정을 저장하지 못했습니다."] = "Could not save the height setting.";
            catalog["다른 설치 작업이 진행 중입니다. 설치가 끝난 뒤 다시 실행해 주세요."] = "Another installation is in progress. Try again when it finishes.";
            catalog["다시 보내기 · "] = "Resend · ";
            catalog["다운로드 페이지 ↗"] = "Download page ↗";
            catalog["다음 응답을 받으면 한도가 전달됩니다. ‘수신 확인’으로 확인하세요."] = "Your limits arrive with the next response. Select ‘Check received data’ to check.";
            catalog["다크 · 블랙"] = "Dark · Black";
            catalog["닫기"] = "Close";
            catalog["더 보기"] = "More";
            catalog["또는 이메일 인증번호로 로그인"] = "Or sign in with an email code";
            catalog["라이트 · 페이퍼"] = "Light · Paper";
            catalog["로 전환하면 현재 서비스의 조회가 중단됩니다. 연결 정보는 보관됩니다."] = " will stop checking the current service. Its connection details are preserved.";
            catalog["로그아웃 · 이 PC를 Free로 전환"] = "Sign out · Use Free on this PC";
            catalog["로그아웃 처리 중 문제가 생겼습니다. 계정 상태를 다시 확인해 주세요."] = "There was a problem signing out. Check your account status again.";
            catalog["로그인 · Pro 이용 권한 확인"] = "Sign in · Check Pro access";
            catalog["로그인 명령 복사"] = "Copy sign-in command";
            catalog["로그인 서버 연결을 준비하고 있습니다. 지금은 로그인 없이 Free를 이용할 수 있습니다. Google 로그인과 인증 메일은 아직 사용할 수 없습니다."] = "The sign-in server is not configured yet. You can use Free without signing in. Google sign-in and verification emails are not available yet.";
            catalog["로그인 연결"] = "Sign-in connection";
            catalog["로그인 이메일"] = "Sign-in email";
            catalog["로그인 준비됨"] = "Ready to sign in";
            catalog["로그인 후 구독 관리"] = "Sign in to manage subscription";
            catalog["로그인과 Pro 이용 권한 확인을 마쳤습니다."] = "Signed in and verified Pro access.";
            catalog["로그인이 완료되지 않았다면 다시 시도하세요. 기존 위젯 연결 설정은 유지했습니다."] = "If sign-in did not finish, try again. Your existing widget connections are preserved.";
            catalog["마지막 기록 "] = "Last recorded ";
            catalog["마지막 수동 기록 "] = "Last manual entry ";
            catalog["마지막 수신 "] = "Last received ";
            catalog["마지막 확인 "] = "Last checked ";
            catalog["마지막 확인: "] = "Last checked: ";
            catalog["막대와 세부 내역을 줄여 더 많은 서비스를 표시합니다. 서비스 이름을 누르면 접거나 펼칠 수 있습니다."] = "Shows fewer bars and details to fit more services. Select a service name to collapse or expand it.";
            catalog["먼저 CLI를 설치하거나 실행 파일을 선택하세요."] = "Install the CLI or select its executable first.";
            catalog["명령을 복사하지 못했습니다. 잠시 후 다시 시도하세요."] = "Could not copy the command. Try again shortly.";
            catalog["명령을 복사했습니다. PowerShell에 붙여 넣어 실행하세요."] = "Command copied. Paste it into PowerShell and run it.";
            catalog["모델별 일일 요청 (예시)"] = "Daily requests by model (example)";
            catalog["모델별 한도 ↗"] = "Model limits ↗";
            catalog["모든 서비스"] = "All services";
            catalog["모든 항목"] = "All metrics";
            catalog["무료"] = "Free";
            catalog["무료는 로그인 없이 사용하세요. Google 또는 이메일로 로그인하면 서버에서 Pro 이용 권한을 확인합니다."] = "Use Free without signing in. Google or email sign-in lets the server verify your Pro access.";
            catalog["무제한"] = "Unlimited";
            catalog["묶음 기록은 해당 시간대의 마지막 실제 확인값입니다. 평균이나 추정 사용량이 아닙니다."] = "Grouped records are the last actual reading in each interval, not averages or estimated usage.";
            catalog["미리보기 · 예시 데이터입니다. 실제 사용량이 아니며 PC에 저장하지 않습니다."] = "Preview · Example data only. These values are not real and are not saved to your PC.";
            catalog["미리보기 모드의 설정은 PC에 저장하지 않습니다."] = "Preview settings are not saved to your PC.";
            catalog["미리보기에서 표시"] = "Shown in preview";
            catalog["미리보기에서는 배포 서버에 연결하지 않습니다."] = "Preview does not connect to the release server.";
            catalog["미리보기에서는 실제 파일이나 시작 프로그램을 변경하지 않습니다."] = "Preview does not change real files or startup settings.";
            catalog["미리보기에서는 실제 Windows 알림을 보내지 않습니다."] = "Preview does not send real Windows notifications.";
            catalog["미리보기에서는 파일을 설치하거나 시작프로그램을 변경하지 않습니다."] = "Preview does not install files or change startup settings.";
            catalog["배포 버전을 확인하고 있습니다…"] = "Checking the published version…";
            catalog["배포 정보를 가져오지 못했습니다. 인터넷 연결을 확인하거나 다운로드 페이지에서 직접 확인하세요. 사이트에 로그인이 필요할 수 있습니다."] = "Could not load release information. Check your internet connection or visit the download page. The site may require sign-in.";
            catalog["배포 정보를 확인하지 못했습니다."] = "Could not verify release information.";
            catalog["배포 파일 크기를 확인하지 못했습니다. 공식 배포 ZIP을 다시 받아 주세요."] = "Could not verify the release file size. Download the official ZIP again.";
            catalog["백분율이 있는 항목에 적용합니다. 같은 부족 상태를 반복해서 알리지 않습니다."] = "Applies to metrics with percentages. The same low-usage state will not trigger repeated alerts.";
            catalog["버전 · 설치 · 업데이트"] = "Version · Install · Update";
            catalog["보관된 서비스 · 현재 사용 안 함"] = "Saved service · Not currently active";
            catalog["보기 설정을 저장하지 못했습니다."] = "Could not save view settings.";
            catalog["복구"] = "Repair";
            catalog["부드러운 애니메이션"] = "Smooth animations";
            catalog["분 묶음"] = " min intervals";
            catalog["분마다"] = " min";
            catalog["브라우저를 열지 못했습니다."] = "Could not open the browser.";
            catalog["브라우저에서 로그인 중…"] = "Signing in in your browser…";
            catalog["브라우저에서 힉스필드 계정으로 로그인하세요. 최대 3분 동안 기다립니다. 이후 워크스페이스 선택이 필요하면 고급 설정에서 안내합니다."] = "Sign in to your Higgsfield account in your browser. The widget waits up to 3 minutes. Advanced settings will guide you if a workspace must be selected.";
            catalog["사용 이력 · 예시 데이터"] = "Usage history · Example data";
            catalog["사용 이력 · Pro"] = "Usage history · Pro";
            catalog["사용 이력 기록"] = "Record usage history";
            catalog["사용 이력 지우기"] = "Clear usage history";
            catalog["사용 이력 파일의 크기 제한을 초과했습니다."] = "The usage history file exceeds the size limit.";
            catalog["사용 이력"] = "Usage history";
            catalog["사용 이력에는 Pro 이용 권한이 필요합니다. 기존 기록은 보관됩니다."] = "Usage history requires Pro access. Existing records are preserved.";
            catalog["사용 이력을 불러오지 못했습니다."] = "Could not load usage history.";
            catalog["사용 이력을 읽지 못했습니다. 잠시 뒤 다시 열어 주세요. 저장된 기록은 변경하지 않았습니다."] = "Could not read usage history. Open it again shortly. Saved records were not changed.";
            catalog["사용 이력을 저장하지 못했습니다. 기존 파일과 이번 실행의 기록을 보관하고 다음 저장에서 재시도합니다. 저장 공간과 폴더 권한을 확인해 주세요."] = "Could not save usage history. Existing files and this session\u2019s records are kept for the next save attempt. Check disk space and folder permissions.";
            catalog["사용 이력을 저장하지 못했습니다. 저장 공간과 폴더 쓰기 권한을 확인해 주세요."] = "Could not save usage history. Check disk space and folder write permissions.";
            catalog["사용량 갱신 중…"] = "Updating usage…";
            catalog["사용량 수신 완료"] = "Usage received";
            catalog["사용량을 확인하고 있습니다…"] = "Checking usage…";
            catalog["사용자가 입력한 기록 · 자동 조회 값이 아닙니다."] = "Manually entered records · Not automatic readings.";
            catalog["사이트에서 요금제 안내 보기 ↗"] = "View plans on the website ↗";
            catalog["새 버전 "] = "New version ";
            catalog["새 버전 확인"] = "Check for updates";
            catalog["다운로드 페이지에서 Evvatra-Setup.exe를 받아 실행하면 설치하거나 업데이트할 수 있습니다. 위젯 종료 안내가 나오면 트레이에서 종료한 뒤 계속하세요."] = "Download and run Evvatra-Setup.exe to install or update. If prompted, exit the widget from the system tray, then continue.";
            catalog["새로고침"] = "Refresh";
            catalog["서버 확인 중…"] = "Checking server…";
            catalog["서버에서 권한 종료를 확인했습니다. 연결 정보와 이력은 보관합니다."] = "The server confirmed that access ended. Connections and history are preserved.";
            catalog["서비스 1개 잔량 조회 · 기본 블랙 화면\n언제든 다른 서비스로 전환"] = "Usage for 1 service · Default black theme\nSwitch to another service at any time";
            catalog["서비스 개수와 접기 상태에 맞춰 높이를 맞춥니다. 끄면 직접 조절한 높이를 유지합니다."] = "Adjusts height to the service count and collapsed cards. Turn off to keep your manually chosen height.";
            catalog["서비스 선택을 저장하지 못했습니다. 기존 선택을 유지합니다. 폴더 쓰기 권한을 확인해 주세요."] = "Could not save the service selection. Your previous selection is preserved. Check folder write permissions.";
            catalog["서비스 선택을 저장하지 못했습니다. 저장 폴더 권한을 확인해 주세요."] = "Could not save the service selection. Check storage folder permissions.";
            catalog["서비스 연결 · 관리"] = "Connect · Manage services";
            catalog["서비스 연결 · 순서 관리"] = "Connections · Service order";
            catalog["서비스 연결 필요"] = "Connect a service";
            catalog["서비스 표시 순서 아래로"] = "Move service down";
            catalog["서비스 표시 순서 위로"] = "Move service up";
            // Header row translated as a single string. Commas are not separators in Translate, so
            // the row maps only by exact match, and the English column order mirrors the Korean
            // order.
            catalog["서비스,항목,출처,확인시각(시간대포함),남은비율(%),잔량,한도,초기화예정시각(시간대포함),표시값,단위,묶음간격(분)"] = "Service,Metric,Source,CheckedAtWithTimezone,RemainingPercent,Remaining,Limit,ResetsAtWithTimezone,DisplayValue,Unit,IntervalMinutes";
            catalog["서비스·항목·기간을 바꾸면 다른 기록을 확인할 수 있습니다."] = "Change the service, metric, or period to view other records.";
            catalog["서비스가 알려준 예정 시각이 지나면 알려드립니다. 실제 한도 충전 여부는 새로고침 후 확인하세요."] = "Alerts when the reset time reported by the service has passed. Refresh to check whether usage has actually replenished.";
            catalog["서비스를 고르면 연결 순서와 해결 방법을 안내합니다."] = "Select a service for connection steps and troubleshooting.";
            catalog["선택하면 미리 보고, 저장하면 다음 실행에도 유지됩니다."] = "Preview your selection now. Save to keep it for the next launch.";
            catalog["선택한 서비스의 잔량을 조회합니다. 알림·이력·테마 선택에는 Pro 이용 권한이 필요합니다."] = "Shows remaining usage for the selected service. Alerts, history, and theme selection require Pro access.";
            catalog["설정 저장 실패 · 폴더 쓰기 권한을 확인해 주세요"] = "Could not save settings · Check folder write permissions";
            catalog["설정 폴더의 쓰기 권한을 확인한 뒤 다시 시도하세요."] = "Check the settings folder write permissions and try again.";
            catalog["설정에서 API 키를 연결해 주세요."] = "Connect an API key in settings.";
            catalog["조회 대기"] = "Waiting to refresh";
            catalog["사용량을 조회하고 있습니다."] = "Checking usage.";
            catalog["첫 사용량 조회를 기다리고 있습니다."] = "Waiting for the first usage reading.";
            catalog["설정을 저장하지 못했습니다. 저장 폴더의 쓰기 권한을 확인하고 다시 시도해 주세요."] = "Could not save settings. Check the storage folder write permissions and try again.";
            catalog["설치 · 로그인 안내 ↗"] = "Installation · Sign-in guide ↗";
            catalog["ZIP의 Install.cmd도 계속 사용할 수 있습니다. 설치·업데이트는 연결 정보와 사용 이력을 유지합니다. 배포 파일은 아직 코드 서명 전입니다."] = "You can still use Install.cmd from the ZIP. Installing and updating preserve connections and usage history. Release files are not yet code signed.";
            catalog["다음 업데이트는 최신 Evvatra-Setup.exe를 실행하면 됩니다."] = "For future updates, run the latest Evvatra-Setup.exe.";
            // Also reached by the padded key below: if that key had no entry, trimming would
            // translate this core and reattach the two line breaks, giving the same text.
            catalog["설치가 완료되었습니다. 다음부터 시작 메뉴의 Evvatra를 실행하세요."] = "Installation complete. Launch Evvatra from the Start menu next time.";
            catalog["기존 Windows 자동 실행도 설치 경로로 변경했습니다."] = "Windows startup now uses the installed location.";
            catalog["기존 연결 정보·설정·사용 이력은 유지됩니다."] = "Your connections, settings, and usage history are preserved.";
            // Exact entry for the text with its two trailing line breaks; it matches before
            // trimming.
            catalog["설치가 완료되었습니다. 다음부터 시작 메뉴의 Evvatra를 실행하세요.\n\n"] = "Installation complete. Launch Evvatra from the Start menu next time.\n\n";
            catalog["설치된 위젯이 더 최신 버전입니다. 최신 배포 ZIP을 사용해 주세요."] = "The installed widget is newer. Use the latest release ZIP.";
            catalog["설치된 위젯이 실행 중입니다. 작업 표시줄 트레이의 Evvatra를 종료한 뒤 Install.cmd를 다시 실행해 주세요. 실행 중인 위젯은 강제로 종료하지 않았습니다."] = "The installed widget is running. Exit Evvatra from the system tray, then run Install.cmd again. The running widget was not forcibly closed.";
            catalog["설치를 마치지 못해 이전 파일 백업을 보관했습니다. 위젯을 종료한 뒤 다시 설치하세요. 백업 위치: "] = "Installation did not finish, so the backup was preserved. Exit the widget and reinstall. Backup location: ";
            catalog["설치하지 못했습니다. 실행 중인 위젯을 트레이에서 종료한 뒤 다시 설치하세요. 계속 실패하면 설치 폴더의 쓰기 권한과 남은 저장 공간을 확인해 주세요."] = "Installation failed. Exit the widget from the system tray and reinstall. If it still fails, check installation folder write permissions and available disk space.";
            // Later assignment for "수동 · 기한 경과"; this is the surviving value.
            catalog["수동 · 기한 경과"] = "Manual · Past reset time";
            catalog["수동 기록 · 자동 갱신 안 됨"] = "Manual · No automatic updates";
            catalog["수동 기록 · API 키 입력 불필요"] = "Manual entry · No API key needed";
            catalog["수동 기록 "] = "Manual entries ";
            catalog["수동 기록: "] = "Manual entry: ";
            catalog["수동 기록"] = "Manual entry";
            catalog["수동 확인"] = "Manual check";
            catalog["수동"] = "Manual";
            catalog["수신 확인"] = "Check received data";
            catalog["수집 기록"] = "Collected readings";
            catalog["수치 갱신과 카드 접기에 적용합니다. Windows 애니메이션 설정도 따릅니다."] = "Animates value changes and card folding. Also respects the Windows animation setting.";
            catalog["순서 저장 실패"] = "Could not save order";
            catalog["시간 "] = "h ";
            catalog["시작 메뉴에 다른 앱의 Evvatra 바로가기가 있습니다. 해당 바로가기의 이름을 바꾼 뒤 다시 설치해 주세요."] = "Another app has a Evvatra shortcut in the Start menu. Rename that shortcut and reinstall.";
            catalog["실제 로그인을 시작하거나 계정을 조회하지 않았습니다."] = "No real sign-in or account lookup was performed.";
            catalog["실제 설정을 변경하지 않았습니다."] = "Real settings were not changed.";
            catalog["실제 API를 호출하지 않습니다. 정식 실행에서 연결하세요."] = "No real API calls are made. Connect in the normal app.";
            catalog["실제 Claude 설정을 읽거나 변경하지 않습니다."] = "Real Claude settings are not read or changed.";
            // Strings ending in a "|*.ext" pattern are translated whole; only the part before the
            // bar changes, and the pattern after it stays identical.
            catalog["실행 파일 (*.exe)|*.exe"] = "Executable (*.exe)|*.exe";
            catalog["실행 파일 확인"] = "Check executable";
            catalog["실행 파일과 설정 파일이 모두 필요합니다. 배포 ZIP 전체를 압축 해제한 뒤 설치하세요."] = "Both the executable and configuration file are required. Extract the entire release ZIP before installing.";
            catalog["아래 ‘사용량 페이지’에서 남은 비율을 확인하세요."] = "Check the remaining percentage on the usage page below.";
            catalog["아래로"] = "Down";
            catalog["아직 기록이 없습니다. API 콘솔에서 확인한 금액을 입력하세요."] = "No records yet. Enter the amount shown in the API console.";
            catalog["아직 기록이 없습니다."] = "No records yet.";
            catalog["아직 확인된 사용량이 없습니다."] = "No usage has been verified yet.";
            catalog["알 수 없는 기록 출처입니다."] = "Unknown record source.";
            catalog["알 수 없는 서비스입니다."] = "Unknown service.";
            catalog["알림 · 이력 설정 · Pro"] = "Alerts · History settings · Pro";
            catalog["알림 · 이력 설정"] = "Alerts · History settings";
            catalog["알림 · 이력"] = "Alerts · History";
            catalog["알림 기준"] = "Alert threshold";
            catalog["알림 상태를 저장하지 못했습니다. 저장 공간과 폴더 쓰기 권한을 확인해 주세요."] = "Could not save alert state. Check disk space and folder write permissions.";
            catalog["알림 테스트"] = "Test notification";
            catalog["알림·이력 설정에는 Pro 이용 권한이 필요합니다."] = "Alert and history settings require Pro access.";
            catalog["알림에는 Pro 이용 권한이 필요합니다. 현재 알림을 보내지 않았습니다."] = "Notifications require Pro access. No notification was sent.";
            catalog["알림은 위젯이 실행 중일 때만 작동합니다. 트레이에 숨겨도 받을 수 있으며, Windows 알림 설정·방해 금지에 따라 표시되지 않을 수 있습니다."] = "Alerts work while the widget is running, including when hidden in the tray. Windows notification settings or Do not disturb may prevent them from appearing.";
            catalog["알림을 표시하지 못했습니다. Windows 알림 설정을 확인해 주세요."] = "Could not show the notification. Check Windows notification settings.";
            catalog["어떤 한도인지 기준 이름을 입력하세요."] = "Enter a name that identifies this usage limit.";
            catalog["연결 · 설정"] = "Connect · Settings";
            catalog["연결 대기"] = "Waiting for connection";
            catalog["연결 문제 해결 · 연결 해제"] = "Troubleshoot · Disconnect";
            catalog["연결 변경 후 알림 상태를 저장하지 못했습니다. 위젯을 다시 실행해 주세요."] = "Could not save alert state after changing the connection. Restart the widget.";
            catalog["연결 설정됨 · 첫 수신 대기"] = "Connected · Waiting for first reading";
            catalog["연결 설정됨 · 한도 정보 대기"] = "Connected · Waiting for limit data";
            catalog["연결 전"] = "Not connected";
            catalog["연결 취소됨"] = "Connection canceled";
            catalog["연결 해제 · 마지막 수신 기록입니다."] = "Disconnected · Last received reading.";
            catalog["연결 해제"] = "Disconnect";
            catalog["연결 확인 중"] = "Checking connection";
            // Same value as the earlier assignment for this key, so the repeat is harmless.
            catalog["연결 확인 필요"] = "Check connection";
            catalog["연결된 지원 서비스를 함께 표시합니다. 알림·사용 이력·테마 선택을 사용할 수 있습니다."] = "Shows all connected supported services together, with alerts, usage history, and theme selection.";
            catalog["연결을 확인해 주세요."] = "Check your connection.";
            catalog["연결하지 못했습니다"] = "Could not connect";
            catalog["예: 12.50 · 비율과 초기화일은 임의로 계산하지 않습니다."] = "Example: 12.50 · Percentages and reset dates are not estimated.";
            catalog["예: 5시간 한도 / 주간 한도 / 월 포함량"] = "Example: 5-hour limit / Weekly limit / Monthly allowance";
            catalog["예: 사용 중인 모델명 / 일일 요청 한도"] = "Example: Model name / Daily request limit";
            catalog["예산 기준"] = "Based on budget";
            catalog["예시 · "] = "Example · ";
            catalog["예시 · 실제 선불 잔액이 아님"] = "Example · Not your actual prepaid balance";
            catalog["예시 데이터 · 실제 API 호출 없음"] = "Example data · No real API calls";
            // Padded key reached as the optional capture of the CSV-save template, giving the
            // "Example data " prefix.
            catalog["예시 데이터 "] = "Example data ";
            catalog["예시 화면 · 실제 로그인과 이용 권한은 변경하지 않습니다."] = "Example screen · Real sign-in and access are not changed.";
            catalog["예시 화면에는 여러 서비스가 표시됩니다. 실제 Free는 1개만 이용합니다."] = "The preview shows multiple services. Free supports 1 service.";
            catalog["요금제 · Free / Pro"] = "Plans · Free / Pro";
            catalog["요금제 보기 · Pro 결제 출시 예정"] = "View plans · Pro payments coming soon";
            catalog["요금제 안내"] = "Plans";
            catalog["워크스페이스 선택 오류가 나면 로그인 후 터미널에서 higgsfield workspace list를 실행해 표시된 ID를 입력하세요. 비우면 CLI의 기존 선택을 사용합니다."] = "If workspace selection fails, sign in and run higgsfield workspace list in a terminal. Enter one of its IDs. Leave blank to use the CLI\u2019s existing selection.";
            catalog["워크스페이스 선택이 필요하면 고급 설정에 ID를 입력하고 연결을 확인하세요."] = "If a workspace is required, enter its ID in advanced settings and check the connection.";
            catalog["워크스페이스 조회 명령 복사"] = "Copy workspace list command";
            catalog["워크스페이스 ID (선택)"] = "Workspace ID (optional)";
            catalog["워크스페이스 ID 확인"] = "Check workspace ID";
            // Matches only this exact amount text; any other figure has no entry.
            catalog["월 3,000원"] = "KRW 3,000 / month";
            catalog["사이트에서 국내·해외 결제 안내와 구독 상태를 확인할 수 있습니다. 카드 정보는 결제사 화면에서 입력합니다."] = "View domestic and international payment options and your subscription status on the website. Enter card details only on the payment provider's page.";
            catalog["월 포함량 (예시)"] = "Monthly allowance (example)";
            catalog["웹 결제 후 이 창으로 돌아오면 이용 권한을 다시 확인합니다. 반영이 늦으면 ‘이용 권한 다시 확인’을 눌러 주세요."] = "Your access is checked again when you return here after paying online. If it has not updated, select ‘Check access again’.";
            catalog["웹 구독 예시"] = "Website subscription example";
            catalog["웹 구독 크레딧 · 공식 로그인 연결"] = "Website credits · Official sign-in";
            catalog["웹 구독 크레딧 · 예시"] = "Website credits · Example";
            catalog["웹 구독 크레딧 · API 달러 잔액은 별도"] = "Website credits · API USD balance is separate";
            catalog["웹 구독 크레딧을 자동으로 확인합니다. 다른 계정은 다시 로그인해 연결하세요."] = "Checks website subscription credits automatically. Sign in again to connect another account.";
            catalog["웹 구독 크레딧을 확인하고 있습니다."] = "Checking website subscription credits.";
            catalog["웹 구독 크레딧을 확인했습니다. 선택한 서비스는 위젯에서 자동으로 갱신합니다."] = "Website subscription credits checked. The selected service updates automatically in the widget.";
            catalog["웹 크레딧"] = "Website credits";
            catalog["웹만 사용한다면 · 수동으로 기록"] = "Website only? · Record manually";
            catalog["웹에서 구독 관리 ↗"] = "Manage subscription online ↗";
            catalog["웹에서 내 계정 보기 ↗"] = "My account online ↗";
            catalog["웹에서 Pro 결제 안내 · 준비 중 ↗"] = "Pro payment information · Coming soon ↗";
            catalog["위로"] = "Up";
            catalog["위젯 설정"] = "Widget settings";
            catalog["위젯 연결 해제"] = "Disconnect widget";
            catalog["위젯 연결 해제됨"] = "Widget disconnected";
            catalog["위젯 연결됨"] = "Widget connected";
            catalog["위젯 열기"] = "Open widget";
            catalog["위젯 위치가 변경되었습니다"] = "Widget location changed";
            catalog["위젯 표시 순서"] = "Widget service order";
            catalog["위젯을 시작하지 못했습니다. Evvatra-Setup.exe로 다시 설치해 주세요. ZIP 버전은 전체 파일을 다시 압축 해제한 뒤 실행해 주세요."] = "Could not start the widget. Reinstall using Evvatra-Setup.exe. For the ZIP version, extract all files again and retry.";
            catalog["응답 시간이 초과되었습니다. 잠시 후 다시 시도합니다."] = "The request timed out. Trying again shortly.";
            catalog["의 예정된 초기화 시각이 지났습니다. 새로고침하여 실제 잔량을 확인하세요."] = " has passed its scheduled reset time. Refresh to check the actual remaining usage.";
            catalog["이 기간에 확인한 기록이 없습니다."] = "No readings in this period.";
            catalog["이 서비스 연결 가능"] = "This service can be connected";
            catalog["이 서비스는 자동 조회하지 않습니다. 값이 바뀌면 다시 기록하세요."] = "This service is not checked automatically. Record a new value when it changes.";
            catalog["이 있습니다. 다운로드 페이지에서 받아 주세요."] = " is available. Get it from the download page.";
            catalog["이 PC에 설치 · 업데이트"] = "Install · Update on this PC";
            catalog["이 PC에 저장된 모든 서비스의 사용 이력을 지울까요?\n지운 기록은 복구할 수 없습니다. 서비스 연결과 알림 설정은 유지됩니다."] = "Delete usage history for all services on this PC?\nDeleted records cannot be recovered. Connections and alert settings will be preserved.";
            catalog["이 PC에서 로그아웃했습니다. 기존 이력과 연결 정보는 보관합니다."] = "Signed out on this PC. Existing history and connections are preserved.";
            catalog["이 PC에서 확인한 값을 기록합니다. 과거 사용량을 소급해서 가져오지는 않습니다."] = "Records values checked on this PC. Earlier usage is not imported retroactively.";
            catalog["이력 "] = "History ";
            catalog["이력 기록이 꺼져 있습니다. 기존 기록만 표시합니다."] = "History recording is off. Only existing records are shown.";
            catalog["이력 저장 폴더를 열지 못했습니다. 이번 실행의 기록만 표시합니다. 폴더 권한을 확인한 뒤 다시 실행해 주세요."] = "Could not open the history folder. Only this session\u2019s records are shown. Check folder permissions and restart.";
            catalog["이력을 저장하지 못해 종료를 취소했습니다. 저장 공간과 폴더 권한을 확인한 뒤 다시 종료해 주세요."] = "Exit canceled because history could not be saved. Check disk space and folder permissions, then try exiting again.";
            catalog["이메일 인증 후 이용 권한 확인이 필요합니다. "] = "Access must be checked after email verification. ";
            catalog["이메일 인증번호 6자리"] = "6-digit email code";
            catalog["이메일 인증을 마쳤습니다. 현재 이용 권한은 Free입니다."] = "Email verified. Your current plan is Free.";
            catalog["이메일"] = "Email";
            catalog["이메일로 받은 인증번호"] = "Verification code from your email";
            catalog["이미 이 PC의 설치 폴더에서 실행 중입니다. 업데이트하려면 최신 Evvatra-Setup.exe를 실행하세요. ZIP의 Install.cmd도 사용할 수 있습니다. 종료 안내가 나오면 위젯을 트레이에서 종료해 주세요."] = "Already running from the installation folder. To update, run the latest Evvatra-Setup.exe or Install.cmd from the ZIP. If prompted, exit the widget from the system tray.";
            // Exact entry for one full line. The same line with other amounts is not in the
            // catalog, so it is split on " · " and its pieces are handled separately.
            catalog["이번 달 비용 $11.75 · 설정 예산 $50.00"] = "This month: $11.75 \u00b7 Budget: $50.00";
            catalog["이용 권한 다시 확인"] = "Check access again";
            catalog["이용 권한 확인 중"] = "Checking access";
            catalog["이용 권한 확인 지연"] = "Access check delayed";
            catalog["이용 권한을 다시 확인했습니다."] = "Access checked again.";
            catalog["이용 권한을 확인하지 못해 Free로 이용 중입니다. 연결 상태를 확인한 뒤 다시 확인해 주세요."] = "Using Free because access could not be verified. Check your connection and retry.";
            catalog["이용 권한을 확인하지 못했습니다. 연결 상태를 확인해 주세요."] = "Could not verify access. Check your connection.";
            catalog["이용기간이 끝나 Free로 전환됐습니다. 연결 정보와 이력은 보관합니다."] = "Your access expired and the widget switched to Free. Connections and history are preserved.";
            catalog["이전 값"] = "Previous value";
            catalog["이전 수신"] = "Previous reading";
            catalog["이전 수신값 · 새 응답 대기"] = "Previous reading \u00b7 Waiting for a response";
            catalog["이전 실행 위치가 등록되어 있습니다. 저장하면 현재 위치로 갱신합니다."] = "An earlier executable location is registered. Saving updates it to the current location.";
            catalog["이전 위젯 연결을 찾았습니다. ‘Claude Code 연결 복구’를 누르면 현재 위치로 연결하고 이전 설정을 백업합니다."] = "An earlier widget connection was found. Select ‘Repair Claude Code connection’ to use the current location and back up the previous settings.";
            catalog["인증번호 다시 보내기"] = "Resend code";
            catalog["인증번호 보내기"] = "Send verification code";
            catalog["인증번호를 요청하지 못했습니다. 잠시 후 다시 시도해 주세요."] = "Could not request a code. Try again shortly.";
            catalog["인증번호를 요청했습니다. 메일함과 스팸함을 확인해 주세요. 이메일을 바꾸면 새 번호를 요청해야 합니다."] = "Code requested. Check your inbox and spam folder. Request a new code if you change your email address.";
            catalog["인증하고 로그인"] = "Verify and sign in";
            catalog["인증하지 못했습니다. 새 인증번호로 다시 시도해 주세요."] = "Verification failed. Try again with a new code.";
            catalog["일 "] = "d ";
            catalog["일부 갱신 실패"] = "Some updates failed";
            // Sentence-ending fragment mapped to a lone period; matched only on an exact lookup of
            // that text.
            catalog["입니다."] = ".";
            catalog["자동 갱신 간격"] = "Refresh interval";
            catalog["자동 갱신 안 됨"] = "No automatic updates";
            catalog["자동 갱신"] = "Auto refresh";
            catalog["자동 검색에 실패한 경우 higgsfield.exe 또는 hf.exe를 선택하세요."] = "If automatic detection fails, select higgsfield.exe or hf.exe.";
            catalog["자동 수신 연결을 해제했습니다. 보관된 사용 이력은 유지하며, 직접 입력한 기록이 없으면 Pro 위젯에서 숨깁니다."] = "Automatic receiving was disconnected. Saved history is preserved. If there is no manual record, this service is hidden in the Pro widget.";
            catalog["자동 실행 경로를 확인하지 못했습니다."] = "Could not check the startup path.";
            catalog["자동 실행 설정을 복구하지 못했습니다. Windows 시작 프로그램 설정을 확인해 주세요."] = "Could not restore startup settings. Check Windows startup app settings.";
            catalog["자동 조회 · "] = "Automatic check \u00b7 ";
            catalog["자동 조회 "] = "Automatic check every ";
            catalog["자동 조회를 중단했습니다. 공식 CLI의 로그인은 유지됩니다."] = "Automatic checks stopped. The official CLI remains signed in.";
            catalog["작업을 완료하지 못했습니다. 설정과 연결 상태를 확인해 주세요."] = "Could not complete the action. Check your settings and connections.";
            catalog["잔량 "] = "Remaining ";
            catalog["잔량 부족 알림 기준"] = "Low-usage alert threshold";
            catalog["잔량 부족 알림"] = "Low-usage alerts";
            catalog["잔량 부족·초기화 예정 시각을 이 알림으로 알려드립니다. 실제 사용량 변경은 없습니다."] = "These notifications alert you to low remaining usage and scheduled resets. Actual usage was not changed.";
            catalog["잔량 부족"] = "Low remaining usage";
            catalog["잔량 추이"] = "Remaining usage trend";
            catalog["잔량"] = "Remaining";
            catalog["잔액 페이지 ↗"] = "Balance page ↗";
            catalog["잔여량"] = "Remaining";
            catalog["저장 실패"] = "Could not save";
            catalog["저장 폴더가 필요합니다."] = "A storage folder is required.";
            catalog["저장"] = "Save";
            catalog["전체 서비스 미리보기 · 이용 권한 아님"] = "Preview all services · Not actual access";
            catalog["전체 서비스 예시 · Free 이용 권한과 무관"] = "All-service examples · Not actual Free access";
            catalog["점은 확인된 값입니다. 수동 기록, 초기화 시각, 수집 간 공백은 선으로 연결하지 않습니다."] = "Dots show confirmed readings. Manual records, resets, and gaps between readings are not connected by lines.";
            catalog["접기 설정을 저장하지 못했습니다."] = "Could not save collapsed state.";
            catalog["접힘"] = "Collapsed";
            catalog["정보 없음"] = "No information";
            catalog["조회 또는 로그인을 마친 뒤 전환해 주세요."] = "Finish the lookup or sign-in before switching.";
            catalog["조회 중"] = "Checking";
            catalog["조회를 마치거나 취소한 뒤 연결을 해제하세요."] = "Finish or cancel the lookup before disconnecting.";
            catalog["조회하지 못했습니다. 설정과 인터넷 연결을 확인해 주세요."] = "Could not check usage. Check your settings and internet connection.";
            catalog["존재하는 .exe를 선택하거나 경로를 비워 자동 검색하세요."] = "Select an existing .exe, or leave the path blank for automatic detection.";
            catalog["종료"] = "Exit";
            catalog["종료를 준비하고 있습니다. 잠시 기다려 주세요."] = "Preparing to exit. Please wait.";
            catalog["주간 구독 잔여량"] = "Weekly remaining";
            catalog["지금 확인한 값으로 저장"] = "Save the value just checked";
            catalog["지금 확인한 잔액 저장"] = "Save current balance";
            catalog["지원 서비스 등록 무제한\n잔량·초기화 알림 · 30일 이력 · CSV 내보내기\n다크·라이트 테마 선택"] = "Unlimited supported services\nLow-usage and reset alerts · 30-day history · CSV export\nDark and light themes";
            catalog["지원 서비스 등록 무제한\n잔량·초기화 알림 · 하루 평균 소모량 · 소진 예상\n30일 이력 · CSV 내보내기 · 다크·라이트 테마"] = "Unlimited supported services\nBalance and reset alerts · Daily average · Depletion estimate\n30-day history · CSV export · Dark and light themes";
            catalog["지원하지 않는 서비스입니다."] = "Unsupported service.";
            catalog["지출 한도 도달"] = "Spending limit reached";
            catalog["진행 중인 조회가 끝난 뒤 다시 눌러 주세요."] = "Wait for the current lookup to finish, then try again.";
            catalog["초"] = "s";
            catalog["초과"] = "Overage";
            catalog["초기화 시각 (선택 · PC 현지 시간)"] = "Reset time (optional · PC local time)";
            catalog["초기화 시각 경과 · 다음 조회 대기"] = "Reset time passed · Waiting for next check";
            catalog["초기화 시각을 yyyy-MM-dd HH:mm 형식의 유효한 현지 시간으로 입력하세요."] = "Enter a valid local reset time in yyyy-MM-dd HH:mm format.";
            catalog["초기화 예정 시각 알림"] = "Scheduled reset alerts";
            catalog["초기화 예정 시각"] = "Scheduled reset time";
            catalog["초기화 예정: "] = "Scheduled reset: ";
            catalog["초기화까지 "] = "Resets in ";
            catalog["최근 24시간은 상세 기록, 이전 29일은 시간대별 마지막 확인값을 보관합니다. 기록이 많으면 간격을 넓혀 30일 범위를 유지합니다."] = "Keeps detailed records for 24 hours and the last reading per interval for the previous 29 days. Intervals widen when needed to retain 30 days.";
            catalog["최근 24시간은 상세하게, 이전 29일은 시간대별 마지막 값을 이 PC에 보관합니다. 저장량이 많으면 간격을 넓힙니다. 끄면 새 기록을 남기지 않습니다."] = "Keeps detailed records for 24 hours and the last reading per interval for the previous 29 days on this PC. Intervals widen when needed. Turn off to stop recording new readings.";
            catalog["최근 기록 · "] = "Recent records \u00b7 ";
            catalog["최근 기록"] = "Recent records";
            catalog["최근 확인한 Pro 권한을 잠시 유지하며 다시 확인합니다."] = "Keeping recently verified Pro access briefly while checking again.";
            catalog["최신 버전을 사용 중입니다."] = "You are using the latest version.";
            catalog["추가 크레딧 잔액"] = "Additional credit balance";
            catalog["추가 크레딧"] = "Additional credits";
            catalog["취소"] = "Cancel";
            catalog["크레딧 이하"] = " credits or less";
            catalog["크레딧"] = "credits";
            catalog["테마 선택 · Pro 출시 예정"] = "Theme selection · Pro coming soon";
            catalog["테스트 알림을 보내지 못했습니다. Windows 알림 설정을 확인해 주세요."] = "Could not send a test notification. Check Windows notification settings.";
            catalog["트레이로 숨기기"] = "Hide to tray";
            catalog["펼쳐짐"] = "Expanded";
            catalog["포함 사용량 이용 제한 상태"] = "Included usage restricted";
            catalog["표시 설정을 저장하지 못했습니다."] = "Could not save display settings.";
            catalog["표시 순서 "] = "Display order ";
            catalog["필요한 순간만 알려드리고, 확인한 사용량을 보관합니다."] = "Alerts when needed, with a history of confirmed readings.";
            catalog["항목"] = "Metric";
            catalog["항목을 하나 선택하면 잔량 추이를 표시합니다."] = "Select one metric to display its remaining-usage trend.";
            catalog["항상 다른 창 위에 표시"] = "Always on top of other windows";
            catalog["항상 위에 표시"] = "Always on top";
            catalog["현재 버전 "] = "Current version ";
            catalog["현재 이용 중"] = "Currently active";
            catalog["현재 잔액 (USD)"] = "Current balance (USD)";
            catalog["현재 필터의 사용 이력 내보내기"] = "Export history for the current filter";
            catalog["형식: yyyy-MM-dd HH:mm · 비우면 초기화 시각을 표시하지 않습니다."] = "Format: yyyy-MM-dd HH:mm · Leave blank to omit the reset time.";
            catalog["화면 테마"] = "Theme";
            catalog["화면 표시와 자동 갱신을 설정합니다."] = "Configure appearance and automatic refresh.";
            catalog["확인 시각은 이 PC의 현지 시간입니다. CSV에는 현재 필터의 전체 기록을 담습니다."] = "Times use this PC\u2019s local time. CSV exports include all records matching the current filter.";
            catalog["확인 중…"] = "Checking…";
            catalog["확인 중"] = "Checking";
            catalog["확인한 USD 금액을 아래에 입력하고 저장하세요."] = "Enter the verified USD amount below and save.";
            catalog["힉스필드 로그인 후 웹 구독 크레딧을 자동 조회합니다."] = "Sign in to Higgsfield to check website subscription credits automatically.";
            catalog["힉스필드 로그인"] = "Sign in to Higgsfield";
            catalog["Admin API 키 연결 후 월 사용 금액을 표시합니다."] = "Connect an Admin API key to show monthly spending.";
            catalog["AI 서비스 API 키와 사용 이력은 PC에 보관합니다. 회원 서버에서는 계정·이용 권한·구독·결제 상태를 관리합니다."] = "AI service API keys and usage history stay on your PC. The membership server manages account, access, subscription, and payment status.";
            catalog["AI 서비스"] = "AI services";
            catalog["AI Studio에서 모델별 한도를 확인하고 기록하세요."] = "Check per-model limits in AI Studio and record them.";
            catalog["API · 자동 조회"] = "API · Automatic";
            catalog["API 달러 잔액은 새로 저장한 수동 입력값으로만 알립니다. 자동 사용 감지는 지원하지 않습니다."] = "API balance alerts use newly saved manual values only. Automatic usage detection is not supported.";
            catalog["API 연결 서비스에 적용됩니다. Claude Code 수신값과 수동 기록은 각각의 확인 시각을 표시합니다."] = "Applies to connected APIs. Claude Code readings and manual records show their own observation times.";
            catalog["API 콘솔에서 확인한 달러 잔액을 기록하세요. 자동 조회는 지원 준비 중입니다."] = "Record the USD balance shown in the API console. Automatic lookup is not available yet.";
            catalog["API 콘솔의 Billing에서 현재 달러 잔액을 확인하세요."] = "Check the current USD balance in Billing in the API console.";
            catalog["API·Higgsfield 웹 연결 서비스는 자동 조회합니다. Claude Code는 수신 시각, 수동 기록은 기록 시각을 표시합니다. Higgsfield API 잔액은 수동 기록입니다. 각 수치 위에 마우스를 올리면 상세 내용을 볼 수 있습니다."] = "APIs and Higgsfield website connections are checked automatically. Claude Code shows the received time; manual entries show the recorded time. Higgsfield API balance is recorded manually. Hover over a value for details.";
            catalog["Claude 개인 구독"] = "Claude personal subscription";
            catalog["Claude 사용량 페이지를 확인하고 기록하세요."] = "Check the Claude usage page and record the values.";
            catalog["Claude 사용량을 수동 기록하세요."] = "Record Claude usage manually.";
            catalog["Claude 응답 시 갱신"] = "Updates after Claude responses";
            catalog["Claude Code 연결 · API 키 불필요"] = "Connect Claude Code · No API key needed";
            catalog["Claude Code 연결 복구"] = "Repair Claude Code connection";
            catalog["Claude Code 연결"] = "Connect Claude Code";
            catalog["Claude Code를 다시 열고 다음 응답을 받은 뒤 ‘수신 확인’을 누르세요. 계속 비어 있으면 구독 로그인과 아래 ‘연결 문제 해결’을 확인하세요."] = "Restart Claude Code, receive a response, then select \u2018Check received data\u2019. If still empty, check your subscription sign-in and \u2018Troubleshoot connection\u2019 below.";
            catalog["Claude Code를 연결하거나 사용량을 수동 기록하세요."] = "Connect Claude Code or record usage manually.";
            catalog["Claude Code에 구독 계정으로 로그인되어 있어야 합니다."] = "Claude Code must be signed in with a subscription account.";
            catalog["Claude Code에서 새 응답 후 갱신됩니다."] = "Updates after a new Claude Code response.";
            catalog["CLI · 자동 조회"] = "CLI · Automatic";
            catalog["CLI 설치 필요"] = "CLI installation required";
            catalog["CODE · 수신"] = "CODE · Received";
            catalog["CODE 연결"] = "CODE connected";
            catalog["CODE 예시"] = "CODE example";
            catalog["Codex 로그인 대기"] = "Waiting for Codex sign-in";
            catalog["Codex 연결을 확인하고 있습니다."] = "Checking the Codex connection.";
            catalog["CSV 내보내기"] = "Export CSV";
            catalog["CSV 파일 (*.csv)|*.csv"] = "CSV file (*.csv)|*.csv";
            catalog["CSV를 저장하지 못했습니다. 파일이 열려 있으면 닫거나 다른 저장 위치를 선택해 주세요."] = "Could not save the CSV. Close it if it is open, or choose another location.";
            catalog["Cursor 개인 구독"] = "Cursor personal subscription";
            catalog["Free · 로그인 없이 이용"] = "Free · No sign-in needed";
            catalog["Free · 서비스 1 / 1 · "] = "Free · Service 1 / 1 · ";
            catalog["Free 이용 중 · 로그인만으로 Pro가 활성화되지는 않습니다. Pro 결제는 출시 예정입니다."] = "Using Free \u00b7 Signing in alone does not activate Pro. Pro payments are coming soon.";
            catalog["Free는 기본 블랙 화면을 사용합니다. 테마 선택에는 Pro 이용 권한이 필요하며 이전 선택은 보관합니다."] = "Free uses the default black theme. Theme selection requires Pro. Your previous choice is preserved.";
            catalog["Free에서는 서비스 1개를 이용합니다. 위의 ‘이 서비스로 전환’을 먼저 눌러 주세요. 기존 연결과 이력은 보관됩니다."] = "Free supports 1 service. Select \u2018Switch to this service\u2019 above first. Existing connections and history are preserved.";
            catalog["Free에서는 알림·사용 이력·CSV·테마 선택이 잠깁니다. 이전 이력과 설정은 삭제하지 않고 보관합니다."] = "Free does not include alerts, history, CSV export, or theme selection. Earlier history and settings are preserved.";
            catalog["Google 로그인 연결을 준비하고 있습니다."] = "Google sign-in is not configured yet.";
            catalog["이메일 로그인 준비 중"] = "Email sign-in is coming soon";
            catalog["로그인 연결을 준비하고 있습니다. 지금은 로그인 없이 Free를 이용할 수 있습니다."] = "Sign-in is being prepared. You can use Free without signing in.";
            catalog["Google 로그인을 취소했습니다."] = "Google sign-in canceled.";
            catalog["Google 로그인을 완료하지 못했습니다. 다시 시도해 주세요."] = "Could not complete Google sign-in. Please try again.";
            catalog["Google 로그인 취소"] = "Cancel Google sign-in";
            catalog["Google 로그인 후 이용 권한 확인이 필요합니다. "] = "Access must be checked after Google sign-in. ";
            catalog["Google 로그인과 Pro 이용 권한 확인을 마쳤습니다."] = "Signed in with Google and verified Pro access.";
            catalog["Google 로그인에 연결하지 못했습니다. 다시 시도하거나 이메일 인증번호를 이용해 주세요."] = "Could not connect to Google sign-in. Try again or use an email code.";
            catalog["Google 로그인을 마쳤습니다. 현재 이용 권한은 Free입니다."] = "Signed in with Google. Your current plan is Free.";
            catalog["Google 로그인을 취소했습니다. 이메일 인증번호로도 로그인할 수 있습니다."] = "Google sign-in canceled. You can also sign in with an email code.";
            catalog["Google로 계속하기"] = "Continue with Google";
            catalog["Higgsfield 실행 파일 경로"] = "Higgsfield executable path";
            catalog["Higgsfield 연결 확인 중"] = "Checking Higgsfield connection";
            catalog["Higgsfield 워크스페이스 ID"] = "Higgsfield workspace ID";
            catalog["Higgsfield 웹 · 크레딧 기준"] = "Higgsfield website · Credits";
            catalog["Higgsfield 웹 크레딧"] = "Higgsfield website credits";
            catalog["Higgsfield 작업 공간 선택"] = "Select a Higgsfield workspace";
            catalog["Higgsfield 작업 공간을 선택해 주세요. 연결할 작업 공간이 여러 개입니다."] = "Select a Higgsfield workspace. More than one workspace is available.";
            catalog["Higgsfield 작업 공간 목록을 확인하지 못했습니다. 공식 CLI를 업데이트하고 다시 연결해 주세요."] = "Could not read the Higgsfield workspace list. Update the official CLI and reconnect.";
            catalog["Higgsfield 계정에서 조회할 작업 공간을 찾지 못했습니다. 로그인한 계정을 확인하거나 Higgsfield 지원팀에 문의해 주세요."] = "No workspace was found for this Higgsfield account. Check the signed-in account or contact Higgsfield support.";
            catalog["작업 공간이 하나면 자동 연결합니다. 여러 개면 위젯에서 선택하세요."] = "A single workspace connects automatically. If several are available, select one in the widget.";
            catalog["작업 공간 불러오기"] = "Load workspaces";
            catalog["연결할 작업 공간"] = "Workspace to connect";
            catalog["선택한 작업 공간 연결"] = "Connect selected workspace";
            catalog["목록 조회와 선택만으로는 연결 설정이 바뀌지 않습니다. 연결 버튼으로 크레딧을 확인한 뒤 저장합니다."] = "Loading or selecting a workspace does not change your connection. It is saved after the Connect button verifies its credits.";
            catalog["로그인 후 ‘작업 공간 불러오기’로 선택할 수 있습니다. 직접 입력하려면 higgsfield workspace list에 표시된 ID를 사용하세요. 비우면 CLI의 기존 선택 또는 유일한 작업 공간을 사용합니다."] = "After signing in, select \u2018Load workspaces\u2019 to choose one. To enter an ID manually, use an ID from higgsfield workspace list. Leave blank to use the CLI's existing selection or the only available workspace.";
            catalog["브라우저에서 힉스필드 계정으로 로그인하세요. 최대 3분 동안 기다립니다. 작업 공간이 여러 개면 위젯에서 선택할 수 있습니다."] = "Sign in to Higgsfield in your browser. The widget waits up to 3 minutes. If several workspaces are available, you can choose one in the widget.";
            catalog["로그인 완료 · 작업 공간 선택"] = "Signed in · Select a workspace";
            catalog["작업 공간 선택 필요"] = "Select a workspace";
            catalog["작업 공간 선택"] = "Select a workspace";
            catalog["연결할 작업 공간을 선택한 뒤 ‘선택한 작업 공간 연결’을 누르세요. 브라우저에 다시 로그인할 필요는 없습니다."] = "Choose a workspace and select \u2018Connect selected workspace\u2019. You do not need to sign in again in your browser.";
            catalog["연결할 작업 공간을 목록에서 선택하세요."] = "Select a workspace from the list.";
            catalog["작업 공간 조회 중"] = "Loading workspaces";
            catalog["로그인된 계정의 작업 공간 목록을 확인합니다. 브라우저 로그인은 시작하지 않습니다."] = "Loading workspaces for the signed-in account. This does not start browser sign-in.";
            catalog["작업 공간을 불러오지 못했습니다"] = "Could not load workspaces";
            catalog["• 실행 파일을 못 찾으면 CLI 설치 후 위젯을 다시 실행하거나 고급 설정에서 선택하세요.\n• 인증 만료는 ‘힉스필드 로그인’으로 다시 연결하세요.\n• 브라우저가 열리지 않으면 터미널에서 higgsfield auth login을 실행한 뒤 ‘연결 확인’을 누르세요.\n• 작업 공간이 하나면 자동 연결합니다. 여러 개면 ‘작업 공간 불러오기’로 목록에서 선택하세요. ID 직접 입력은 고급 설정에서 가능합니다.\n• 응답 형식 오류는 공식 CLI를 업데이트하세요.\n• 전체 한도·초기화일이 제공되지 않아 잔여 비율과 초기화 알림을 표시하지 않습니다."] = "• If the executable is missing, install the CLI, then restart the widget or select it in advanced settings.\n• If authentication expires, sign in to Higgsfield again.\n• If the browser does not open, run higgsfield auth login in a terminal, then select \u2018Check connection\u2019.\n• A single workspace connects automatically. If several are available, use \u2018Load workspaces\u2019 to choose one. You can enter an ID manually in advanced settings.\n• For response format errors, update the official CLI.\n• Remaining percentages and reset alerts are unavailable because the total limit and reset date are not provided.";
            catalog["Higgsfield 웹"] = "Higgsfield website";
            catalog["Higgsfield API · 달러 기준"] = "Higgsfield API · USD";
            catalog["Higgsfield API · 수동 잔액"] = "Higgsfield API · Manual balance";
            catalog["Higgsfield API 달러 잔액"] = "Higgsfield API USD balance";
            catalog["Evvatra — 미리보기"] = "Evvatra — Preview";
            catalog["Evvatra · 계정"] = "Evvatra · Account";
            catalog["Evvatra · 버전과 업데이트"] = "Evvatra · Version and updates";
            catalog["Evvatra · 사용량 알림 "] = "Evvatra · Usage alerts ";
            catalog["Evvatra · 설치"] = "Evvatra · Installation";
            catalog["Evvatra · 알림 테스트"] = "Evvatra · Test notification";
            catalog["Evvatra · 요금제"] = "Evvatra · Plans";
            catalog["Evvatra · 위젯 설정"] = "Evvatra · Widget settings";
            catalog["Evvatra · AI 사용량"] = "Evvatra · AI usage";
            catalog["Evvatra · AI 서비스"] = "Evvatra · AI services";
            catalog["Evvatra 남은 사용량 미리보기"] = "Evvatra remaining usage preview";
            catalog["Evvatra 남은 사용량"] = "Evvatra remaining usage";
            catalog["Evvatra 배포 파일을 확인하지 못했습니다. 공식 배포 ZIP을 다시 받아 주세요."] = "Could not verify the Evvatra release files. Download the official ZIP again.";
            catalog["Evvatra 배포 파일이 아닙니다. 공식 배포 ZIP을 사용해 주세요."] = "These are not Evvatra release files. Use the official release ZIP.";
            catalog["Pro · 결제 출시 예정"] = "Pro · Payments coming soon";
            catalog["Pro · 지원 서비스 등록 무제한"] = "Pro · Unlimited supported services";
            catalog["Pro · 현재 이용 중"] = "Pro · Currently active";
            catalog["Pro 결제 안내 · 준비 중"] = "Pro payment information · Coming soon";
            catalog["Pro 계정 · 이메일 로그인"] = "Pro account · Email sign-in";
            catalog["Pro 이용 권한 종료"] = "Pro access ended";
            catalog["Pro 이용 권한이 종료되어 Free로 전환되었습니다. 이전 이력과 연결 정보는 보관합니다."] = "Pro access ended and the widget switched to Free. Earlier history and connections are preserved.";
            catalog["Pro 이용 중"] = "Using Pro";
            catalog["Pro 이용기간 종료"] = "Pro access expired";
            catalog["Pro 이용기간이 끝나 Free로 전환되었습니다. 이전 이력과 연결 정보는 보관합니다."] = "Pro access expired and the widget switched to Free. Earlier history and connections are preserved.";
            catalog["Pro는 Google 또는 이메일 로그인 후 서버에서 확인한 이용 권한으로 활성화됩니다. 로그인만으로 Pro가 되지는 않으며 결제는 아직 준비 중입니다. 무제한은 지원 서비스 수 기준이며 같은 서비스의 여러 계정을 뜻하지 않습니다. 각 AI 서비스의 구독·API 비용은 별도입니다."] = "Pro is activated by server-verified access after Google or email sign-in. Signing in alone does not activate Pro, and payments are not available yet. Unlimited means the number of supported services, not multiple accounts for the same service. Each AI service\u2019s subscription and API charges are separate.";
            catalog["USD 이하"] = " USD or less";
            catalog["Windows 로그인 시 자동 실행"] = "Start with Windows";
            catalog["Windows 알림을 표시하지 못했습니다. 위젯의 사용 이력에서 현재 기록을 확인해 주세요."] = "Could not show the Windows notification. View current records in the widget\u2019s usage history.";
            catalog["Windows 자동 실행 등록을 읽지 못했습니다."] = "Could not read Windows startup registration.";
            catalog["Windows에 테스트 알림을 보냈습니다. 보이지 않으면 Windows 알림·방해 금지 설정을 확인해 주세요."] = "Test notification sent to Windows. If it is not visible, check Windows notifications and Do not disturb.";
            // The value puts the English word first; the entry is looked up like any other key.
            catalog["언어 / Language"] = "Language / 언어";
            // Used by the label list in CreateTemplates, so "최근 " followed by a value becomes
            // "Latest " plus the translated value.
            catalog["최근 "] = "Latest ";
            catalog["API 달러 잔액"] = "API USD balance";
            // Replaces the earlier "Auto refresh" value for "자동 조회".
            catalog["자동 조회"] = "Automatic";
            catalog["수신"] = "Received";
            catalog["예시"] = "Example";
            // Final value for "개", replacing " items"; the leading space in the value is kept.
            catalog["개"] = " records";
            // Reassigns the same "credits" value, leaving lookups unchanged.
            catalog["크레딧"] = "credits";
            catalog[" 크레딧"] = " credits";
            catalog["배포 버전"] = "Published version";
            catalog["아직 확인하지 않았습니다."] = "Not checked yet.";
            catalog["확인하지 못했습니다."] = "Could not check.";
            catalog["현재 버전이 공개 배포 버전보다 최신입니다."] = "Your current version is newer than the public release.";
            catalog["배포 정보를 가져오지 못했습니다. 인터넷 연결을 확인하거나 다운로드 페이지에서 직접 확인하세요."] = "Could not load release information. Check your internet connection or visit the download page.";
            catalog["추가 설치 옵션"] = "Additional installation options";
            catalog["연결 재시도 대기"] = "Waiting to retry connection";
            catalog["연결 오류가 반복되면 조회 간격을 늘립니다. 서비스의 요청 제한 시간이 지나면 다시 확인합니다."] = "Repeated connection errors increase the retry interval. Checks resume after the service's request limit expires.";
            catalog["백업 위치를 선택해 주세요."] = "Choose a backup location.";
            catalog["기존 이력 파일과 다른 위치를 선택해 주세요."] = "Choose a location other than the existing history file.";
            catalog["Evvatra · 놓친 초기화 안내"] = "Evvatra · Missed reset schedules";
            catalog["전체 알림은 사용 이력에서 확인하세요."] = "View all notices in Usage history.";
            catalog["최근 알림"] = "Recent notices";
            catalog["모든 서비스의 최근 30일 알림을 최대 100개 보관합니다. Windows에서 실제로 표시되었는지는 확인할 수 없습니다."] = "Keeps up to 100 notices from all services for 30 days. Whether Windows actually displayed them cannot be confirmed.";
            catalog["알림 기록 지우기"] = "Clear notice history";
            catalog["알림 기록을 지울까요? 사용 이력과 알림 설정은 유지됩니다."] = "Clear notice history? Usage history and notification settings are kept.";
            catalog["알림 기록 삭제를 저장하지 못했습니다. 저장 공간과 폴더 권한을 확인해 주세요."] = "Could not save the notice-history deletion. Check available storage and folder permissions.";
            catalog["아직 알림 기록이 없습니다."] = "No notices yet.";
            catalog["늦게 확인한 초기화 일정"] = "Missed reset schedule";
            catalog["알림 확인 시각"] = "Notice time";
            catalog["예정 시각"] = "Scheduled time";
            catalog["절전·종료 중 놓친 일정은 다시 실행할 때 한 번에 안내합니다. 이미 알고 있던 최근 30일 일정만 대상으로 합니다."] = "After sleep or restart, missed schedules are grouped into one notice. Only previously known schedules from the past 30 days are included.";
            catalog["최근 알림 보기"] = "View recent notices";
            catalog["종료 전 이력 백업"] = "Back up history before exiting";
            catalog["이력 백업 (*.json)|*.json"] = "History backup (*.json)|*.json";
            catalog["백업을 저장하지 못했습니다. 다른 저장 위치를 선택하거나 기존 파일의 사용 여부를 확인해 주세요."] = "Could not save the backup. Choose another location or check whether the file is in use.";
            catalog["이력 저장 확인"] = "History save recovery";
            catalog["이력을 저장하지 못했습니다"] = "Could not save history";
            catalog["저장 공간이나 폴더 권한을 확인해 주세요. 이전에 저장한 파일은 유지됩니다."] = "Check available storage and folder permissions. Your previously saved file is kept.";
            catalog["저장 폴더를 열지 못해 이번 실행의 기록을 메모리에만 보관하고 있습니다. 종료 전에 다른 위치에 백업할 수 있습니다."] = "The history folder could not be opened, so this session's records are only in memory. You can back them up elsewhere before exiting.";
            catalog["저장 다시 시도"] = "Retry saving";
            catalog["문제를 해결했다면 현재 기록을 다시 저장합니다."] = "Try saving the current records again after fixing the issue.";
            catalog["다른 위치에 백업 후 종료"] = "Back up elsewhere and exit";
            catalog["현재 이력·알림 기록·설정을 JSON 파일로 보관합니다. API 키와 계정 정보는 포함하지 않습니다."] = "Save current usage history, notices and settings to a JSON file. API keys and account details are excluded.";
            catalog["저장하지 않고 종료"] = "Exit without saving";
            catalog["아직 저장되지 않은 이력·알림 기록·설정은 사라집니다. 기존 저장 파일은 유지됩니다. 종료할까요?"] = "Unsaved history, notices and settings will be lost. Your previously saved file is kept. Exit?";
            catalog["이번 실행에서 아직 저장하지 못한 변경만 포기합니다."] = "Discard only the changes from this session that have not been saved.";
            catalog["종료 취소"] = "Cancel exit";
            catalog["Free에서는 서비스 1개를 이용합니다. 아래에서 연결 또는 기록 저장에 성공하면 전환합니다. 실패하면 기존 서비스와 이력을 유지합니다."] = "Free includes one service. A successful connection or saved usage record below switches your selection. If it fails, your current service and history are kept.";
            catalog["먼저 아래에서 연결하거나 사용량을 기록해 주세요. 기존 서비스는 계속 이용할 수 있습니다."] = "Connect or record usage below first. Your current service remains available.";
            catalog["연결 확인 후 이 서비스로 전환"] = "Check connection and switch to this service";
            catalog["연결을 확인하고 있습니다. 완료 전까지 기존 선택을 유지합니다."] = "Checking the connection. Your current selection is kept until verification succeeds.";
            catalog["연결을 확인하고 전환했습니다. 이전 연결과 이력은 보관됩니다."] = "Connection verified and service switched. Your previous connection and history are kept.";
            catalog["기존 서비스 선택은 유지했습니다. 아래에서 연결을 확인해 주세요."] = "Your current service selection was kept. Check the connection below.";
            catalog["전환은 저장했습니다. 위젯을 다시 열어 확인해 주세요."] = "The service selection was saved. Reopen the widget to check it.";
            catalog["연결 저장 완료 · 전환 확인 필요"] = "Connection saved \u00b7 Check service selection";
            catalog["연결 정보는 저장했습니다. 기존 서비스 선택은 유지되며, 위의 전환 버튼으로 다시 시도할 수 있습니다."] = "Your connection was saved. Your previous service selection is kept; use the switch button above to try again.";
            catalog["설치 확인 → 로그인 확인 → 사용량 확인"] = "Check installation \u2192 Check sign-in \u2192 Check usage";
            catalog["Codex가 설치되어 있는지 먼저 확인합니다. 없으면 설치 안내를 따라 설치하세요."] = "First, check whether Codex is installed. If it is missing, follow the installation guide.";
            catalog["설치 후 ‘연결 확인’을 누르세요. 로그인이 필요하면 브라우저에서 로그인합니다."] = "After installing, select Check connection. Sign in through your browser if needed.";
            catalog["사용량 확인에 성공하면 연결하며, Free의 기존 서비스도 그때 전환합니다."] = "The connection is completed once usage is verified. Free switches services only at that point.";
            catalog["Codex 설치 방법 보기"] = "How to install Codex";
            catalog["브라우저 다시 열기"] = "Reopen browser";
            catalog["로그인 주소 복사"] = "Copy sign-in link";
            catalog["브라우저를 열지 못했습니다"] = "Could not open the browser";
            catalog["다시 열거나 로그인 주소를 복사해 브라우저에 붙여 넣으세요. 로그인 대기는 계속됩니다."] = "Reopen the browser, or copy the sign-in link and paste it into your browser. Sign-in is still waiting.";
            catalog["로그인 주소를 복사했습니다"] = "Sign-in link copied";
            catalog["브라우저 주소창에 붙여 넣어 로그인하세요. 이 주소를 다른 사람에게 공유하지 마세요."] = "Paste it into your browser's address bar to sign in. Do not share this link with anyone else.";
            catalog["주소를 복사하지 못했습니다"] = "Could not copy the link";
            catalog["잠시 후 다시 누르거나 브라우저 다시 열기를 이용하세요."] = "Try again shortly, or select Reopen browser.";
            catalog["설치 다시 확인"] = "Check installation again";
            catalog["설치 확인 완료 · 연결 준비"] = "Installation found \u00b7 Ready to connect";
            catalog["연결 확인을 눌러 로그인과 사용량을 확인하세요. 처음 연결한다면 브라우저로 로그인하세요."] = "Select Check connection to verify sign-in and usage. For your first connection, sign in through your browser.";
            catalog["로그인 준비 중"] = "Preparing sign-in";
            catalog["Codex를 실행하고 로그인 주소를 준비합니다. 브라우저가 열릴 때까지 잠시 기다려 주세요."] = "Starting Codex and preparing a sign-in link. Please wait for the browser to open.";
            catalog["사용량 수신 대기"] = "Waiting for usage data";
            // Iterates over a snapshot copy, because adding keys to the dictionary while
            // enumerating it directly would throw InvalidOperationException. Only keys assigned
            // above this point are examined.
            foreach (KeyValuePair<string, string> pair in new List<KeyValuePair<string, string>>(catalog))
            {
                // Trim removes all outer whitespace, including line breaks: "\n외 " becomes "외",
                // and " 기록 기준 이름" becomes "기록 기준 이름".
                string korean = pair.Key.Trim();
                // A trimmed copy is added only when it is non-empty and not already a key, so
                // explicit entries are never overwritten. The value is trimmed too: " 기록 기준 이름"
                // adds "기록 기준 이름" with "recorded metric name".
                if (korean.Length > 0 && !catalog.ContainsKey(korean))
                    catalog[korean] = pair.Value.Trim();
            }
            // Assigned after the trim pass, so no trimmed copies are made for these entries. None
            // of them has outer whitespace, so nothing would be copied anyway.
            catalog["연결 환경"] = "Connection environment";
            catalog["다시 검색"] = "Scan again";
            catalog["Windows 또는 WSL 배포판을 선택하고 연결을 확인하세요."] = "Choose Windows or a WSL distribution, then check the connection.";
            catalog["Windows에 설치된 프로그램과 로그인 정보를 사용합니다."] = "Uses programs and sign-ins installed on Windows.";
            catalog["저장된 WSL 환경입니다. 다시 검색하거나 연결을 확인하세요."] = "This is your saved WSL environment. Scan again or check the connection.";
            catalog["배포판을 확인하지 못했습니다. WSL에서 배포판을 한 번 실행한 뒤 다시 검색하세요."] = "Could not check this distribution. Open it in WSL, then scan again.";
            catalog["선택한 배포판에 프로그램을 설치한 뒤 다시 검색하세요."] = "Install the program in the selected distribution, then scan again.";
            catalog["프로그램을 찾았습니다. 선택한 배포판의 기본 사용자로 연결합니다."] = "Program found. Connects as the selected distribution's default user.";
            catalog["WSL 배포판 검색 중… 잠시 기다려 주세요."] = "Scanning WSL distributions… Please wait.";
            catalog["사용 가능한 WSL 배포판이 없습니다. Windows 연결을 사용할 수 있습니다."] = "No WSL distributions available. You can connect on Windows.";
            catalog["WSL을 검색하지 못했습니다. 배포판 실행 상태를 확인하고 다시 검색하세요."] = "Could not scan WSL. Check that your distributions can start, then scan again.";
            catalog["연결 환경 선택됨"] = "Environment selected";
            catalog["연결 확인에 성공하면 선택한 환경으로 전환합니다. 기존 연결은 그때까지 유지됩니다."] = "The environment changes after a successful connection check. Your current connection stays active until then.";
            catalog["연결 또는 수신 확인에 성공하면 선택한 환경으로 전환합니다."] = "The environment changes after a successful connection or usage check.";
            catalog["선택한 환경의 Claude Code 연결을 설정합니다."] = "Setting up Claude Code in the selected environment.";
            catalog["WSL은 배포판 기본 사용자의 설정에 연결합니다. Windows 프로그램 실행(interop)이 허용되어 있어야 합니다."] = "WSL uses the distribution's default user settings. Windows program execution (interop) must be enabled.";
            catalog["WSL 연결을 확인해 주세요"] = "Check your WSL connection";
            catalog["WSL에 Codex를 설치해 주세요"] = "Install Codex in WSL";
            catalog["WSL 안내 열기"] = "Open WSL guide";
            catalog["WSL Claude Code 연결을 확인해 주세요"] = "Check your WSL Claude Code connection";
            catalog["선택한 WSL 배포판의 기존 상태 표시줄은 변경하지 않았습니다. Claude Code의 상태 표시줄 설정을 확인한 뒤 다시 연결해 주세요."] = "The selected distribution's existing status line was left unchanged. Check its Claude Code status line settings, then connect again.";
            catalog["선택한 WSL 배포판을 확인하지 못했습니다. WSL을 실행한 뒤 다시 확인해 주세요."] = "Could not check the selected WSL distribution. Start WSL, then try again.";
            catalog["선택한 WSL 배포판에 Claude Code를 설치한 뒤 다시 연결해 주세요."] = "Install Claude Code in the selected WSL distribution, then connect again.";
            catalog["WSL Claude 설정이 심볼릭 링크여서 자동으로 변경하지 않았습니다."] = "The WSL Claude settings file is a symbolic link and was left unchanged.";
            catalog["설정 파일이 링크여서 자동으로 변경하지 않았습니다."] = "The settings file is a link and was left unchanged.";
            catalog["WSL Claude 설정에 접근하지 못했습니다. 배포판과 파일 권한을 확인해 주세요."] = "Could not access WSL Claude settings. Check the distribution and file permissions.";
            catalog["WSL에서 Windows 앱을 실행할 수 없습니다. WSL 상호 운용성을 켠 뒤 다시 연결해 주세요."] = "WSL cannot run Windows apps. Enable WSL interoperability, then connect again.";
            catalog["WSL 배포판을 실행할 수 없습니다. Windows 터미널에서 해당 배포판이 정상적으로 열리는지 확인한 뒤 다시 탐색해 주세요."] = "Could not start the WSL distribution. Open it in Windows Terminal, then scan again.";
            catalog["WSL을 찾지 못했습니다. WSL과 Linux 배포판을 설치한 뒤 다시 탐색해 주세요."] = "WSL was not found. Install WSL and a Linux distribution, then scan again.";
            catalog["선택한 WSL 배포판을 찾지 못했습니다. WSL 다시 탐색을 누르고 설치된 배포판을 선택해 주세요."] = "The selected WSL distribution was not found. Scan again and select an installed distribution.";
            catalog["WSL 응답 시간이 초과되었습니다. 해당 배포판을 Windows 터미널에서 한 번 연 뒤 다시 시도해 주세요."] = "WSL timed out. Open the distribution in Windows Terminal, then try again.";
            catalog["WSL 연결 정보를 읽지 못했습니다. 해당 배포판과 설치된 프로그램을 확인한 뒤 다시 탐색해 주세요."] = "Could not read WSL connection details. Check the distribution and its programs, then scan again.";
            catalog["선택한 WSL 배포판에서 Codex CLI를 찾지 못했습니다. 해당 배포판에 Codex를 설치한 뒤 WSL 다시 탐색을 눌러 주세요."] = "Codex CLI was not found in this distribution. Install Codex there, then scan again.";
            {
                // Six labels whose arrow-suffixed forms are derived below. Each label must already
                // be a key, or the indexer read throws KeyNotFoundException during type
                // initialisation.
                string[] labels = { "상태 표시줄 안내 열기", "Claude Code 안내 열기", "Admin 키 설정 열기", "API 키 설정 열기", "API 키 권한 설정 열기", "Codex 업데이트 안내 열기" };
                // The arrow variant is built from the current English value, so "API 키 설정 열기 ↗"
                // becomes "Open API key settings ↗" and follows any change to the base entry.
                foreach (string label in labels) catalog[label + " ↗"] = catalog[label] + " ↗";
                // Assignments in this block overwrite earlier values for the same keys, such as
                // "설정" and "Evvatra 로그인 …".
                catalog["연결과 기능"] = "Connections and features";
                // Plain indexer assignment, so if the key was set earlier, this later value
                // replaces it.
                catalog["설정"] = "Settings";
                catalog["연결과 표시 방법을 관리하세요."] = "Manage your connections and display preferences.";
                catalog["연결된 지원 서비스"] = "Connected supported services";
                catalog["무료 이용 안내"] = "Free access";
                catalog["모든 기능 무료"] = "All features free";
                catalog["전체 서비스 미리보기"] = "All-services preview";
                catalog["지원 서비스 등록 무제한"] = "Unlimited supported services";
                catalog["Evvatra 로그인 없이 모든 기능을 무료로 이용합니다."] = "Use every feature free without a Evvatra account.";
                catalog["Evvatra 로그인 없이 모든 기능을 무료로 이용합니다. 각 AI 서비스의 연결은 별도로 필요합니다."] = "Use every feature free without a Evvatra account. Connect each AI service separately.";
                catalog["Evvatra 회원가입이나 로그인 없이 이용할 수 있습니다."] = "No Evvatra account or sign-in is required.";
                catalog["연결 정보, 설정과 사용 이력은 이 PC에 보관합니다."] = "Your connections, settings and usage history are stored on this PC.";
                catalog["사이트에서 무료 이용 안내 보기 ↗"] = "Learn about free access on our website ↗";
                catalog["사용량 확인에 성공하면 연결합니다. 기존 서비스 연결과 이력은 유지됩니다."] = "The service connects once usage is verified. Existing connections and history are kept.";
                catalog["자동 수신 연결을 해제했습니다. 보관된 사용 이력은 유지하며, 직접 입력한 기록이 없으면 위젯에서 숨깁니다."] = "Automatic reception is disconnected. Saved history is kept, and the service is hidden from the widget if there is no manual reading.";
                catalog["Claude 기록에 접근하지 못했습니다"] = "Could not access Claude records";
                catalog["Claude 수신 데이터를 확인해 주세요"] = "Check the received Claude data";
                catalog["Claude 연결 명령 실행을 확인하지 못했습니다"] = "Could not verify the Claude connection command";
                catalog["Evvatra 데이터 폴더의 쓰기 권한과 보안 프로그램의 차단 기록을 확인해 주세요. 기존 사용량은 유지했습니다."] = "Check write permissions for the Evvatra data folder and security software detection logs. Existing usage data was preserved.";
                catalog["Claude에서 전달된 데이터 형식을 처리하지 못했습니다. Claude Code를 업데이트한 뒤 다음 응답에서 다시 확인해 주세요."] = "Could not process the data received from Claude. Update Claude Code and check after the next response.";
                catalog["연결 명령이 제한 시간 안에 응답하지 않았습니다. 보안 프로그램의 차단 기록과 PowerShell 실행 정책을 확인해 주세요."] = "The connection command did not respond within the time limit. Check security software detection logs and PowerShell execution policies.";
                catalog["연결 명령을 시작하지 못했거나 정상 응답을 받지 못했습니다. 설치 파일 누락, 실행 권한 또는 보안 프로그램 차단 여부를 확인해 주세요. 백신 차단으로 확정된 것은 아닙니다."] = "The connection command could not start or did not respond correctly. Check for missing installed files, execution permissions or security software blocking. Antivirus blocking has not been confirmed.";
                catalog["실행 확인 성공은 Claude의 실제 데이터 수신이나 백신 허용을 보장하지 않습니다. 차단 팝업이 보이면 보안 프로그램의 진단 로그를 확인하세요. 보호 기능을 끄거나 예외를 등록하지 마세요."] = "A successful execution check does not guarantee data receipt from Claude or antivirus approval. If a blocking alert appears, check your security software detection logs. Do not disable protection or add exclusions.";
            }
            // After this returns, nothing in this class adds entries; CreateTemplates only reads
            // the finished dictionary.
            return catalog;
        }
    }
}
