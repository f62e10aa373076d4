/*
 * Turns raw CPU test results into display rows that carry a status (Ok, Info, Warn or Bad) and
 * Korean text, and sometimes a short reason used in an overall verdict. Accuracy groups
 * per-logical-CPU error counts by operation kind and physical core, then guesses a cause from how
 * the errors are spread. Microcode, PowerPlan, Compare and Background each judge one input and
 * return null when there is nothing to show. Sweep compares single-core rates within each
 * efficiency class. Thermal reduces one-second samples taken after Warmup into clock,
 * performance-retention and temperature rows, keeping the most severe finding. The class holds no
 * mutable state, only the constants Warmup, RaptorFix and PowerSaver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;


namespace PcCheck
{
    static class CpuJudge
    {
        /// <summary>
        /// Thermal filters with Sec &gt; Warmup, so a sample stamped exactly 3.0 s is also dropped,
        /// while the detail table still lists every sample.
        /// </summary>
        public const double Warmup = 3.0; // 이 초 이후 샘플만 판정
        // 인텔 13·14세대(family 6, model 0xB7) 열화 방지 마이크로코드 버전
        public const uint RaptorFix = 0x12F;

        #region 테스트 부하

        /// <summary>
        /// 계산 정확도 판정·화면 표시 문구
        /// </summary>
        /// <param name="coreOf">논리 CPU별 물리 코어 (하이퍼스레딩 구분 표시용)</param>

        public static CpuAccuracy Accuracy(string g, int[] errs, int n, int[] coreOf, bool pinned, int sharedMB, string ran, bool refBad, string refNote, string firstError, bool stopped, int[] phaseErr = null)
        {
            // errs is a flat array of n logical CPUs times five operation kinds, where the count
            // for CPU i and kind k is at index i*5+k.
            var r = new CpuAccuracy();
            int sum = errs.Sum();
            string checks = "정수·실수·압축·캐시" + (sharedMB > 0 ? "·공유 메모리 " + sharedMB + "MB" : "");
            // A clean run with no reference-value note returns at once, and a run stopped early
            // shows as Info rather than Ok.
            if (sum == 0 && refNote == null)
            {
                r.Row = new Row(g, "  계산 정확도", "오류 없음 — " + checks + " (" + ran + ")", stopped ? St.Info : St.Ok);
                return r;
            }
            // 종류별 총건수
            int[] perKind = new int[5];
            // Totals per kind across all CPUs. For example, with n=2 and errs {0,1,0,0,0,
            // 0,2,0,0,0}, perKind[1] becomes 3.
            for (int i = 0; i < n; i++) for (int k = 0; k < 5; k++) perKind[k] += errs[i * 5 + k];
            // Lists only the kinds with nonzero counts, each with its name from
            // CpuWorkloads.Names.
            Func<int[], string> describe = cnt => string.Join(", ", Enumerable.Range(0, 5).Where(k => cnt[k] > 0).Select(k => CpuWorkloads.Names[k] + " " + cnt[k] + "건"));

            // 물리 코어별 합산
            var perCore = new SortedDictionary<int, int[]>();
            var logicals = new SortedDictionary<int, List<int>>(); // 코어 → 속한 논리 CPU
            // Errors can be attributed to cores only when threads were pinned. Without coreOf,
            // each logical CPU is treated as its own core.
            if (pinned)
            {
                for (int i = 0; i < n; i++)
                {
                    int ci = 0; for (int k = 0; k < 5; k++) ci += errs[i * 5 + k];
                    if (ci == 0) continue;
                    int core = coreOf != null ? coreOf[i] : i;
                    // Creates the count array and the logical-CPU list together on first sight, so
                    // coreLabel can later index logicals by any key in perCore.
                    if (!perCore.ContainsKey(core)) { perCore[core] = new int[5]; logicals[core] = new List<int>(); }
                    for (int k = 0; k < 5; k++) perCore[core][k] += errs[i * 5 + k];
                    logicals[core].Add(i);
                }
            }
            // 표시용: 코어 번호와 그 코어에 속한 논리 CPU
            Func<int, string> coreLabel = c => coreOf == null ? "논리 CPU " + c : "코어 " + c + "(논리 CPU " + string.Join("·", logicals[c]) + ")";
            // A short core label used in Reason, without the logical-CPU list.
            Func<int, string> coreShort = c => coreOf != null ? "코어 " + c : "논리 CPU " + c;
            var parts = new List<string>();
            // When only refNote triggered the error path (sum is 0), parts stays empty and the
            // text begins with refNote.
            if (pinned) foreach (var kv in perCore) parts.Add(coreLabel(kv.Key) + ": " + describe(kv.Value));
            else if (sum > 0) parts.Add(describe(perKind) + " (코어 고정이 안 돼 어느 코어인지 알 수 없음)");

            string why;
            // The first matching rule wins. Index 4 is the shared-memory kind, and phaseErr holds
            // single-core, all-core and load-cycling counts at indices 0, 1 and 2. For example,
            // with sum 3 and phaseErr[0] 3, the boost-voltage message is chosen.
            if (sum > 0 && perKind[4] == sum) why = "공유 메모리 연산만 틀림: RAM·메모리 컨트롤러 의심 — 메모리 테스트 권장";
            else if (sum > 0 && phaseErr != null && phaseErr[0] == sum) why = "한 코어 최고 부스트에서만 틀림: 고클럭 전압 부족·CPU 열화(인텔 13·14세대 등) 의심 — BIOS 업데이트 후 재시험";
            else if (sum > 0 && phaseErr != null && phaseErr[2] == sum) why = "부하가 급변할 때만 틀림: 메인보드 전원부(VRM)·파워·전압 불안정 의심";
            else if (pinned && perCore.Count == 1) why = "한 코어에서만 틀림: 그 코어 불량(열화)·오버클럭·언더볼트 의심";
            else why = "과열·전원(전압) 불안정·오버클럭·CPU 불량 의심";
            string text = (sum > 0 ? "계산 오류 " + sum + "건 — " + string.Join(" / ", parts) : "")
                        + (refNote != null ? (sum > 0 ? " · " : "") + refNote + (refBad ? " (다수결로도 못 정해 일부 연산 판정 불가)" : "") : "")
                        + " — " + why + " (" + ran + ")"
                        + (firstError != null ? " · " + firstError : "");
            // Reaching this point means errors or a reference mismatch were found, so the row is
            // always Bad.
            r.Row = new Row(g, "  계산 정확도", text, St.Bad);
            // With no computation errors, the reason is the reference-value disagreement between
            // cores.
            r.Reason = sum > 0 ? "계산 오류 " + sum + "건" + (pinned && perCore.Count > 0 ? " (" + string.Join("·", perCore.Keys.Select(coreShort)) + ")" : "") : "기준값 계산에서 코어마다 결과가 다름";

            // 상세 — 논리 CPU별·종류별 건수
            var sb = new StringBuilder();
            sb.AppendLine("CPU 계산 오류 — 논리 CPU별·연산별 건수 (0은 생략)");
            sb.AppendLine();
            // The detail text lists every logical CPU that has errors, whether or not threads were
            // pinned.
            for (int i = 0; i < n; i++)
            {
                int[] cnt = Enumerable.Range(0, 5).Select(k => errs[i * 5 + k]).ToArray();
                if (cnt.Sum() > 0)
                    sb.AppendLine("논리 CPU " + i + (coreOf != null ? " (코어 " + coreOf[i] + ")" : "") + ": " + describe(cnt));
            }
            if (phaseErr != null) sb.AppendLine().AppendLine("단계별: 한 코어씩 " + phaseErr[0] + "건 · 모든 코어 " + phaseErr[1] + "건 · 부하 반복 " + phaseErr[2] + "건");
            if (refNote != null) sb.AppendLine().AppendLine(refNote);
            if (firstError != null) sb.AppendLine().AppendLine("첫 예외: " + firstError);
            r.Row.Details = sb.ToString();
            return r;
        }


        #endregion

        #region 마이크로코드

        /// <summary>
        /// A revision of 0 means the microcode is unknown, so no row is produced.
        /// </summary>
        public static Row Microcode(string g, string cpuName, string identifier, uint rev)
        {
            if (rev == 0) return null;
            string hex = "0x" + rev.ToString("X");
            // Family and model are parsed as decimal digits from the identifier, so "Family 6
            // Model 183" matches the hex constants below.
            var fm = Regex.Match(identifier ?? "", @"Family (\d+) Model (\d+)");
            bool intel = (identifier ?? "").StartsWith("Intel", StringComparison.OrdinalIgnoreCase) || (cpuName ?? "").IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0;
            // A missing or unparsable identifier gives family and model 0, which never matches the
            // Intel branches.
            int fam = fm.Success ? int.Parse(fm.Groups[1].Value) : 0, model = fm.Success ? int.Parse(fm.Groups[2].Value) : 0;
            // 노트북 CPU(모델 번호 뒤 H·HX 접미)는 데스크톱용 기준을 적용하지 않음
            bool mobile = Regex.IsMatch(cpuName ?? "", @"\d{4,5}H[X]?\b", RegexOptions.IgnoreCase);
            // 모델명이 13·14세대인지
            bool gen1314 = Regex.IsMatch(cpuName ?? "", @"\b1[34]th Gen\b|\bi[3579]-1[34]\d{3}", RegexOptions.IgnoreCase);
            // Desktop parts of model 0xB7 are judged by revision. This branch does not need the
            // name to match gen1314.
            if (intel && fam == 0x06 && model == 0xB7 && !mobile)
            {
                return rev >= RaptorFix
                    ? new Row(g, "마이크로코드", hex + " — 인텔 13·14세대 열화 방지 업데이트 적용됨", St.Ok)
                    : new Row(g, "마이크로코드", hex + " — 인텔 13·14세대 열화 방지 업데이트(0x" + RaptorFix.ToString("X") + ") 이전: 메인보드 BIOS를 최신으로 업데이트하세요 (오래 쓰면 불안정해질 수 있음)", St.Warn);
            }
            // The only model 0xB7 parts that reach this check are mobile ones, since desktop 0xB7
            // has already returned. Model 0xBF also needs a 13th or 14th generation name.
            if (intel && fam == 0x06 && (model == 0xB7 || model == 0xBF) && gen1314)
                return new Row(g, "마이크로코드", hex + " — 13·14세대: BIOS를 최신으로 유지 권장 (이 모델은 기준 버전을 판정하지 않음)", St.Info);
            return new Row(g, "마이크로코드", hex, St.Info);
        }

        #endregion

        #region 전원 옵션

        /// <summary>
        /// PowerPlan compares the active scheme GUID against this one.
        /// </summary>
        public static readonly Guid PowerSaver = new Guid("a1841308-3541-4fab-bc81-f71556f20b4a");

        /// <param name="dcMax">배터리 사용 시 최대 프로세서 상태. 모르면 -1</param>
        public static Row PowerPlan(string g, Guid scheme, string name, int acMax, int dcMax, bool hasBattery)
        {
            // Nothing is shown when neither the plan name nor the AC maximum is known.
            if (string.IsNullOrEmpty(name) && acMax < 0) return null;
            string text = string.IsNullOrEmpty(name) ? "(이름 모름)" : name;
            // The battery value appears only on machines with a battery when it is known and
            // differs from the AC value.
            if (acMax >= 0) text += " · 최대 프로세서 상태 " + acMax + "%" + (hasBattery && dcMax >= 0 && dcMax != acMax ? " (배터리 " + dcMax + "%)" : "");
            St st = St.Ok;
            // A capped maximum is checked before the power-saver case, so a power-saver plan at
            // 80% shows only the Warn text.
            if (acMax >= 0 && acMax < 100)
            {
                st = St.Warn;
                text += " — 최대 프로세서 상태가 100% 미만이라 터보·최고 클럭이 막힘: 전원 옵션 → 고급 설정 → 프로세서 전원 관리에서 100%로";
            }
            else if (scheme == PowerSaver)
            {
                st = St.Info;
                text += " — 절전 모드라 성능이 낮게 나올 수 있음 (점검·테스트 때는 균형 조정 이상 권장)";
            }
            return new Row(g, "전원 관리 옵션", text, st);
        }

        #endregion

        #region 같은 모델 비교

        /// <summary>같은 모델 비교. reason에는 이 줄이 단독 원인일 때만 "성능 낮음" 판정에 넣을 문구가 담김.</summary>
        public static Row Compare(string g, long score, int secs, string json, out string reason)
        {
            // CPU wording with soft set to false, so a very slow result can become Warn and fill
            // reason.
            return Compare(g, score, secs, json, "같은 CPU", "CPU", "서멀·쿨러·전원 설정·메모리 구성(싱글 채널·낮은 클럭)·백그라운드 프로그램 확인", "메모리 구성·전원 설정 차이일 수 있음", false, out reason);
        }

        public static Row Compare(string g, long score, int secs, string json, string what, string whose, string slowHint, string mildHint, bool soft, out string reason)
        {
            reason = null;
            // Missing JSON or a non-positive score yields no row and a null reason.
            if (string.IsNullOrEmpty(json) || score <= 0) return null;
            Dictionary<string, object> d;
            object ok;
            // Malformed JSON is swallowed and treated like no data.
            try { d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json); }
            catch { return null; }
            // The server reply counts only when "ok" is the boolean true.
            if (d == null || !d.TryGetValue("ok", out ok) || !(ok is bool) || !(bool)ok) return null;
            Func<string, double> num = k =>
            {
                // A missing or null key reads as NaN, which the checks below treat as unknown.
                object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToDouble(v) : double.NaN;
            };
            double count = num("count"), median = num("median");
            string window = secs + "초 테스트 기준";
            // Fewer than three other PCs, or a median that is NaN or not positive, gives an
            // informational row instead of a ratio.
            if (double.IsNaN(count) || count < 3 || !(median > 0))
                return new Row(g, "  같은 모델 비교", "아직 비교할 기록이 적음 (다른 PC " + (double.IsNaN(count) ? 0 : count).ToString("0") + "대, " + window + ") — 같은 " + whose + "의 결과가 서버에 쌓일수록 정확해짐", St.Info);
            // For example, a score of 6000 against a median of 10000 gives 0.60, shown as "60%",
            // which falls under the 0.70 cutoff.
            double ratio = score / median;
            // The middle-half range is shown only when both quartiles are positive.
            double p25 = num("p25"), p75 = num("p75");
            string ratioTxt = (ratio * 100).ToString("0");
            string msg = what + " 다른 PC " + count.ToString("0") + "대 중간값 " + median.ToString("N0")
                       + "의 " + ratioTxt + "% (" + window + (p25 > 0 && p75 > 0 ? ", 가운데 절반 " + p25.ToString("N0") + "~" + p75.ToString("N0") : "") + ")";
            if (ratio < 0.70)
            {
                // Soft comparisons still say "much slower" but stay Info and leave reason null.
                if (soft) return new Row(g, "  같은 모델 비교", msg + " — 많이 느림: " + slowHint, St.Info);
                reason = "같은 모델보다 많이 느림(중간값의 " + ratioTxt + "%)";
                return new Row(g, "  같은 모델 비교", msg + " — 많이 느림: " + slowHint, St.Warn);
            }
            // From 0.70 up to 0.85 is mildly slow and Info. From 0.85 up is normal.
            if (ratio < 0.85) return new Row(g, "  같은 모델 비교", msg + " — 약간 느림: " + mildHint, St.Info);
            return new Row(g, "  같은 모델 비교", msg + " — 정상 범위", St.Ok);
        }

        #endregion

        #region 테스트 전 CPU 사용량

        /// <summary>테스트 시작 전 전체 CPU 사용률이 높으면 안내 — 점수·코어 비교는 실제 성능보다 낮게 나옴 (정상으로 판정하되 알림 수준)</summary>
        public static Row Background(string g, double busyPct, IList<KeyValuePair<string, double>> top)
        {
            // Usage below 15%, or unknown usage, produces no row.
            if (double.IsNaN(busyPct) || busyPct < 15) return null;
            // Shows at most the first three entries of top, in the order given.
            string who = top == null || top.Count == 0 ? "" : " (" + string.Join(", ", top.Take(3).Select(x => x.Key + " " + x.Value.ToString("0") + "%")) + ")";
            return new Row(g, "  시작 전 CPU 사용", busyPct.ToString("0") + "% — 다른 프로그램이 CPU를 쓰는 중" + who + ": 점수·코어 비교가 낮게 나올 수 있음. 닫고 다시 테스트하면 정확함", St.Info);
        }

        #endregion

        #region 한 코어씩 점수

        /// <summary>중앙값. 짝수 개수는 가운데 둘의 평균을 쓴다.</summary>
        private static double Median(IEnumerable<double> v)
        {
            // For example, {3,1,2,4} sorts to 1,2,3,4 and gives (2+3)/2 = 2.5. An empty input
            // gives NaN.
            var s = v.OrderBy(_ => _).ToList();
            if (s.Count == 0) return double.NaN;
            return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2.0;
        }

        /// <summary>
        /// 코어별 단일 스레드 처리량 비교. 같은 종류(P/E) 코어의 중앙값보다 85% 미만이면 느린 코어로 표시하고,
        /// 75% 미만이면 경고로 판정한다.
        /// </summary>
        public static CpuSweep Sweep(string g, double[] rate, int[] coreOf, byte[] eff, double perSecs)
        {
            var r = new CpuSweep();
            // Only CPUs with a positive, non-NaN rate take part. Others are left out of the groups
            // and of the detail list.
            var used = Enumerable.Range(0, rate.Length).Where(i => !double.IsNaN(rate[i]) && rate[i] > 0).ToList();
            if (used.Count == 0) { r.Row = new Row(g, "  한 코어씩 (최고 부스트)", "측정 안 됨", St.Info); return r; }
            // The P/E labels appear only when the measured CPUs have more than one distinct
            // efficiency value.
            bool hybrid = eff != null && used.Select(i => eff[i]).Distinct().Count() > 1;
            // The highest efficiency value among measured CPUs is labeled P, and every other value
            // is labeled E.
            byte top = eff == null ? (byte)0 : used.Max(i => eff[i]);
            Func<int, string> label = i => (coreOf != null ? "코어 " + coreOf[i] : "논리 CPU " + i)
                                           + (hybrid ? eff[i] == top ? "(P)" : "(E)" : "");
            var slow = new List<string>();
            var st = St.Ok;
            var parts = new List<string>();
            // Groups by efficiency class, highest first, so each core is compared only with its
            // own kind. With no eff data, all cores form one group.
            foreach (var grp in used.GroupBy(i => eff != null ? eff[i] : (byte)0).OrderByDescending(x => x.Key))
            {
                var cores = grp.ToList();
                double med = Median(cores.Select(i => rate[i]));
                parts.Add((hybrid ? grp.Key == top ? "P코어 " : "E코어 " : "") + cores.Count
                    + "개 · 최고 " + cores.Max(i => rate[i]).ToString("N0") + " / 최저 " + cores.Min(i => rate[i]).ToString("N0"));
                // A group with one core, or with a non-positive median, is listed in the summary
                // but cannot flag slow cores.
                if (cores.Count < 2 || med <= 0) continue;
                foreach (int i in cores)
                {
                    // For example, against a median of 10000, a rate of 8000 (80%) is listed as
                    // slow and raises the status to Info, while 7000 (70%) makes it Warn.
                    double ratio = rate[i] / med;
                    if (ratio >= 0.85) continue;
                    slow.Add(label(i) + " " + (ratio * 100).ToString("0") + "%");
                    // The status only rises. A later Info-level core never lowers an earlier Warn.
                    if (ratio < 0.75) st = St.Warn; else if (st == St.Ok) st = St.Info;
                }
            }
            string text = "코어마다 " + perSecs.ToString("0.#") + "초 · " + string.Join(" · ", parts)
                        + (slow.Count == 0 ? " — 코어 간 차이 정상"
                            : " — 같은 종류 코어 중앙값보다 느림: " + string.Join(", ", slow)
                              + " (그 순간 다른 프로그램이 썼을 수도 있음. 다시 해도 같으면 코어 열화·클럭 제한 의심)");
            r.Row = new Row(g, "  한 코어씩 (최고 부스트)", text, st);
            // Status and Reason feed the overall verdict only at Warn. Info-level slow cores stay
            // on this row.
            if (st == St.Warn) { r.Status = St.Warn; r.Reason = "약한 코어 의심 — " + string.Join(", ", slow); }

            var sb = new StringBuilder();
            sb.AppendLine("한 코어씩 최고 부스트로 돌린 정수 연산 처리량 (짝 스레드는 쉼)");
            sb.AppendLine();
            // Rows are ordered by logical CPU index, not by group.
            foreach (int i in used)
                sb.AppendLine(label(i).PadRight(12) + " 논리 CPU " + i.ToString().PadLeft(2) + "  " + rate[i].ToString("N0").PadLeft(9));
            r.Row.Details = sb.ToString();
            return r;
        }

        #endregion

        #region 온도 기준

        /// <summary>CPU 한계 온도(Tjmax) 추정값. 인텔 100°C, Ryzen 7000·9000번대 95°C, 그 밖의 AMD 90°C, 모르면 95°C.</summary>
        public static double TjMax(string cpuName)
        {
            cpuName = cpuName ?? "";
            // The Intel check runs first, so a name containing both vendors is treated as Intel.
            if (cpuName.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0) return 100.0;
            // Ryzen 7000·9000번대
            if (Regex.IsMatch(cpuName, @"Ryzen.*\b[79]\d{3}", RegexOptions.IgnoreCase)) return 95.0;
            if (cpuName.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0) return 90.0;
            return 95.0;
        }

        #endregion

        #region 부하 중 온도·클럭·성능 유지

        /// <summary>
        /// An empty sequence gives NaN instead of the exception Average would throw.
        /// </summary>
        private static double Avg(IEnumerable<double> v) { var list = v.ToList(); return list.Count == 0 ? double.NaN : list.Average(); }

        /// <summary>
        /// Ok and Info both rank 0, so flag never records an Info finding.
        /// </summary>
        private static int Rank(St s) { switch (s) { case St.Bad: return 3; case St.Warn: return 2; default: return 0; } }

        private static string Ghz(double mhz) { return (mhz / 1000.0).ToString("0.00") + " GHz"; }

        /// <summary>
        /// For example, early 5000 and late 4500 give a 10% drop. Drops under 1%, including a late
        /// value above the early one, read as no drop.
        /// </summary>
        internal static string ClockDropText(double early, double late)
        {
            double drop = 1.0 - late / early;
            return drop >= 0.01 ? " · 초반 대비 " + (drop * 100).ToString("0") + "% 하락" : " · 하락 없음";
        }

        public static string OkVerdict(int seconds, CpuThermal t)
        {
            // TempJudged is false when no real CPU sensor value was available, so the wording says
            // heat could not be judged and gives TempWhy.
            return t.TempJudged
                ? "정상 — 계산 오류·하드웨어 오류·발열 징후 없음 (" + seconds + "초)"
                : "정상 — 계산 오류·하드웨어 오류 없음. 발열은 온도 측정 불가로 판정 못 함(" + t.TempWhy + ") (" + seconds + "초)";
        }

        public static CpuThermal Thermal(string g, List<CpuSample> all, double baseMHz, string cpuName, double startTemp, string tempSource, bool overheatStop, string noTempWhy = null)
        {
            var r = new CpuThermal();
            // flag keeps only the most severe finding. At equal rank the first reason recorded
            // stays.
            Action<St, string> flag = (st, why) => { if (Rank(st) > Rank(r.Status)) { r.Status = st; r.Reason = why; } };

            var run = all.Where(p => p.Sec > CpuJudge.Warmup).ToList();
            double tjMax = TjMax(cpuName);
            // Any named source other than the motherboard ACPI sensor counts as a real CPU
            // temperature reading.
            bool isLhm = tempSource != null && tempSource != "메인보드 ACPI 센서";
            // The peak temperature starts from startTemp and includes warm-up samples, unlike the
            // other measures.
            double maxTemp = startTemp;
            foreach (var p in all) if (!double.IsNaN(p.TempC) && (double.IsNaN(maxTemp) || p.TempC > maxTemp)) maxTemp = p.TempC;

            var withClock = run.Where(p => !double.IsNaN(p.ClockMHz) && p.ClockMHz > 0).ToList();
            bool haveClock = baseMHz > 0 && withClock.Count > 0;
            // A sample counts as throttled when its clock is under 95% of the base clock.
            int belowBase = haveClock ? withClock.Count(x => x.ClockMHz < baseMHz * 0.95) : 0;
            // Throttling needs half the clock samples, clamped to 3..10. For example, 60 samples
            // need 10 below base, and 8 samples need 4.
            bool throttleC = haveClock && belowBase >= Math.Max(3, Math.Min(10, withClock.Count / 2));

            // ---- 성능 유지율 ----
            // 클럭을 읽을 수 있으면 클럭으로, 없으면 정수 점수(앞뒤 5개 표본의 중앙값)로 초반과 후반을 비교한다.
            List<double[]> series;
            if (haveClock) series = withClock.Select(x => new[] { x.Sec, x.ClockMHz }).ToList();
            else
            {
                series = new List<double[]>();
                for (int i = 0; i < run.Count; i++)
                {
                    // The window starts two samples back. At the start it shifts forward (i=0 uses
                    // samples 0..4), and near the end it shrinks.
                    var near = run.Skip(Math.Max(0, i - 2)).Take(5).Select(x => x.Score).OrderBy(v => v).ToList();
                    series.Add(new[] { run[i].Sec, near[near.Count / 2] });
                }
            }
            // Early means samples up to 10 s, which after the warm-up cutoff covers roughly 3 to
            // 10 s.
            double early = Avg(series.Where(x => x[0] <= 10).Select(x => x[1]));
            int tail = series.Count / 4;
            // Late is the average of the last quarter and needs at least 20 points. For example,
            // 60 points give a tail of 15.
            double late = series.Count >= 20 ? Avg(series.Skip(series.Count - tail).Select(x => x[1])) : double.NaN;
            double retention = early > 0 && !double.IsNaN(late) ? late / early : double.NaN;
            double lastDrop = 0, tailCv = 0;
            // Both values need at least 40 points, so each quarter holds at least 10 samples.
            // tailCv is the population standard deviation divided by the mean. For example, a mean
            // of 4000 with a deviation of 500 gives 0.125, which counts as wavy (> 0.1).
            if (series.Count >= 40)
            {
                // 마지막 구간이 바로 앞 구간보다 얼마나 낮은지, 마지막 구간이 얼마나 출렁이는지
                var lastQ = series.Skip(series.Count - tail).Select(x => x[1]).ToList();
                // The quarter just before the last one. For example, prevQ 4000 and a last-quarter
                // mean of 3800 give lastDrop 0.05, which counts as still falling.
                double prevQ = series.Skip(series.Count - 2 * tail).Take(tail).Average(x => x[1]);
                double mean = lastQ.Average();
                if (prevQ > 0) lastDrop = 1.0 - mean / prevQ;
                if (mean > 0) tailCv = Math.Sqrt(lastQ.Sum(v => (v - mean) * (v - mean)) / lastQ.Count) / mean;
            }
            // An overheat stop is flagged first as Bad, so later Warn findings cannot replace its
            // reason.
            if (overheatStop) flag(St.Bad, "온도가 한계(" + tjMax.ToString("0") + "°C)에 10초 넘게 머물러 테스트를 멈춤 — 쿨러 장착·서멀·팬 확인");

            // 클럭
            {
                if (haveClock)
                {
                    double f = Avg(withClock.Where(x => x.Sec <= 10).Select(x => x.ClockMHz));
                    // The late clock uses the last quarter of clock samples, but at least one
                    // sample.
                    double l = Avg(withClock.Skip(withClock.Count - Math.Max(1, withClock.Count / 4)).Select(x => x.ClockMHz));
                    double lo = withClock.Min(x => x.ClockMHz);
                    string txt = (double.IsNaN(f) ? "" : "초반 " + Ghz(f) + " → ") + "후반 " + Ghz(l) + " · 최저 " + Ghz(lo) + " (기본 " + Ghz(baseMHz) + ")";
                    if (f > 0) txt += ClockDropText(f, l);
                    var cst = St.Ok;
                    // The clock row becomes Warn only through the throttle count, not through the
                    // size of the drop.
                    if (throttleC) { cst = St.Warn; txt += " — 기본 클럭 아래로 " + belowBase + "초 떨어짐: 과열 또는 메인보드 전원부 제한. 쿨러·서멀·먼지·BIOS 전원 설정 확인"; flag(St.Warn, "부하 중 클럭이 기본 클럭(" + Ghz(baseMHz) + ") 아래로 떨어짐"); }
                    r.Rows.Add(new Row(g, "  클럭 (부하 중)", txt, cst));
                }
                else r.Rows.Add(new Row(g, "  클럭 (부하 중)", "측정 불가 — 이 환경에서 Windows 성능 카운터를 읽을 수 없음", St.Info));
            }

            // 성능 유지
            if (!double.IsNaN(retention))
            {
                // Early and late are in MHz when clocks were read, and in score units otherwise.
                string desc = (haveClock ? "클럭 기준 · 초반 " + Ghz(early) + " → 후반 " + Ghz(late) : "정수 점수 기준(클럭 측정 불가) · 초반 " + early.ToString("N0") + " → 후반 " + late.ToString("N0"))
                    + " (유지율 " + (retention * 100).ToString("0") + "%)";
                bool wavy = tailCv > 0.1;
                bool falling = lastDrop > 0.03;
                var st = St.Ok;
                // For example, retention of 0.85 with a wavy or falling tail is Warn, 0.85 alone
                // is Info, and anything under 0.75 is always Warn.
                if (retention < 0.75 || (retention < 0.9 && (wavy || falling)))
                {
                    st = St.Warn;
                    // When both signs are present, the wavy explanation takes priority over the
                    // falling one.
                    string why = wavy ? "성능이 출렁이며 떨어짐 — 발열로 클럭이 오르내리는 것으로 보임"
                               : falling ? "끝까지 성능이 계속 떨어짐 — 발열 의심"
                               : "성능이 크게 떨어진 뒤 유지 — 발열 또는 강한 전력 제한";
                    desc += " — " + why + ". 쿨러·서멀·먼지 확인";
                    flag(St.Warn, why);
                }
                else if (retention < 0.9) { st = St.Info; desc += " — 한 단계 낮아진 뒤 유지: 전력 제한(인텔 PL2→PL1 등)이면 정상 동작"; }
                else desc += " — 정상";
                r.Rows.Add(new Row(g, "  성능 유지", desc, st));
            }

            // 온도
            r.MaxTemp = maxTemp;
            // Temperature counts as judged only with a real CPU sensor and at least one reading.
            r.TempJudged = isLhm && !double.IsNaN(maxTemp);
            // A caller-supplied noTempWhy overrides the default explanation.
            if (!r.TempJudged) r.TempWhy = noTempWhy ?? (isLhm ? "센서 값 없음" : "실제 CPU 온도 센서를 읽지 못함");
            if (double.IsNaN(maxTemp)) r.Rows.Add(new Row(g, "  온도 (부하 중)", "측정 불가 — " + r.TempWhy, St.Info));
            else if (!isLhm)
            {
                string txt = "시작 " + (double.IsNaN(startTemp) ? "?" : startTemp.ToString("0")) + "°C → 최고 " + maxTemp.ToString("0") + "°C (" + tempSource + ")";
                // If startTemp is NaN the difference is NaN, the comparison is false, and no
                // stuck-value note is added.
                if (maxTemp - startTemp < 1) txt += " — 부하 중에도 값이 그대로라 실제 CPU 온도가 아닌 것으로 보임";
                txt += ". 실제 CPU 온도 측정 불가 — " + r.TempWhy;
                var tst = Checks.TempStatus(maxTemp);
                // A hot motherboard sensor can raise the overall status only to Warn, even when
                // its own row shows Bad.
                if (tst == St.Warn || tst == St.Bad) flag(St.Warn, "메인보드 센서 온도가 높음(" + maxTemp.ToString("0") + "°C)");
                r.Rows.Add(new Row(g, "  온도 (부하 중)", txt, tst));
            }
            else
            {
                // Performance counts as dropped on clock throttling or on retention under 90%.
                bool perfDropped = throttleC || (!double.IsNaN(retention) && retention < 0.9);
                var withTemp = run.Where(x => !double.IsNaN(x.TempC)).ToList();
                int tempTail = Math.Max(1, withTemp.Count / 4);
                // The stable temperature is the mean of the last quarter of post-warm-up readings,
                // computed only with at least 20 readings.
                if (withTemp.Count >= 20) r.StableTemp = Avg(withTemp.Skip(withTemp.Count - tempTail).Select(x => x.TempC));
                string txt = "시작 " + (double.IsNaN(startTemp) ? "?" : startTemp.ToString("0")) + "°C → 최고 " + maxTemp.ToString("0") + "°C"
                    + (double.IsNaN(r.StableTemp) ? "" : " · 안정 구간(후반 " + tempTail + "초) 평균 " + r.StableTemp.ToString("0") + "°C") + " (" + tempSource + ", 한계 " + tjMax.ToString("0") + "°C)";
                var tst = St.Ok;
                // Checked from most to least severe. Bad at the limit requires both reaching tjMax
                // and clock throttling.
                if (overheatStop)
                {
                    tst = St.Bad;
                    txt += " — 한계 온도에서 멈춤";
                }
                else if (maxTemp >= tjMax && throttleC)
                {
                    tst = St.Bad;
                    txt += " — 한계 온도에서 기본 클럭 아래로 떨어짐: 냉각 불량";
                    flag(St.Bad, "한계 온도(" + tjMax.ToString("0") + "°C)에서 클럭이 기본 아래로 떨어짐 — 냉각 불량");
                }
                else if (maxTemp >= tjMax - 5 && perfDropped)
                {
                    tst = St.Warn;
                    txt += " — 한계 근처에서 성능이 떨어짐: 쿨러·서멀 확인";
                    flag(St.Warn, "한계 근처 온도(" + maxTemp.ToString("0") + "°C)에서 성능 하락");
                }
                else if (maxTemp >= tjMax - 5)
                {
                    tst = St.Info;
                    txt += " — 한계 근처지만 클럭·성능 유지: 이 CPU에선 정상 범위일 수 있음";
                }
                r.Rows.Add(new Row(g, "  온도 (부하 중)", txt, tst));
            }

            // 상세: 1초 간격 원자료
            {
                // One detail table, covering every sample including warm-up, is built once and
                // shared by all rows.
                var sb = new StringBuilder();
                sb.AppendLine("CPU 부하 테스트 측정값 (1초 간격, 처음 " + Warmup.ToString("0") + "초는 판정에서 제외)");
                sb.AppendLine("기본 클럭: " + (baseMHz > 0 ? Ghz(baseMHz) : "알 수 없음") + " · 한계 온도: " + tjMax.ToString("0") + "°C");
                sb.AppendLine();
                sb.AppendLine("  초  정수 점수      클럭(MHz)   온도(°C)");
                foreach (var s in all)
                    sb.AppendLine(s.Sec.ToString("0").PadLeft(4) + "  " + s.Score.ToString("N0").PadLeft(9) + "  " + (double.IsNaN(s.ClockMHz) ? "-" : s.ClockMHz.ToString("0")).PadLeft(10) + "  " + (double.IsNaN(s.TempC) ? "-" : s.TempC.ToString("0")).PadLeft(9));
                foreach (var row in r.Rows) row.Details = sb.ToString();
            }
            return r;
        }

        #endregion
    }
}
