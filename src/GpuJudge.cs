/*
 * Turns per-test GPU measurements into report rows: each public method judges one part of the test
 * and returns zero or more Row objects carrying a text and a status. Several methods also hand
 * back a status and reason through out parameters so the caller can track the worst problem.
 * Thermal gathers the same information in a GpuThermal object whose status only ever rises by
 * rank. The per-second GpuSample lists use NaN or negative fields to mean "not reported", and
 * every check filters those out before counting. Samples inside the Warmup window are left out of
 * judging but still appear in the detail table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PcCheck
{
    // GPU 테스트의 채점 로직.
    internal static class GpuJudge
    {
        /// <summary>
        /// Thermal drops samples with Sec at or below this value from its judging window, and the
        /// detail header prints it, so changing it moves both the judging window and that text.
        /// </summary>
        public const double Warmup = 3.0;      // 시작 직후 구간 — 측정에서 뺀다

        // NVML 클럭 제한 사유 비트 (nvml.h).
        public const long SwPowerCap    = 0x0000000000000004L;   // 전력 한도
        /// <summary>
        /// Phases and Thermal OR this bit with HwPowerBrake and count a sample as hardware slowdown
        /// when either bit is set.
        /// </summary>
        public const long HwSlowdown    = 0x0000000000000008L;   // 하드웨어 감속
        /// <summary>
        /// SwThermal and HwThermal are tested together as one thermal count, so a sample with both
        /// bits set counts once.
        /// </summary>
        public const long SwThermal     = 0x0000000000000020L;   // 소프트웨어 발열 제한
        public const long HwThermal     = 0x0000000000000040L;   // 하드웨어 발열 제한
        public const long HwPowerBrake  = 0x0000000000000080L;   // 하드웨어 전원 급감

        /// <summary>
        /// Materializes the sequence and returns NaN for an empty one instead of letting Average
        /// throw; callers test for NaN to skip a value.
        /// </summary>
        static double Avg(IEnumerable<double> v)
        {
            var l = v.ToList();
            return l.Count == 0 ? double.NaN : l.Average();
        }
        /// <summary>
        /// Bad ranks 3, Warn 2, and everything else 0, so Info and Ok are equal; addIssue replaces
        /// only on a strictly higher rank, so the first Warn reason is kept over later ones.
        /// </summary>
        static int Rank(St s) { return s == St.Bad ? 3 : s == St.Warn ? 2 : 0; }

        /// <summary>
        /// Below 1024 the value is shown as whole MB; otherwise it is divided by 1024.0 with one
        /// decimal, e.g. 1536 gives "1.5 GB".
        /// </summary>
        static string GB(long mb) { return mb < 1024 ? mb + " MB" : (mb / 1024.0).ToString("0.0") + " GB"; }

        public static Row Vram(string g, int textures, int passes, long errors, IList<int> errTex,
                               long usedBefore, long usedAfter, double secs,
                               string skip, out St status, out string reason)
        {
            // Only the error branch changes the out values, so the skip and no-pass rows leave the
            // status at Ok.
            status = St.Ok; reason = null;
            if (skip != null) return new Row(g, "  그래픽 메모리 (VRAM)", "시험 안 함 — " + skip, St.Info);
            if (passes == 0)  return new Row(g, "  그래픽 메모리 (VRAM)", "시험 전에 멈춤", St.Info);
            // The cast to long comes before the multiply so a large texture count cannot overflow
            // int arithmetic.
            long claimed = (long)textures * GlStress.TexMB;
            // 그래픽 메모리 사용 증가를 알 수 있으면 그만큼만 실제로 올라간 것으로 본다.
            long inc = usedBefore >= 0 && usedAfter >= 0 ? Math.Max(0, usedAfter - usedBefore) : -1;
            // When the usage increase is known, the verified size is capped by it: claimed 4096 MB
            // with an increase of 3000 MB reports 3000, shown as "2.9 GB"; an unknown increase
            // (-1) trusts the claimed size.
            long verified = inc >= 0 ? Math.Min(claimed, inc) : claimed;
            string meas = "64MB × " + textures + "개, 패턴 4종 순환 " + passes + "회, " + secs.ToString("0") + "초";
            // "전부 그래픽 메모리에 올라간 것"으로 단정하지 않는다: 분명치 않을 수 있다.
            string note;
            // inc is -1 when either usage reading is negative; otherwise the note appears below
            // 90% in integer math, e.g. claimed 4096 gives a threshold of 3686, so an increase of
            // 3000 adds the system-memory note.
            if (inc < 0)
                note = " · 실제 그래픽 메모리에 올라갔는지는 확인 불가(NVIDIA만 확인)";
            else if (inc < claimed * 9 / 10)
                note = " · 확보한 " + GB(claimed) + " 중 그래픽 메모리 사용 증가는 " + GB(inc) +
                       " — 나머지는 드라이버가 시스템 메모리에 둔 것으로 보임";
            else note = "";
            if (errors > 0)
            {
                status = St.Bad;
                reason = "그래픽 메모리 오류 " + errors + "곳";
                // errTex holds zero-based texture indices, which are shown one-based.
                string which = string.Join(", ", errTex.Select(i => (i + 1) + "번째"));
                return new Row(g, "  그래픽 메모리 (VRAM)",
                    "오류 " + errors + "곳(4×4 텍셀 단위) — 확보한 64MB 묶음 " + which + "에서 틀림: 그래픽 메모리 불량 의심(화면 깨짐·멈춤의 흔한 원인) · " + meas + note, St.Bad);
            }
            return new Row(g, "  그래픽 메모리 (VRAM)",
                "오류 없음 — " + GB(verified) + " 확인 (" + meas + ")" + note, St.Ok);
        }

        // 렌더링 정확도 행.
        public static Row Render(string g, int[] checks, int[] errors, string ran, bool stopped)
        {
            // The same index k selects from checks, errors and GlStress.SceneNames, so errors must
            // be at least as long as checks.
            int totalBad = errors.Sum();
            int totalChecks = checks.Sum();
            // Scenes with zero checks are left out of both the name list and the count, so the row
            // names only the scenes that actually ran.
            var hit = Enumerable.Range(0, checks.Length).Where(k => checks[k] > 0).ToList();
            string names = string.Join("·", hit.Select(k => GlStress.SceneNames[k]));
            // A clean result from a stopped run is reported as Info rather than Ok.
            if (totalBad == 0)
                return new Row(g, "  렌더링 정확도",
                    "오류 없음 — 장면 " + hit.Count + "종(" + names + ") 검증 " + totalChecks + "회 (" + ran + ")",
                    stopped ? St.Info : St.Ok);
            // Only scenes with at least one mismatch are listed, each as errors over checks, e.g.
            // "name 2/40회".
            string which = string.Join(", ", hit.Where(k => errors[k] > 0)
                .Select(k => GlStress.SceneNames[k] + " " + errors[k] + "/" + checks[k] + "회"));
            return new Row(g, "  렌더링 정확도",
                "같은 장면의 결과가 달라짐 — " + which +
                " (" + ran + "): 과열·오버클럭·그래픽 메모리·GPU 불량 의심", St.Bad);
        }

        // 2년 넘은 드라이버면 대상 이름에 붙일 주석.
        public static string DriverAgeNote(DateTime driverDate, DateTime now)
        {
            // A year before 2000 or a date after now is treated as unreadable, and no note is
            // given.
            if (driverDate.Year < 2000 || driverDate > now) return null;        // "미설치" 등 날짜를 못 읽는 값.
            // Age uses 365.25-day years; 3.4 years is floored and shown as 3, and exactly 2.0
            // passes the next check and is shown as 2.
            double years = (now - driverDate).TotalDays / 365.25;
            if (years < 2.0) return null;
            return " — " + Math.Floor(years).ToString("0") + "년 넘은 드라이버: 최신 드라이버 설치 권장(게임 성능·안정성 개선)";
        }

        /// <summary>
        /// The match order matters: the software-renderer names are tested first so they return
        /// "SW" before any vendor check, and "ati " keeps its trailing space. Null becomes an empty
        /// string and returns null.
        /// </summary>
        static string Vendor(string s)
        {
            s = (s ?? "").ToLowerInvariant();
            // 드라이버 없이 실행되면 렌더러는 GDI Generic, 대상은 Microsoft Basic Display로 보고된다.
            if (s.Contains("gdi generic") || s.Contains("microsoft basic") || s.Contains("기본 디스플레이")) return "SW";
            if (s.Contains("nvidia") || s.Contains("geforce") || s.Contains("quadro")) return "NVIDIA";
            if (s.Contains("radeon") || s.Contains("amd") || s.Contains("ati "))       return "AMD";
            if (s.Contains("intel"))                                                    return "Intel";
            return null;
        }

        // 대상/렌더러 불일치 — 점수·FPS의 정체가 여기서 갈린다. 불일치면 명령형 추천문 한 줄.
        public static Row Target(string g, string target, string renderer)
        {
            string tv = Vendor(target), rv = Vendor(renderer);
            // A software renderer gives the warning whatever the target is.
            if (rv == "SW")
                return new Row(g, "  실행된 그래픽",
                    "그래픽 드라이버 없이 소프트웨어(" + renderer + ")로 실행됨 — 그래픽 드라이버를 설치한 뒤 다시 테스트하세요", St.Warn);
            // A mismatch row is given only when both vendors are recognized and differ; an unknown
            // vendor on either side yields no row.
            if (tv != null && rv != null && tv != rv)
                return new Row(g, "  실행된 그래픽",
                    "테스트가 「" + renderer + "」에서 실행됨 — 점검 대상 「" + target + "」이 아님: Windows 설정 → " +
                    "시스템 → 디스플레이 → 그래픽에서 PCCheck를 「고성능」으로 지정하고(노트북은 전원 연결) " +
                    "다시 테스트하세요. 이 결과의 점수·FPS는 대상 카드 것이 아님", St.Warn);
            return null;
        }

        // 같은 그래픽카드 점수와 비교 — 노트북 모델은 전력 한도 차이가 커서 참고만.
        public static Row Compare(string g, long score, int secs, string model, string json, out string reason)
        {
            // The laptop test is a case-insensitive substring match on the model name; a null
            // model counts as a desktop.
            bool lap = model != null && (model.IndexOf("Laptop", StringComparison.OrdinalIgnoreCase) >= 0
                || model.IndexOf("Mobile", StringComparison.OrdinalIgnoreCase) >= 0
                || model.IndexOf("Max-Q", StringComparison.OrdinalIgnoreCase) >= 0);
            // The shared comparison gets the lap flag plus wording that depends on it; reason
            // comes straight from that call.
            return CpuJudge.Compare(g, score, secs, json, "같은 그래픽카드", "그래픽카드",
                lap ? "노트북은 제조사별 전력 한도 차이가 커서 참고만 — 전원 연결·전원 모드·발열 확인"
                    : "쿨러·서멀·전력 한도 설정·PCIe 연결·드라이버·백그라운드 프로그램 확인",
                "제조사 기본 클럭(오버클럭·저전력 모델)·드라이버 버전 차이일 수 있음", lap, out reason);
        }

        // 시작 전 그래픽카드가 이미 사용 중이면 안내 행.
        public static Row Background(string g, double busyPct, IList<KeyValuePair<string, double>> top)
        {
            // No row when the busy share is unknown (NaN) or below 15%.
            if (double.IsNaN(busyPct) || busyPct < 15) return null;
            // At most the first three entries of top are shown, in the order given, with
            // percentages rounded to whole numbers.
            string who = top == null || top.Count == 0 ? ""
                : " (" + string.Join(", ", top.Take(3).Select(x => x.Key + " " + x.Value.ToString("0") + "%")) + ")";
            return new Row(g, "  시작 전 GPU 사용", busyPct.ToString("0") +
                "% — 다른 프로그램이 그래픽카드를 쓰는 중" + who +
                ": FPS·점수가 낮게 나올 수 있음. 게임·영상·채굴 프로그램을 닫고 다시 테스트하면 정확함", St.Info);
        }

        // [메모리 집중 / 부하 반복] 구간 판정.
        public static List<Row> Phases(string g, List<GpuSample> mem, List<GpuSample> pulse,
            int memChecks, int memErrors, string memSkip, out St status, out string reason)
        {
            // The memory phase can set Bad, and the pulse phase sets Warn only while the status is
            // still Ok, so a memory error's status and reason are never overwritten.
            status = St.Ok; reason = null;
            var rows = new List<Row>();

            if (memSkip != null) rows.Add(new Row(g, "  메모리 집중 부하", "시험 안 함 — " + memSkip, St.Info));
            else if (mem.Count > 0)
            {
                // Readings without a temperature are dropped, and the maximum is shown only if at
                // least one remains.
                var temps = mem.Where(x => !double.IsNaN(x.TempC)).Select(x => x.TempC).ToList();
                // mem is non-empty in this branch, so the FPS Average cannot throw.
                string txt = mem.Count + "초 · 평균 " + mem.Average(x => x.Fps).ToString("0.0") + " FPS" +
                             (temps.Count > 0 ? " · 최고 " + temps.Max().ToString("0") + "°C" : "");
                if (memErrors > 0)
                {
                    status = St.Bad;
                    reason = "메모리 집중 부하 결과가 " + memErrors + "회 달라짐";
                    rows.Add(new Row(g, "  메모리 집중 부하",
                        txt + " — 같은 장의 결과가 " + memErrors + "/" + memChecks + "회 달라짐: 그래픽 메모리·메모리 컨트롤러 불량 또는 메모리 과열 의심", St.Bad));
                }
                else rows.Add(new Row(g, "  메모리 집중 부하", txt + " · 결과 검증 " + memChecks + "회 오류 없음", St.Ok));
            }

            // [부하 반복] — 켜기/끄기로 전력이 출렁일 때 하드웨어 감속이 울리면 파워부가 버티지 못한 것.
            if (pulse.Count > 0)
            {
                var power = pulse.Where(x => !double.IsNaN(x.PowerW)).Select(x => x.PowerW).ToList();
                // Counts samples whose throttle bits are known (non-negative) and include hardware
                // slowdown or power brake; the text reports the count as seconds.
                int hwSec = pulse.Count(x => x.Throttle >= 0 && (x.Throttle & (GpuJudge.HwSlowdown | GpuJudge.HwPowerBrake)) != 0);
                string txt = pulse.Count + "초 · 1초 켜기/끄기" + (power.Count > 0
                    ? " · 전력 " + power.Min().ToString("0") + "~" + power.Max().ToString("0") + " W" : "");
                if (hwSec > 0)
                {
                    // The first hit keeps its reason, and a single slowdown sample is enough for
                    // Warn here, unlike the two-sample rule in Thermal.
                    if (status == St.Ok) { status = St.Warn; reason = "부하가 급변할 때 하드웨어 감속 " + hwSec + "초"; }
                    rows.Add(new Row(g, "  부하 반복 (전력 급변)",
                        txt + " — 하드웨어 감속 " + hwSec + "초: 파워 용량·보조전원 케이블·전원부 확인", St.Warn));
                }
                else rows.Add(new Row(g, "  부하 반복 (전력 급변)", txt + " — 정상", St.Ok));
            }
            return rows;
        }

        // 시험 중 그래픽 드라이버 오류 — TDR·NVIDIA 드라이버 오류는 곧장 "나쁨".
        public static Row Driver(string g, int tdr, int nv, int other, int glErrors, uint firstGl, int stalls, out St status, out string reason)
        {
            // A negative tdr means the event log could not be read; that count then adds no hit,
            // and a "log unavailable" suffix is added.
            status = St.Ok; reason = null;
            var hits = new List<string>();
            if (tdr   > 0) hits.Add("드라이버 응답 없음 후 복구(TDR) " + tdr + "회");
            if (nv    > 0) hits.Add("NVIDIA 드라이버 오류(nvlddmkm) " + nv + "건");
            if (other > 0) hits.Add("그래픽 드라이버 오류 " + other + "건");
            if (glErrors > 0) hits.Add("OpenGL 오류 " + glErrors + "회(코드 0x" + firstGl.ToString("X") + ")");
            if (stalls   > 0) hits.Add("화면 멈춤 " + stalls + "초");
            string skip = tdr < 0 ? " (이벤트 로그는 확인 불가)" : "";
            // With no hits the row is Info when the log was unreadable and Ok otherwise.
            if (hits.Count == 0) return new Row(g, "  드라이버 오류 (테스트 중)", "없음" + skip, tdr < 0 ? St.Info : St.Ok);
            string txt = string.Join(" · ", hits);
            // Only TDR or NVIDIA driver errors make the result Bad; when both occur, the reason
            // names the TDR count.
            if (tdr > 0 || nv > 0)
            {
                status = St.Bad;
                reason = tdr > 0 ? "드라이버가 멈췄다 복구됨 " + tdr + "회" : "NVIDIA 드라이버 오류 " + nv + "건";
                return new Row(g, "  드라이버 오류 (테스트 중)",
                    txt + " — 그래픽카드 불량·과열·전원 부족·오버클럭 또는 드라이버 문제: 드라이버 재설치 후 다시 시험" + skip, St.Bad);
            }
            // With only these other hits, for example other 1 with glErrors 0, the reason is the
            // first hit in the order they were added.
            status = St.Warn;                                                  // GL 오류·멈춤만으로는 단정 못 함.
            reason = hits[0];
            return new Row(g, "  드라이버 오류 (테스트 중)",
                txt + " — 불안정 징후: 드라이버 재설치·전원 연결 확인 후 다시 시험" + skip, St.Warn);
        }

        // ── 온도·성능·클럭 판정, 그리고 진단용 상세표.
        // 반환: 판정 행들과 가장 심각한 문제(상태, 사유).
        // overheatStop: 한계 온도 10초 초과로 테스트가 일찍 끊겼는지.
        public static GpuThermal Thermal(string g, List<GpuSample> all, double tlimit, double startTemp,
                                          string tempSource, long clockMax, bool overheatStop)
        {
            var o = new GpuThermal();
            // Keeps only the most severe issue: its status and reason are replaced only when a new
            // issue ranks strictly higher.
            Action<St, string> addIssue = (st, why) =>
            {
                if (Rank(st) > Rank(o.Status)) { o.Status = st; o.Reason = why; }
            };

            // Judging uses samples after the warmup; the maximum temperature, fan check and detail
            // table still use all samples.
            var main = all.Where(x => x.Sec > GpuJudge.Warmup).ToList();     // 시작 직후 구간 제외
            double maxTemp = startTemp;
            // The maximum starts from startTemp, which may be NaN, and takes the first real
            // reading in that case, so it stays NaN only if no temperature was ever reported.
            foreach (var x in all) if (!double.IsNaN(x.TempC) && (double.IsNaN(maxTemp) || x.TempC > maxTemp)) maxTemp = x.TempC;

            // Early FPS averages the samples with Sec above Warmup and up to 10.
            double early = Avg(main.Where(x => x.Sec <= 10).Select(x => x.Fps));
            int q = main.Count / 4;
            // Late FPS needs at least 20 judged samples and uses the last quarter: with 60 samples
            // q is 15, and early 100 with late 85 gives keep 0.85.
            double late = main.Count >= 20 ? Avg(main.Skip(main.Count - q).Select(x => x.Fps)) : double.NaN;
            double keep = (early > 0 && !double.IsNaN(late)) ? late / early : double.NaN;
            // 후반의 고른 하락 + 변동성: 비율만으론 "항상 그 정도"와 "후반에 급변"이
            // 구분되지 않는다.
            double fall = 0, cv = 0;
            // Trend and spread need at least 40 samples; with 60, prevQ averages samples 30–44 and
            // lastQ holds 45–59, e.g. prevQ 90 with mean 85 gives a fall of about 0.056. Between
            // 20 and 39 samples, fall and cv stay 0.
            if (main.Count >= 40)
            {
                var lastQ = main.Skip(main.Count - q).Select(x => x.Fps).ToList();
                double prevQ = main.Skip(main.Count - 2*q).Take(q).Average(x => x.Fps);
                double mean = lastQ.Average();
                if (prevQ > 0) fall = 1.0 - mean / prevQ;                 // 끝까지 떨어지는 경향
                // cv is the population standard deviation of the last quarter divided by its mean.
                if (mean > 0) cv = Math.Sqrt(lastQ.Sum(v => (v - mean) * (v - mean)) / lastQ.Count) / mean;
            }

            // 제한 사유 — 표본이 있어야만 판정한다.
            var withThrottle = main.Where(x => x.Throttle >= 0).ToList();
            int thrThermal = withThrottle.Count(x => (x.Throttle & (GpuJudge.SwThermal | GpuJudge.HwThermal)) != 0);
            int thrHw      = withThrottle.Count(x => (x.Throttle & (GpuJudge.HwSlowdown | GpuJudge.HwPowerBrake)) != 0);
            int thrPower   = withThrottle.Count(x => (x.Throttle & GpuJudge.SwPowerCap) != 0);
            bool throttleKnown = withThrottle.Count > 0;
            // Thermal throttling counts only with at least 5 samples that carry a thermal bit.
            bool thermalThrottle = throttleKnown && thrThermal >= 5;

            // The overheat stop is added first as Bad, so later Warn issues cannot replace its
            // reason.
            if (overheatStop) addIssue(St.Bad, "온도가 한계(" + tlimit.ToString("0") + "°C)에 10초 넘게 " +
                                       "머물러 테스트를 멈춤 — 쿨러·팬·서멀 확인");
            // stepDown feeds the near-limit temperature check below even when the performance row
            // itself is only Info.
            bool stepDown = !double.IsNaN(keep) && keep < 0.9;

            if (!double.IsNaN(keep))
            {
                string txt = "초반 " + early.ToString("0.0") + " → 후반 " + late.ToString("0.0") + " FPS (유지율 " + (keep * 100).ToString("0") + "%)";
                var st = St.Ok;
                bool jittery = cv > 0.10;                                           // 오르내림
                bool falling = fall > 0.03;                                          // 고른 하락
                // 유지율 75% 미만, 또는 90% 미만이면서 출렁이거나 계속 떨어지면 주의.
                if (keep < 0.75 || (keep < 0.9 && (jittery || falling)))
                {
                    st = St.Warn;
                    // Jitter takes precedence over steady falling, and a large drop with neither
                    // gets the "dropped then held" wording.
                    string why = jittery ? "FPS가 출렁이며 떨어짐 — 발열·전력으로 클럭이 오르내리는 것으로 보임"
                               : falling ? "끝까지 FPS가 계속 떨어짐 — 발열 의심"
                               : "FPS가 크게 떨어진 뒤 유지 — 발열 또는 강한 전력 제한";
                    txt += " — " + why + ". 쿨러·팬·서멀·먼지 확인";
                    addIssue(St.Warn, why);
                }
                else if (keep < 0.9) { st = St.Info; txt += " — 한 단계 낮아진 뒤 유지: 온도가 오르며 부스트 클럭이 내려가는 정상 동작일 수 있음"; }
                else txt += " — 정상";
                o.Rows.Add(new Row(g, "  성능 유지", txt, st));
            }
            // Zero or NaN clocks are excluded so a missing reading does not pull down the averages
            // or the minimum.
            var withClock = main.Where(x => !double.IsNaN(x.ClockMHz) && x.ClockMHz > 0).ToList();
            if (withClock.Count > 0)
            {
                double earlyClock = Avg(withClock.Where(x => x.Sec <= 10).Select(x => x.ClockMHz));
                // Math.Max keeps at least one sample when there are fewer than 4 clock readings.
                // earlyClock is NaN when there are no clock readings in the first 10 seconds, and its
                // text is then omitted.
                double lateClock = Avg(withClock.Skip(withClock.Count - Math.Max(1, withClock.Count / 4)).Select(x => x.ClockMHz));
                // The row is always Info, and the maximum clock is appended only when clockMax is
                // positive.
                o.Rows.Add(new Row(g, "  코어 클럭 (부하 중)", (double.IsNaN(earlyClock) ? "" : "초반 " + earlyClock.ToString("N0") + " → ") +
                           "후반 " + lateClock.ToString("N0") + " MHz · 최저 " + withClock.Min(x => x.ClockMHz).ToString("N0") +
                           (clockMax > 0 ? " (최대 " + clockMax.ToString("N0") + ")" : ""), St.Info));
            }
            // 제한 사유 비트: 하드웨어 감속 2초 이상 또는 발열 제한 5초 이상이면 주의.
            // 전력 한도만 걸린 건 정상 동작.
            if (withThrottle.Count > 0)
            {
                var parts = new List<string> { "발열 " + thrThermal + "초", "하드웨어 감속 " + thrHw + "초", "전력 한도 " + thrPower + "초" };
                string txt = string.Join(" · ", parts) + " (측정 " + withThrottle.Count + "초)";
                var st = St.Ok;
                // Hardware slowdown is checked before thermal throttling, so at most one of them
                // is added as an issue.
                if (thrHw >= 2)
                {
                    st = St.Warn;
                    txt += " — 하드웨어 감속: 전원 급감(파워 용량·보조전원 케이블·전원부) 또는 과열 신호";
                    addIssue(St.Warn, "하드웨어 감속(HW Slowdown) " + thrHw + "초 — 파워·보조전원 케이블 확인");
                }
                else if (thermalThrottle)
                {
                    st = St.Warn;
                    txt += " — 발열로 클럭이 제한됨: 쿨러·팬·서멀·케이스 통풍 확인";
                    addIssue(St.Warn, "발열로 클럭 제한 " + thrThermal + "초");
                }
                else if (thrPower > 0) txt += " — 전력 한도까지 쓰는 정상 동작";
                else txt += " — 제한 없음";
                o.Rows.Add(new Row(g, "  클럭 제한 사유", txt, st));
            }
            // 팬: 30초 이후 70°C 이상인데 팬이 멈춘 표본이 5초 이상이면 주의.
            {
                // Uses all samples from 30 seconds on at 70°C or above, warmup included.
                var hotFan = all.Where(x => x.Sec >= 30 && !double.IsNaN(x.TempC) && x.TempC >= 70).ToList();
                // A stopped fan is a 0% reading, or an unknown percentage (negative) together with
                // 0 rpm.
                int spin0 = hotFan.Count(x => x.FanPct == 0 || (x.FanPct < 0 && x.FanRpm == 0));
                if (spin0 >= 5)
                {
                    o.Rows.Add(new Row(g, "  팬",
                        "부하 중 " + hotFan.Max(x => x.TempC).ToString("0") + "°C인데 팬이 " + spin0 +
                        "초 동안 멈춰 있음 — 팬 고장·팬 케이블 빠짐 의심", St.Warn));
                    addIssue(St.Warn, "팬이 돌지 않음(" + hotFan.Max(x => x.TempC).ToString("0") + "°C)");
                }
            }

            if (double.IsNaN(maxTemp))                                                  // 드라이버가 온도를 안 줌.
                o.Rows.Add(new Row(g, "  온도 (부하 중)", "측정 불가 — 드라이버가 온도를 제공하지 않음", St.Info));
            else
            {
                string txt = "시작 " + (double.IsNaN(startTemp) ? "?" : startTemp.ToString("0")) + "°C → 최고 " +
                             maxTemp.ToString("0") + "°C (" + (tempSource ?? "센서") + ", 한계 " + tlimit.ToString("0") + "°C)";
                var st = St.Ok;
                // For an overheat stop the issue was already added earlier, so only the row
                // changes here.
                if (overheatStop) { st = St.Bad; txt += " — 한계 온도에서 멈춤"; }
                else if (maxTemp >= tlimit && (thermalThrottle || (!double.IsNaN(keep) && keep < 0.75)))
                {
                    st = St.Bad; txt += " — 한계 온도에서 성능이 크게 떨어짐: 냉각 불량";
                    addIssue(St.Bad, "한계 온도(" + tlimit.ToString("0") + "°C)에서 성능 하락 — 냉각 불량");
                }
                else if (maxTemp >= tlimit - 5 && (thermalThrottle || stepDown))
                {
                    st = St.Warn; txt += " — 한계 근처에서 성능이 떨어짐: 쿨러·팬·서멀 확인";
                    addIssue(St.Warn, "한계 근처 온도(" + maxTemp.ToString("0") + "°C)에서 성능 하락");
                }
                else if (maxTemp >= tlimit - 5) { st = St.Info; txt += " — 한계 근처지만 성능 유지"; }
                o.Rows.Add(new Row(g, "  온도 (부하 중)", txt, st));
            }

            var detail = new System.Text.StringBuilder();
            detail.AppendLine("그래픽카드 테스트 측정값 (1초 간격, 처음 " + GpuJudge.Warmup.ToString("0") + "초는 판정에서 제외)");
            detail.AppendLine("한계 온도: " + tlimit.ToString("0") + "°C" + (clockMax > 0 ? " · 최대 코어 클럭 " + clockMax.ToString("N0") + " MHz" : ""));
            // These numbers are the constants above written in hex, matching the hex throttle
            // column printed below.
            detail.AppendLine("제한 사유 비트: 4 전력 한도 · 8 하드웨어 감속 · 20/40 발열 · 80 전원 급감");
            detail.AppendLine();
            detail.AppendLine("  초    FPS   클럭(MHz)  사용률  온도   전력(W)  팬    제한사유");
            // Each sample gets one line; NaN or negative fields print "-", and the fan column
            // prefers the percentage over rpm.
            foreach (var x in all)
                detail.AppendLine(x.Sec.ToString("0").PadLeft(4) + x.Fps.ToString("0.0").PadLeft(7) + "  " +
                    (double.IsNaN(x.ClockMHz) ? "-" : x.ClockMHz.ToString("0")).PadLeft(9) + "  " +
                    (x.Util < 0 ? "-" : x.Util + "%").PadLeft(6) + "  " +
                    (double.IsNaN(x.TempC) ? "-" : x.TempC.ToString("0")).PadLeft(4) + "  " +
                    (double.IsNaN(x.PowerW) ? "-" : x.PowerW.ToString("0")).PadLeft(7) + "  " +
                    (x.FanPct >= 0 ? x.FanPct + "%" : x.FanRpm >= 0 ? x.FanRpm + "rpm" : "-").PadLeft(6) + "  " +
                    (x.Throttle < 0 ? "-" : x.Throttle.ToString("X")).PadLeft(6));
            // Every row added in this method shares the same detail text.
            foreach (var row in o.Rows) row.Details = detail.ToString();
            return o;
        }
    }
}
