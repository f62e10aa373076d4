/*
 * Runs the CPU, graphics, PCIe, memory, disk, network and system-file tests and turns each one
 * into result rows, most of which start with a summary row. The CPU test starts one worker thread
 * per logical CPU, and all of them share a CpuLoad object. The calling thread switches that
 * object's Phase, Only and Off fields once per second while it samples throughput, clock and
 * temperature, then stops and joins the workers before judging. The graphics and PCIe tests run
 * GlStress on its own STA thread through GlLoad, which calls a per-second sampling callback. The
 * other tests run on the calling thread, report through an optional progress callback and stop
 * early when the CancellationToken is signalled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PcCheck
{
    /// <summary>
    /// Each public test method returns rows in display order and takes the same progress and
    /// cancellation parameters, so a caller can run any of them the same way.
    /// </summary>
    internal static class Tests
    {
        #region CPU 부하 테스트

        // 부하 스레드들이 함께 보는 상태
        sealed class CpuLoad
        {
            /// <summary>
            /// These flags are volatile because the driving thread writes them and the workers poll
            /// them in their loop without locks; Stop ends every worker for good, while Off only
            /// pauses them for one second.
            /// </summary>
            public volatile bool Stop, Off;        // Off: 부하 반복에서 쉬는 1초
            public volatile int Phase = -1;        // -1 대기, 0 한 코어씩, 1 모든 코어, 2 부하 반복
            public volatile int Only = -1;         // 한 코어씩: 지금 도는 논리 CPU
            /// <summary>
            /// Errs holds one counter per logical CPU and operation kind at index cpu * 5 + kind;
            /// PhaseErr counts the same mismatches by the phase the worker read before its run (0,
            /// 1 or 2).
            /// </summary>
            public int[] Errs, PhaseErr = new int[3];
            /// <summary>
            /// Per-CPU count of finished kind-0 runs, written with Interlocked.Increment and read
            /// with Interlocked.Read; it is the only throughput measure used for scores and
            /// per-core rates.
            /// </summary>
            public long[] IntRuns;
            /// <summary>
            /// Reference results per operation kind, filled by CpuReference before any worker
            /// starts; when RefOk is false for a kind, its results are never compared, and only
            /// exceptions count as errors.
            /// </summary>
            public ulong[] Ref = new ulong[5];
            public bool[] RefOk = new bool[5];
            /// <summary>
            /// Set at most once, through CompareExchange against null, so it keeps the first
            /// exception message from any worker.
            /// </summary>
            public string FirstError;
            /// <summary>
            /// Number of workers whose affinity call succeeded; the accuracy judgement is told
            /// whether it equals the CPU count.
            /// </summary>
            public int Pinned;
        }

        /// <summary>
        /// Same test with no injected fault, so every worker checks its real result.
        /// </summary>
        internal static List<Row> Cpu(int seconds, Action<int, string> progress, CancellationToken ct)
        {
            return Cpu(seconds, progress, ct, null);
        }

        /// <param name="fault">시험용: (논리 CPU, 연산 종류, 결과) → 검사할 결과. 평소엔 null</param>
        internal static List<Row> Cpu(int seconds, Action<int, string> progress, CancellationToken ct, Func<int, int, ulong, ulong> fault)
        {
            // The order matters: background use and the starting temperature are read before any
            // load thread exists, the reference values are fixed before the workers start, and the
            // workers are joined before any judgement reads the counters.
            const string g = Groups.Test;
            DateTime began = DateTime.UtcNow;
            // Wraps progress so the rest of the method can report without checking for a null
            // callback.
            Action<int, string> say = (pct, msg) => { if (progress != null) progress(pct, msg); };
            say(0, "CPU 부하 테스트 준비 중...");
            // 온도 센서(LHM) 준비 — 실패 이유는 CpuTempSensor.Why에 남아 온도 행에 쓰인다
            CpuTempSensor.Prepare(s => say(0, s));
            string cpuName = CpuInfo.Name();
            say(0, "CPU 부하 테스트 준비 중... (시작 전 CPU 사용 확인)");
            List<KeyValuePair<string, double>> top;
            // Measured before the workers start, so this test's own threads do not count as
            // background use.
            double busy = CpuInfo.Busy(out top);
            string tempSource;
            double startTemp = Checks.CpuTemp(out tempSource);
            // 한계 온도로 멈추는 건 실제 CPU 센서일 때만 (메인보드 ACPI 값은 CPU 온도가 아닐 수 있음)
            bool realSensor = tempSource != null && tempSource != Checks.AcpiSource;
            // Limit temperature for this model; it is only used to stop the run when realSensor is
            // true.
            double tj = CpuJudge.TjMax(cpuName);

            // PinTo refuses index 64 and above, so on larger machines Pinned stays below n and the
            // accuracy row is told that not every worker was pinned.
            int n = Environment.ProcessorCount;
            int[] coreOf; byte[] eff;
            CpuTopology(n, out coreOf, out eff);
            // The shared buffer is sharedMB megabytes, since 131072 longs of 8 bytes make 1 MB;
            // for example, 4 logical CPUs give 32 MB, and 8 or more are capped at 64 MB.
            int sharedMB = Math.Min(64, 8 * n);
            var shared = new long[sharedMB * 131072];
            var work = new CpuWorkloads[n];
            // Every workload object is built over the same shared array, with its own index and
            // the CPU count.
            for (int i = 0; i < n; i++) work[i] = new CpuWorkloads(shared, i, n);
            var load = new CpuLoad { Errs = new int[n * 5], IntRuns = new long[n] };
            bool refBad;
            // Runs before the worker threads start, so Ref and RefOk are final before any worker
            // reads them.
            string refNote = CpuReference(work, load, out refBad);

            // 단계 길이: 빠름(3분 미만)은 모든 코어만. 표준·정밀은 한 코어씩(코어마다 1~10초) → 모든 코어 → 부하 반복(1/6)
            bool full = seconds >= 180;
            // With the topology, one logical CPU per core runs (its sibling rests); without it,
            // every logical CPU takes a turn.
            List<int> reps = Enumerable.Range(0, n).Where(i => coreOf == null || Array.IndexOf(coreOf, coreOf[i]) == i).ToList();
            // Seconds per core turn, from a quarter of the test. With 600 seconds and 8 cores,
            // 600/4/8 = 18 is capped at 10. With 180 seconds and 64 cores, integer division gives
            // 0, which is raised to 1.
            int per = full ? Math.Max(1, Math.Min(10, seconds / 4 / reps.Count)) : 0;
            // The on/off phase takes a sixth of the test, for example 100 seconds of a 600-second
            // run.
            int pulse = full ? seconds / 6 : 0;
            // The rest goes to all cores, with at least 10 seconds. For 600 seconds, 8 cores and
            // 10 seconds each: 600 - 80 - 100 = 420. A quick test puts all of its seconds here.
            int allSecs = full ? Math.Max(10, seconds - per * reps.Count - pulse) : seconds;
            // planned is the expected number of one-second ticks across all phases and is the
            // progress denominator; done is the tick counter that tick advances.
            int planned = (full ? per * reps.Count : 0) + allSecs + pulse, done = 0;

            var threads = new List<Thread>();
            for (int i = 0; i < n; i++)
            {
                int me = i;
                // me is copied per iteration so each lambda captures its own index rather than the
                // shared loop variable; background threads cannot keep the process alive.
                var t = new Thread(() => CpuWorker(me, load, work[me], fault)) { IsBackground = true };
                t.Start();
                threads.Add(t);
            }
            // A core keeps NaN when its turn was cut short or never ran, so the sweep judgement
            // can tell it apart from a measured rate.
            var rate = Enumerable.Repeat(double.NaN, n).ToArray();
            var all = new List<CpuSample>();
            var temps = new List<double>();
            bool overheat = false;
            // Score is kind-0 runs per second across all CPUs, times IntRounds / 1000.
            double baseMHz, unit = CpuWorkloads.IntRounds / 1000.0;
            var sw = Stopwatch.StartNew();
            try
            {
                // The clock reader lives only for the sampling loop and is disposed before the
                // workers are joined.
                using (var clk = new CpuClock())
                {
                    baseMHz = clk.BaseMHz;
                    // mark is the target end of the current second on the stopwatch; moving it by
                    // exactly 1000 ms keeps later ticks on the same grid even when one sample runs
                    // late.
                    long mark = 0, lastRuns = 0, lastMs = 0;
                    // 다음 1초가 끝날 때까지 기다렸다가 잰다. 중지면 null
                    Func<string, CpuSample> tick = what =>
                    {
                        mark += 1000;
                        long wait = mark - sw.ElapsedMilliseconds;
                        // WaitOne returns true only when cancellation is signalled, so a cancelled
                        // wait yields null; when the tick is already late, wait is not positive
                        // and there is no wait at all.
                        if (wait > 0 && ct.WaitHandle.WaitOne((int)wait)) return null;
                        long runs = 0, ms = sw.ElapsedMilliseconds;
                        for (int i = 0; i < n; i++) runs += Interlocked.Read(ref load.IntRuns[i]);
                        string src;
                        // The run and time deltas cover the time since the previous tick, and
                        // Math.Max(1, …) keeps the division defined if two reads land in the same
                        // millisecond.
                        var s = new CpuSample { Score = (runs - lastRuns) * unit * 1000 / Math.Max(1, ms - lastMs), ClockMHz = clk.Read(), TempC = Checks.CpuTemp(out src) };
                        lastRuns = runs; lastMs = ms;
                        temps.Add(s.TempC);
                        done++;
                        // The percentage is capped at 100 because planned can undercount when a
                        // phase is cut short and the next one starts.
                        say(Math.Min(100, done * 100 / planned), "CPU 부하 테스트 — " + what + " (" + done + "/" + planned + "초"
                            + (double.IsNaN(s.TempC) ? "" : " · " + s.TempC.ToString("0") + "°C") + ")");
                        // overheat is only ever set to true here, so once ten hot seconds occur,
                        // halt stays true for the rest of the run.
                        if (realSensor && CpuOverheat(temps, tj)) overheat = true;
                        return s;
                    };
                    Func<bool> halt = () => overheat || ct.IsCancellationRequested;

                    if (full)
                    {
                        // In phase 0 only the worker whose index equals Only runs; every other
                        // worker sleeps in 5 ms steps.
                        load.Phase = 0;
                        foreach (int i in reps)
                        {
                            if (halt()) break;
                            load.Only = i;
                            // The baseline run count and time for this core's turn, taken when its
                            // turn starts.
                            long r0 = Interlocked.Read(ref load.IntRuns[i]), t0 = sw.ElapsedMilliseconds;
                            int s = 0;
                            while (s < per && !halt() && tick("한 코어씩: 논리 CPU " + i) != null) s++;
                            // A rate is stored only when all per seconds completed, and it uses
                            // the measured elapsed time rather than per, so tick lateness does not
                            // skew it.
                            if (s == per) rate[i] = (Interlocked.Read(ref load.IntRuns[i]) - r0) * unit * 1000 / (sw.ElapsedMilliseconds - t0);
                        }
                    }
                    // Only is cleared before Phase becomes 1, and in phase 1 every worker runs
                    // regardless of Only.
                    load.Only = -1;
                    load.Phase = 1;
                    // Thermal gets only these samples: single-core boost and idle seconds would
                    // read as a drop between early and late.
                    for (int s = 1; s <= allSecs && !halt(); s++)
                    {
                        // tick blocks until the end of the second and returns null on
                        // cancellation.
                        CpuSample x = tick("모든 코어");
                        if (x == null) break;
                        // Sec counts all-core seconds from 1, so the warm-up filter and thermal
                        // judgement see times relative to the start of full load.
                        x.Sec = s;
                        all.Add(x);
                    }
                    // Phase 2 is used only in the standard and precise tests; a quick test never
                    // reaches the pulse loop because pulse is 0.
                    if (full) load.Phase = 2;
                    for (int s = 0; s < pulse && !halt(); s++)
                    {
                        // Even seconds load and odd seconds rest: s = 0 is on, s = 1 is off, and
                        // so on. Off is set before tick waits, so the whole second follows it.
                        load.Off = s % 2 == 1;
                        if (tick("부하 반복 (1초 켜기/끄기)") == null) break;
                    }
                }
            }
            finally
            {
                // The finally block stops and joins the workers even when sampling throws; Join
                // waits for each worker to finish its current operation.
                load.Stop = true;
                foreach (var t in threads) t.Join();
            }

            // Read after the join, so it reflects cancellation at any point during the run.
            bool stopped = ct.IsCancellationRequested;
            string secsRun = sw.Elapsed.TotalSeconds.ToString("0") + "초";
            // For a full run, CpuDuration gives the planned length, for example "10분" for 600
            // seconds.
            string ran = stopped ? "중지됨, " + secsRun + " 실행" : overheat ? "한계 온도로 " + secsRun + "에 멈춤" : CpuDuration(seconds);
            var rows = new List<Row>();
            Row bg = CpuJudge.Background(g, busy, top);
            if (bg != null) rows.Add(bg);
            // The per-core sweep is judged only for full runs, because quick runs never fill rate.
            CpuSweep sweep = full ? CpuJudge.Sweep(g, rate, coreOf, eff, per) : null;
            if (sweep != null) rows.Add(sweep.Row);
            // The accuracy judgement gets the raw per-CPU, per-kind counts, whether every worker
            // was pinned, the reference outcome and the per-phase counts.
            CpuAccuracy acc = CpuJudge.Accuracy(g, load.Errs, n, coreOf, load.Pinned == n, sharedMB, ran, refBad, refNote, load.FirstError, stopped, load.PhaseErr);
            rows.Add(acc.Row);
            // 테스트 중 Windows에 기록된 하드웨어 오류 (이벤트 로그를 못 읽으면 -1)
            int whea;
            var wheaText = new StringBuilder();
            // The lookup window runs from the start of preparation to now, so hardware errors
            // logged while the reference was computed also count; any exception becomes -1.
            try { whea = CpuWhea((long)(DateTime.UtcNow - began).TotalMilliseconds, wheaText); }
            catch { whea = -1; }
            rows.Add(whea < 0 ? new Row(g, "  하드웨어 오류 (WHEA)", "확인 불가 — 이벤트 로그를 읽을 수 없음", St.Info)
                : whea == 0 ? new Row(g, "  하드웨어 오류 (WHEA)", "없음 — 테스트 중 기록된 하드웨어 오류 없음", St.Ok)
                : new Row(g, "  하드웨어 오류 (WHEA)", whea + "건 — 테스트 중 CPU·메모리·PCIe 등 하드웨어가 오류를 보고함", St.Bad) { Details = "테스트 중 기록된 WHEA 하드웨어 오류 (최근 10건)" + Environment.NewLine + wheaText });
            CpuThermal th = CpuJudge.Thermal(g, all, baseMHz, cpuName, startTemp, tempSource, overheat, CpuTempSensor.Why);
            rows.AddRange(th.Rows);
            // 같은 모델 비교: 점수는 워밍업 뒤 모든 코어 구간의 평균
            var scored = all.Where(x => x.Sec > CpuJudge.Warmup).ToList();
            long score = scored.Count == 0 ? 0 : (long)scored.Average(x => x.Score);
            string cmpReason = null;
            // A comparison is made only for an unstopped run that did not overheat and has a
            // positive score.
            if (Uploader.Configured && !stopped && !overheat && score > 0)
            {
                string json = Uploader.Compare("cpu", cpuName, seconds, score);   // 서버의 같은 모델 통계
                Row cmp = CpuJudge.Compare(g, score, seconds, json, out cmpReason);
                if (cmp != null) rows.Add(cmp);
            }

            // 판정: 문제가 있으면 그 이유들, 없으면 정상 문구
            var reasons = new List<string>();
            St worst = St.Ok;
            // add keeps the highest status seen so far and collects every reason in the order
            // added.
            Action<St, string> add = (st, why) => { if (st > worst) worst = st; reasons.Add(why); };
            // Reasons are added in a fixed order: accuracy, WHEA, thermal, sweep. That order is
            // the order they appear in the verdict text.
            if (acc.Row.Status == St.Bad) add(St.Bad, acc.Reason);
            if (whea > 0) add(St.Bad, "하드웨어 오류(WHEA) " + whea + "건");
            if (th.Status != St.Ok) add(th.Status, th.Reason);
            if (sweep != null && sweep.Status == St.Warn) add(St.Warn, sweep.Reason);
            // The comparison's reason counts only when it is the sole cause.
            if (reasons.Count == 0 && cmpReason != null) add(St.Warn, "성능 낮음 — " + cmpReason);
            // Problems take priority; otherwise a stopped run states what was clean up to that
            // point, and a finished run gets the judge's normal text.
            string verdict = reasons.Count > 0 ? string.Join(" · ", reasons) + " (" + ran + ")"
                : stopped ? "중지됨 — " + secsRun + "까지 계산 오류·하드웨어 오류 없음" + (th.TempJudged ? "" : " (발열은 판정 못 함: " + th.TempWhy + ")")
                : CpuJudge.OkVerdict(seconds, th);
            // The unreadable-log note is added only when no other reason exists, so a verdict with
            // problems stays short.
            if (whea < 0 && reasons.Count == 0) verdict += " · 하드웨어 오류 기록은 확인 못 함";
            // The summary goes to index 0. A stopped run with no problems is marked Info rather
            // than Ok, and its details come from the first thermal row when there is one.
            rows.Insert(0, new Row(g, "CPU 부하 테스트", verdict, reasons.Count > 0 ? worst : stopped ? St.Info : St.Ok)
            {
                Details = th.Rows.Count > 0 ? th.Rows[0].Details : null
            });
            return rows;
        }

        static string CpuDuration(int seconds)
        {
            // Whole minutes are shown in minutes and anything else in seconds: 600 gives "10분", 90
            // gives "90초".
            return seconds % 60 == 0 ? seconds / 60 + "분" : seconds + "초";
        }

        /// <summary>한계 온도 멈춤: 마지막 10초가 모두 한계(tj) 이상이면 true</summary>
        internal static bool CpuOverheat(IList<double> temps, double tj)
        {
            // NaN fails the comparison, so a missed reading breaks the run of hot seconds.
            return temps.Count >= 10 && temps.Skip(temps.Count - 10).All(t => t >= tj);
        }

        // 부하 스레드 하나: 자기 논리 CPU에 묶고, 켜져 있는 동안 다섯 연산을 돌아가며 기준값과 비교한다.
        static void CpuWorker(int i, CpuLoad load, CpuWorkloads w, Func<int, int, ulong, ulong> fault)
        {
            // A failed pin still lets the worker run; it only leaves Pinned below the CPU count.
            if (PinTo(i)) Interlocked.Increment(ref load.Pinned);
            // k cycles through the five operation kinds 0 to 4 in turn, so every kind gets equal
            // runs.
            int k = 0;
            while (!load.Stop)
            {
                // Phase is read once per loop so the error is booked to the phase this run
                // belonged to; the idle check below means ph is never -1 when counted.
                int ph = load.Phase;
                // A worker idles while waiting, during off seconds, and in phase 0 when it is not
                // the selected CPU.
                if (ph < 0 || load.Off || (ph == 0 && load.Only != i)) { Thread.Sleep(5); continue; }
                bool bad;
                try
                {
                    ulong v = w.Run(k);
                    // The test hook may replace the result to simulate a wrong answer on a chosen
                    // CPU and kind.
                    if (fault != null) v = fault(i, k, v);
                    // A run counts as wrong only when this kind has a reference and the result
                    // differs from it.
                    bad = load.RefOk[k] && v != load.Ref[k];
                }
                catch (Exception e)
                {
                    bad = true;
                    // An exception counts as an error for this kind, and only the first message
                    // from any worker is kept.
                    Interlocked.CompareExchange(ref load.FirstError, "논리 CPU " + i + " " + CpuWorkloads.Names[k] + ": " + e.Message, null);
                }
                // Both counters use Interlocked because all workers write PhaseErr, and the
                // driving thread reads Errs after the join.
                if (bad) { Interlocked.Increment(ref load.Errs[i * 5 + k]); Interlocked.Increment(ref load.PhaseErr[ph]); }
                // One increment per completed kind-0 operation, that is once per cycle, whether it
                // passed or failed.
                if (k == 0) Interlocked.Increment(ref load.IntRuns[i]);
                k = (k + 1) % 5;
            }
        }

        // 기준값: 논리 CPU 최대 세 개에서 동시에 한 번씩 돌려 연산마다 다수결. 코어끼리 다르면 그 설명을 돌려준다.
        static string CpuReference(CpuWorkloads[] work, CpuLoad load, out bool refBad)
        {
            // At most three CPUs vote; a one-CPU machine has a single voter whose result becomes
            // the reference.
            int m = Math.Min(3, work.Length);
            var got = new ulong?[m, 5];   // null: 그 연산이 예외로 끝남 (투표 없음)
            // Each thread pins to CPU j and writes only row j of got, so the threads share no
            // cells and need no locks.
            var ts = Enumerable.Range(0, m).Select(j => new Thread(() =>
            {
                PinTo(j);
                // An exception leaves that cell null, which removes this CPU's vote for that kind.
                for (int k = 0; k < 5; k++) try { got[j, k] = work[j].Run(k); } catch { }
            })).ToList();
            ts.ForEach(t => t.Start());
            ts.ForEach(t => t.Join());
            refBad = false;
            var differ = new List<string>();
            for (int k = 0; k < 5; k++)
            {
                // The results are grouped by value, with the largest group first; CPUs that threw
                // are left out of the grouping.
                var votes = Enumerable.Range(0, m).Where(j => got[j, k].HasValue).GroupBy(j => got[j, k].Value).OrderByDescending(v => v.Count()).ToList();
                // Any disagreement, or a missing vote, names the kind in differ, even when a
                // majority still exists.
                if (votes.Count != 1 || votes[0].Count() < m) differ.Add(CpuWorkloads.Names[k]);
                // A majority needs more than half of all the CPUs asked. Without one, that kind is
                // not checked.
                load.RefOk[k] = votes.Count > 0 && votes[0].Count() * 2 > m;
                // With m = 3, results A, A, B give a reference of A, because 2 × 2 > 3. Results A,
                // B and one exception give no reference, since 1 × 2 is not above 3, so refBad is
                // set.
                if (load.RefOk[k]) load.Ref[k] = votes[0].Key; else refBad = true;
            }
            // Returns null when all voters agreed on every kind; otherwise it names the kinds that
            // differed.
            return differ.Count == 0 ? null : "기준값 계산에서 코어마다 결과가 다름: " + string.Join("·", differ);
        }

        /// <summary>
        /// Native id of the current thread, matched against ProcessThread.Id to find this thread's
        /// process entry.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetLogicalProcessorInformationEx(int relation, IntPtr buffer, ref int length);

        // 지금 스레드를 논리 CPU i(프로세서 그룹 0의 64개까지)에 묶는다. 안 되면 false (Mono 등)
        static bool PinTo(int i)
        {
            // Any failure, including platforms without the affinity API, falls to the final return
            // false.
            try
            {
                // The mask below is one 64-bit value, so logical CPUs 64 and above are not pinned.
                if (i >= 64) return false;
                // Affinity is set on the operating-system thread, so the managed thread is asked
                // to stay on that same thread.
                Thread.BeginThreadAffinity();
                uint id = GetCurrentThreadId();
                // The process threads are searched for the entry with the current native id, and
                // the mask sets only bit i.
                foreach (ProcessThread t in Process.GetCurrentProcess().Threads)
                    if (t.Id == id) { t.ProcessorAffinity = (IntPtr)(1L << i); return true; }
            }
            catch { }
            return false;
        }

        // 논리 CPU별 물리 코어 번호와 효율 등급 (GetLogicalProcessorInformationEx, 그룹 0). 못 읽으면 둘 다 null
        static void CpuTopology(int n, out int[] coreOf, out byte[] eff)
        {
            // Both outputs start as null so every early return or exception reports that no
            // topology is known.
            coreOf = null; eff = null;
            IntPtr buf = IntPtr.Zero;
            try
            {
                int len = 0;
                // The first call passes no buffer only to learn the needed length in len; its
                // return value is ignored.
                GetLogicalProcessorInformationEx(0, IntPtr.Zero, ref len);   // 0 = RelationProcessorCore; 먼저 크기만
                buf = Marshal.AllocHGlobal(len);
                // A failed second call returns with both outputs still null; finally still frees
                // the buffer.
                if (!GetLogicalProcessorInformationEx(0, buf, ref len)) return;
                // -1 marks a logical CPU that no record has claimed yet.
                int[] c = Enumerable.Repeat(-1, n).ToArray();
                var e = new byte[n];
                // Each record: Relationship, Size, then PROCESSOR_RELATIONSHIP with EfficiencyClass
                // at +9 and the first GROUP_AFFINITY (Mask, then Group) at +32.
                for (int off = 0, core = 0; off < len; off += Marshal.ReadInt32(buf, off + 4), core++)
                {
                    // Records whose first affinity is in a group other than 0 are skipped; the
                    // group field follows the pointer-sized mask.
                    if (Marshal.ReadInt16(buf, off + 32 + IntPtr.Size) != 0) continue;
                    // On 32-bit processes the mask is 4 bytes; casting it to uint stops bit 31
                    // from sign-extending into higher bits.
                    long mask = IntPtr.Size == 8 ? Marshal.ReadInt64(buf, off + 32) : (uint)Marshal.ReadInt32(buf, off + 32);
                    // core is the record index, so two logical CPUs in the same core record share
                    // a number, and skipped records still use one.
                    for (int i = 0; i < n && i < 64; i++)
                        if ((mask >> i & 1) != 0) { c[i] = core; e[i] = Marshal.ReadByte(buf, off + 9); }
                }
                // A result is kept only when every logical CPU got a core, so a partial map never
                // reaches the callers.
                if (c.All(x => x >= 0)) { coreOf = c; eff = e; }
            }
            catch { }
            finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); }
        }

        // 최근 ms 밀리초 안의 WHEA 기록 수 (최근 10건은 sb에). 이벤트 로그를 못 읽으면 예외 —
        // System.Diagnostics.Eventing이 없는 런타임에서는 이 메서드를 부르는 순간 나므로 부르는 쪽에서 잡는다.
        static int CpuWhea(long ms, StringBuilder sb)
        {
            int count = 0;
            // The query matches records newer than ms milliseconds ago, newest first, so the first
            // ten read are the latest ten.
            var q = new EventLogQuery("System", PathType.LogName, "*[System[" + Checks.FWhea + " and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]") { ReverseDirection = true };
            using (var reader = new EventLogReader(q))
            {
                EventRecord e;
                while ((e = reader.ReadEvent()) != null)
                    using (e) if (++count <= 10) Checks.AppendEvent(sb, e, Checks.Describe(e));
            }
            return count;
        }

        #endregion
        // ---- 그래픽카드 테스트: GlStress 창에 부하를 걸고 1초마다 FPS·센서를 잰다.
        // 빠름은 연산만, 표준·정밀은 VRAM 시험 → 연산 60% → 메모리 집중 20% → 1초 켜기/끄기 20%.
        internal static List<Row> Gpu(int seconds, Action<int, string> progress, CancellationToken ct)
        {
            // A no-op callback lets the rest of the method and GpuRun call progress unchecked.
            if (progress == null) progress = (p, m) => { };
            progress(0, "그래픽카드 테스트 준비 중...");
            string target = GpuTarget();
            List<KeyValuePair<string, double>> top;
            // Background GPU use is judged before the load window opens, so this test's own
            // rendering does not count.
            Row busy = GpuJudge.Background(Groups.Test, GpuInfo.Busy(out top), top);
            // A sensor snapshot taken before load supplies the starting temperature, maximum clock
            // and memory figures.
            GpuSensors.Snapshot snap0 = target == null ? null : GpuSensors.Read(target);
            var gl = new GlStress(Scale());
            // Tests of 300 seconds or more add the VRAM check and the memory and on/off phases;
            // shorter ones leave ComputeMs at the value GpuRun treats as not full.
            if (seconds >= 300)
            {
                // 여유 그래픽 메모리에서 드라이버·화면 몫 256MB를 남긴다. NVIDIA가 아니면 전용 메모리의 3/4.
                long budget = snap0 != null && snap0.MemTotalMB > 0 && snap0.MemUsedMB >= 0
                    ? snap0.MemTotalMB - snap0.MemUsedMB - 256
                    : Checks.GpuDedicatedBytes(target) / (1024 * 1024) * 3 / 4;
                // The VRAM check lasts a tenth of the test, for example 60 seconds of 600, and is
                // turned off when the budget is not positive.
                if (budget > 0) gl.VramSecs = seconds / 10;
                gl.VramBudgetMB = budget;
                // Reads the live used memory on demand, returning -1 when the card has no sensor
                // reading.
                gl.VramUsedMB = () => { var s = target == null ? null : GpuSensors.Read(target); return s == null ? -1 : s.MemUsedMB; };
                // The compute phase takes 600 ms per test second, which is 60% of the run, and the
                // memory-heavy phase takes 20%; the rest is on/off.
                gl.ComputeMs = seconds * 600L;
                gl.MemoryMs = seconds * 200L;
            }
            List<Row> rows = GpuRun(gl, seconds, target, snap0, progress, ct);
            // 시작 전 사용 안내는 종합 판정 바로 아래
            if (busy != null) rows.Insert(1, busy);
            return rows;
        }

        // 부하를 돌리고 판정 행을 만든다 (맨 앞은 종합 판정 행).
        internal static List<Row> GpuRun(GlStress gl, int seconds, string target, GpuSensors.Snapshot snap0, Action<int, string> progress, CancellationToken ct)
        {
            string g = Groups.Test;
            // Gpu sets ComputeMs only for full tests, so long.MaxValue means a compute-only run.
            bool full = gl.ComputeMs != long.MaxValue;
            double tlimit = GpuSensors.NvidiaSlowdownTemp();
            // 한계 온도를 모르면 GpuSensors.TempStatus 의 나쁨 경계
            if (double.IsNaN(tlimit)) tlimit = 90;
            // Local time, matched by GpuDriverEvents, which also measures with DateTime.Now.
            DateTime start = DateTime.Now;
            var all = new List<GpuSample>();
            int stalls = 0, hot = 0;
            // frames and last hold the frame count and time at the previous sample, so each FPS
            // figure covers only the last interval.
            long frames = 0; double last = 0;
            double ran = GlLoad(gl, seconds, "그래픽카드 테스트", progress, ct, sec =>
            {
                long f = Interlocked.Read(ref gl.Frames);
                // FPS is frames drawn since the previous sample divided by the seconds since then,
                // tagged with the GlStress phase at that moment.
                var x = new GpuSample { Sec = sec, Fps = (f - frames) / (sec - last), Phase = gl.Phase };
                var s = target == null ? null : GpuSensors.Read(target);
                if (s != null)
                {
                    // A zero or negative graphics clock is stored as NaN so it does not drag down
                    // clock statistics.
                    x.ClockMHz = s.ClockGr > 0 ? s.ClockGr : double.NaN; x.TempC = s.TempC; x.PowerW = s.PowerW;
                    x.Util = s.Util; x.FanPct = s.FanPct; x.FanRpm = s.FanRpm; x.Throttle = s.Throttle;
                }
                // 화면 멈춤: 평균 초당 5장 넘게 그리던(목표 25장) 창이 보이는데 한 장도 못 그린 1초. 켜기/끄기
                // 구간은 쉬는 초가 있어 빼고, 그보다 느린 렌더러(소프트웨어)는 원래 빈 초가 있어 세지 않는다.
                if (f == frames && !gl.Minimized && x.Phase != 2 && f >= 5 * sec) stalls++;
                // Counts consecutive seconds at or above the limit; a cooler second, or a NaN
                // temperature, which compares false, resets it to 0.
                hot = x.TempC >= tlimit ? hot + 1 : 0;
                all.Add(x); frames = f; last = sec;
                gl.Overlay = (double.IsNaN(x.TempC) ? "" : "온도 " + x.TempC.ToString("0") + "°C  ·  ") + "남은 시간 " + Math.Max(0, seconds - (int)Math.Round(sec)) + "초";
                // 한계 온도가 10초 이어지면 멈춘다
                return hot < 10;
            });
            // hot can reach 10 only through the stop condition, so this marks an early stop for
            // heat.
            bool overheat = hot >= 10;
            // When GL never started, a single row replaces the whole report.
            if (!gl.Started && gl.Error != null)
                return new List<Row> { new Row(g, "그래픽카드 테스트", "실행 못 함 — " + gl.Error, St.Warn) };

            // ran is the last sampled elapsed time, so any early end, whether from cancel, heat, a
            // closed window or an error, counts as stopped.
            bool stopped = ran < seconds;
            string ranText = stopped ? Dur((int)ran) + "에서 중지" : Dur(seconds);
            var rows = new List<Row>();
            var issues = new List<KeyValuePair<St, string>>();
            St st; string why;
            Row targetRow = GpuJudge.Target(g, target, gl.Renderer);
            if (targetRow != null)
            {
                rows.Add(targetRow);
                // The issue reason is the text before " — " in the target row's value.
                issues.Add(new KeyValuePair<St, string>(St.Warn, targetRow.Value.Substring(0, targetRow.Value.IndexOf(" — "))));
            }
            if (full)
            {
                // When the VRAM check did not run, the skip reason says the memory size is unknown
                // in place of GlStress's own reason.
                rows.Add(GpuJudge.Vram(g, gl.VramTextures, gl.VramPasses, gl.VramErrors, gl.VramErrTex, gl.VramUsedBefore, gl.VramUsedAfter,
                    gl.VramSeconds, gl.VramSecs > 0 ? gl.VramSkip : "그래픽 메모리 크기를 알 수 없음", out st, out why));
                issues.Add(new KeyValuePair<St, string>(st, why));
            }
            // The render row is added only when at least one result check ran.
            if (gl.Checks > 0)
            {
                rows.Add(GpuJudge.Render(g, gl.SceneChecks, gl.SceneErrors, ranText, stopped));
                if (gl.Errors > 0) issues.Add(new KeyValuePair<St, string>(St.Bad, "렌더링 결과가 " + gl.Errors + "회 달라짐"));
            }
            rows.AddRange(GpuLoadRows(g, all, gl, tlimit, snap0, overheat, issues));
            int tdr, nv = 0, other = 0;
            // 이벤트 로그를 못 읽으면(형식을 못 불러오는 곳 포함) -1
            try { tdr = GpuDriverEvents(start, out nv, out other); } catch { tdr = -1; }
            // Driver resets, driver errors, GL errors and screen stalls are judged together in one
            // row.
            rows.Add(GpuJudge.Driver(g, tdr, nv, other, gl.GlErrors, gl.FirstGlError, stalls, out st, out why));
            issues.Add(new KeyValuePair<St, string>(st, why));
            if (gl.Error != null)
            {
                rows.Add(new Row(g, "  실행 오류", gl.Error, St.Warn));
                issues.Add(new KeyValuePair<St, string>(St.Warn, "테스트 중 오류로 멈춤"));
            }
            // 같은 모델 비교: 서버가 있고 끝까지 돌았을 때만. 점수는 작업량 × 연산 구간 FPS.
            string cmpWhy = null;
            St cmpSt = St.Ok;
            if (Uploader.Configured && target != null && !stopped && gl.ComputeSeconds > 0)
            {
                // Score = work per frame × frames in the compute phase ÷ compute seconds.
                long score = (long)(gl.Work * gl.ComputeFrames / gl.ComputeSeconds);
                string json = Uploader.Compare("gpu", target, seconds, score);
                Row cmp = json == null ? null : GpuJudge.Compare(g, score, seconds, target, json, out cmpWhy);
                // cmpSt keeps the comparison row's own status, which becomes the overall status
                // only when it is the sole finding.
                if (cmp != null) { rows.Add(cmp); cmpSt = cmp.Status; }
            }

            // 종합 판정: 가장 심각한 문제들. 성능 비교는 다른 문제가 없을 때만 사유가 된다.
            var bad = issues.Where(i => i.Key >= St.Warn && i.Value != null).ToList();
            St worst = bad.Count > 0 ? bad.Max(i => i.Key) : St.Ok;
            string verdict;
            // Only reasons at the worst level are joined, so one Bad beside two Warns shows only
            // the Bad text.
            if (bad.Count > 0) verdict = string.Join(" · ", bad.Where(i => i.Key == worst).Select(i => i.Value)) + " (" + ranText + ")";
            else if (cmpWhy != null) { worst = cmpSt; verdict = "성능 낮음 — " + cmpWhy + " (" + ranText + ")"; }
            else if (stopped) { worst = St.Info; verdict = "중지됨 (" + ranText + ") — 그때까지 이상 없음"; }
            else verdict = "정상 — 렌더링" + (full ? "·그래픽 메모리" : "") + " 오류, 드라이버 멈춤, 발열 징후 없음 (" + ranText + ")";
            // The summary is always inserted first, which the caller relies on when adding the
            // background row at index 1.
            rows.Insert(0, new Row(g, "그래픽카드 테스트", verdict, worst));
            return rows;
        }

        // 1초 표본을 구간별로 나눠 판정: 연산(0)은 온도·성능 유지, 메모리 집중(1)·켜기/끄기(2)는 구간 판정.
        internal static List<Row> GpuLoadRows(string g, List<GpuSample> all, GlStress gl, double tlimit, GpuSensors.Snapshot snap0, bool overheat, List<KeyValuePair<St, string>> issues)
        {
            var rows = new List<Row>();
            // Temperature and clock hold are judged only on compute seconds, since memory and
            // on/off seconds vary load on purpose.
            GpuThermal t = GpuJudge.Thermal(g, all.Where(x => x.Phase == 0).ToList(), tlimit, snap0 == null ? double.NaN : snap0.TempC,
                snap0 == null ? null : snap0.Source, snap0 == null ? -1 : snap0.ClockGrMax, overheat);
            rows.AddRange(t.Rows);
            issues.Add(new KeyValuePair<St, string>(t.Status, t.Reason));
            // The same full-test check as GpuRun: the phase rows exist only when the compute phase
            // had a set length.
            if (gl.ComputeMs != long.MaxValue)
            {
                St st; string why;
                rows.AddRange(GpuJudge.Phases(g, all.Where(x => x.Phase == 1).ToList(), all.Where(x => x.Phase == 2).ToList(),
                    gl.MemChecks, gl.MemErrors, gl.MemSkip, out st, out why));
                issues.Add(new KeyValuePair<St, string>(st, why));
            }
            return rows;
        }

        // 점검 대상 그래픽카드: 전용 메모리가 가장 큰 것. WMI를 못 읽으면 nvidia-smi 가 보는 첫 카드.
        static string GpuTarget()
        {
            // bestMem starts at -1, so a named card with zero or unknown memory can still be
            // chosen.
            string best = null;
            long bestMem = -1;
            try
            {
                foreach (ManagementObject v in Checks.Wmi("SELECT Name, AdapterRAM FROM Win32_VideoController"))
                {
                    string name = Checks.Str(v, "Name");
                    // The dedicated memory size is preferred, with AdapterRAM used only when it is
                    // not positive.
                    long mem = Checks.GpuDedicatedBytes(name);
                    if (mem <= 0) mem = Checks.Num(v, "AdapterRAM");
                    // Only a strictly larger size replaces the choice, so on a tie the first card
                    // listed wins.
                    if (name.Length > 0 && mem > bestMem) { best = name; bestMem = mem; }
                }
            }
            catch { }
            // Used when WMI threw or listed no named card.
            if (best == null) best = GpuSensors.Nvidia(false).Select(s => s.Name).FirstOrDefault();
            return best;
        }

        // 테스트 중(start 이후) 시스템 로그의 TDR 수. nv·other 는 그래픽 드라이버 오류(nvlddmkm / 그 밖).
        // 이벤트 로그 형식이 없는 곳에서는 이 메서드를 부르는 순간 예외가 나므로 부르는 쪽이 잡는다.
        static int GpuDriverEvents(DateTime start, out int nv, out int other)
        {
            // The window is the test's length plus one second of margin, so events at the very
            // start are not missed.
            long ms = (long)(DateTime.Now - start).TotalMilliseconds + 1000;
            int tdr = 0;
            nv = other = 0;
            // Both filters use the same time window; each match is counted under the filter that
            // found it.
            foreach (string filter in new[] { Checks.FTdr, Checks.FGpuDriver })
            {
                var q = new EventLogQuery("System", PathType.LogName, "*[System[" + filter + " and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]");
                using (var reader = new EventLogReader(q))
                {
                    EventRecord e;
                    while ((e = reader.ReadEvent()) != null)
                        using (e)
                        {
                            // Driver-error events are split by provider name into the NVIDIA
                            // driver and everything else.
                            if (filter == Checks.FTdr) tdr++;
                            else if (e.ProviderName == "nvlddmkm") nv++;
                            else other++;
                        }
                }
            }
            return tdr;
        }

        // GlStress 를 자기 스레드에서 돌리고(창 메시지도 그 스레드가 처리), 부하가 시작되면 seconds 동안
        // 1초마다 sample(경과 초)을 부른다. sample 이 false 면 일찍 멈춘다. GL을 못 띄우면 Started 없이
        // Closed 가 되므로 둘 중 하나를 기다린다. 돌린 초를 돌려준다.
        static double GlLoad(GlStress gl, int seconds, string what, Action<int, string> progress, CancellationToken ct, Func<double, bool> sample)
        {
            // A background thread cannot keep the process alive; STA suits the window that
            // GlStress creates on it.
            var t = new Thread(gl.Run) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Waits until GL starts, the window closes or the user cancels, repeating the
            // preparing message every 200 ms.
            while (!gl.Started && !gl.Closed && !ct.IsCancellationRequested)
            {
                progress(0, what + " 준비 중..." + (gl.VramSecs > 0 ? " (그래픽 메모리 시험 포함)" : ""));
                Thread.Sleep(200);
            }
            double sec = 0;
            while (gl.Started && !ct.IsCancellationRequested && sec < seconds)
            {
                // Sleeps to the next whole second of GlStress's clock; at 3.25 seconds it sleeps
                // 750 ms, so samples fall near whole seconds.
                Thread.Sleep(1000 - (int)(gl.Clock.ElapsedMilliseconds % 1000));
                if (gl.Closed) break;
                // sec is the actual elapsed time, not a tick count, so rates use the true
                // interval.
                sec = gl.Clock.Elapsed.TotalSeconds;
                // Capped at 99 so 100 is left for the caller once judging is done.
                progress((int)Math.Min(99, sec * 100 / seconds), what + " 중... " + Math.Max(0, seconds - (int)Math.Round(sec)) + "초 남음");
                if (!sample(sec)) break;
            }
            // Stop is set and the thread joined on every path, so the window is gone before the
            // rows are built; 0 is returned if load never started.
            gl.Stop = true;
            t.Join();
            return sec;
        }

        static float Scale()
        {
            // The screen's DPI relative to 96, for example 1.5 at 144 DPI, or 1 when the screen
            // cannot be read.
            try { using (Graphics gr = Graphics.FromHwnd(IntPtr.Zero)) return gr.DpiX / 96f; }
            catch { return 1f; }
        }

        /// <summary>
        /// 59 gives "59초", 120 gives "2분" and 125 gives "2분 5초".
        /// </summary>
        static string Dur(int s) { return s < 60 ? s + "초" : s / 60 + "분" + (s % 60 > 0 ? " " + s % 60 + "초" : ""); }

        // ---- PCIe 부하 확인: 짧은 부하를 거는 동안 nvidia-smi 의 실시간 속도·폭 중 가장 높은 값을 판정
        const string PcieItem = "  부하 중 PCIe 연결";

        internal static List<Row> PcieLoad(int seconds, Action<int, string> progress, CancellationToken ct)
        {
            if (progress == null) progress = (p, m) => { };
            progress(0, "PCIe 부하 확인 준비 중...");
            // The same card choice as the graphics test, so both report on one card.
            string target = GpuTarget();
            // 최대 속도·폭과 메인보드 최대는 nvidia-smi 의 큰 조회에만 있다
            GpuSensors.Snapshot max = GpuSensors.Nvidia().FirstOrDefault(x => x.Name == target);
            // Without a known maximum width there is nothing to compare against, so the test
            // returns before any load starts.
            if (max == null || max.PcieWidthMax <= 0)
                return new List<Row> { new Row(Groups.Test, PcieItem, "측정 불가 — 실시간 PCIe 연결을 알려 주는 장치가 없음 (NVIDIA 그래픽카드만 가능)", St.Info) };
            var gl = new GlStress(Scale()) { Overlay = "PCIe 부하 확인" };
            // -1 until a sensor reading arrives; PcieRow treats a width that is not positive as
            // unreadable.
            int gen = -1, width = -1;
            var seen = new StringBuilder();
            // The callback always returns true, so only cancellation or a closed window ends the
            // load early.
            GlLoad(gl, seconds, "PCIe 부하 확인", progress, ct, sec =>
            {
                var s = GpuSensors.Read(target);
                // A missing reading skips that second without adding a line.
                if (s == null) return true;
                // Gen and width maxima are kept on their own, so they may come from different
                // seconds.
                gen = Math.Max(gen, s.PcieGen); width = Math.Max(width, s.PcieWidth);
                seen.AppendLine(sec.ToString("0").PadLeft(4) + "초  Gen" + s.PcieGen + " x" + s.PcieWidth);
                gl.Overlay = "PCIe 부하 확인  ·  지금 Gen" + s.PcieGen + " x" + s.PcieWidth + "  ·  남은 시간 " + Math.Max(0, seconds - (int)Math.Round(sec)) + "초";
                return true;
            });
            // The failure text is given only when load never started, using GlStress's error or a
            // stop message.
            return new List<Row> { PcieRow(max, gen, width, gl.Started ? null : gl.Error ?? "부하를 시작하기 전에 멈춤", seen.ToString()) };
        }

        // 부하 중 가장 높게 읽힌 속도·폭을 Checks.LinkJudge 로 판정한다 (Windows 기록 대신 실시간 값).
        internal static Row PcieRow(GpuSensors.Snapshot max, int gen, int width, string failed, string seen)
        {
            // A failure to load comes first, then a missing reading; both are Info, not a fault of
            // the link.
            if (failed != null) return new Row(Groups.Test, PcieItem, "측정 불가 — 부하를 걸지 못함: " + failed, St.Info);
            if (width <= 0) return new Row(Groups.Test, PcieItem, "측정 불가 — 부하 중 연결 정보를 읽지 못함", St.Info);
            // 메인보드 최대는 그래픽카드 최대를 넘지 않는다 (Checks.Gpu 와 같음)
            int boardGen = max.PcieGenHostMax > 0 ? (max.PcieGenMax > 0 ? Math.Min(max.PcieGenHostMax, max.PcieGenMax) : max.PcieGenHostMax) : -1;
            string note;
            // The current gen and width are judged against the card and board maxima, with -1
            // passed in the slots this check does not use.
            St st = Checks.LinkJudge(gen, width, max.PcieGenMax, max.PcieWidthMax, -1, -1, boardGen, -1, -1, out note);
            // LinkJudge 는 쉴 때 절전으로 낮아지는 속도를 참고로만 본다. 부하 중에도 낮으면 주의.
            if (st == St.Info)
            {
                // Any Info result means the speed stayed low even under load, so it is raised to
                // Warn with an explanation.
                st = St.Warn;
                note = "부하 중에도 속도 Gen" + gen + " — 최대 Gen" + (boardGen > 0 ? boardGen : max.PcieGenMax) + "보다 낮음: 메인보드 BIOS의 PCIe 속도 설정·슬롯·라이저 케이블 확인";
            }
            // The value lists what was read under load next to the card and board maxima, and the
            // details keep every one-second reading.
            return new Row(Groups.Test, PcieItem, "PCIe Gen" + gen + " x" + width + " · 그래픽카드 최대 Gen" + max.PcieGenMax + " x" + max.PcieWidthMax
                + (boardGen > 0 ? " · 메인보드 최대 Gen" + boardGen : "") + " · " + note, st)
            {
                Details = "부하 중 1초마다 읽은 PCIe 연결 (" + max.Source + ")" + Environment.NewLine + Environment.NewLine + seen
            };
        }
        // 메모리 테스트 — OS가 보고하는 여유 메모리(PC가 계속 반응하도록 전체의 10%, 최소 1GB는 남김)를
        // 64MB 조각으로 잡아 패턴마다 모두 쓴 뒤 모두 다시 읽어 비교한다.
        internal static List<Row> Memory(Action<int, string> progress, CancellationToken ct)
        {
            const string G = Groups.Test;
            long total, avail;
            // Without total and free figures no size can be planned, so the test ends with a
            // warning.
            if (!MemTest.Status(out total, out avail))
                return new List<Row> { new Row(G, "메모리 테스트", "여유 메모리를 확인하지 못함", St.Warn) };
            // A 16 GB machine keeps 1.6 GB; an 8 GB machine keeps 1 GB, because 10% is below the 1
            // GB floor.
            long keep = Math.Max(total / 10, 1L << 30);
            // With 10 GB free and 1.6 GB kept, up to 8.4 GB is tested; never negative.
            long want = Math.Max(0, avail - keep);
            var chunks = new List<IntPtr>();
            var where = new List<string>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long errors = 0;
            int passes = 0, np = MemTest.Patterns.Length;
            try
            {
                if (progress != null) progress(0, "메모리 확보 중...");
                // Chunks are added only while one more still fits within want, so the total never
                // exceeds it.
                while ((chunks.Count + 1) * MemTest.Chunk <= want && !ct.IsCancellationRequested)
                {
                    // The OS may refuse part of what it reported free; the test then uses what it got.
                    try { chunks.Add(System.Runtime.InteropServices.Marshal.AllocHGlobal((IntPtr)MemTest.Chunk)); }
                    catch (OutOfMemoryException) { break; }
                }
                // Steps count every write and compare of every chunk for each pattern; the floor
                // of 1 keeps the percentage defined when no chunk was allocated.
                int steps = Math.Max(1, 2 * np * chunks.Count), step = 0;
                for (int k = 0; k < np && !ct.IsCancellationRequested; k++)
                {
                    // All chunks are written before any is read back, so each value sits in memory
                    // across the writes to every other chunk.
                    for (int phase = 0; phase < 2 && !ct.IsCancellationRequested; phase++)
                    {
                        for (int c = 0; c < chunks.Count && !ct.IsCancellationRequested; c++, step++)
                        {
                            if (progress != null) progress(step * 100 / steps, "메모리 테스트 — 패턴 " + (k + 1) + "/" + np + (phase == 0 ? " 쓰기" : " 비교") + " · 오류 " + errors);
                            unsafe
                            {
                                var p = (ulong*)chunks[c];
                                // The seed depends only on the chunk index, so the compare pass
                                // regenerates exactly what the write pass wrote.
                                ulong seed = 0x9E3779B97F4A7C15UL * (ulong)(c + 1);
                                if (phase == 0) MemTest.Fill(p, MemTest.Chunk / 8, k, seed);
                                else errors += MemTest.Compare(p, MemTest.Chunk / 8, k, seed, c * MemTest.Chunk, where);
                            }
                        }
                    }
                    // A pattern counts as a pass only when its writes and compares were not
                    // cancelled.
                    if (!ct.IsCancellationRequested) passes++;
                }
            }
            finally
            {
                // Every allocated chunk is freed even if a fill or compare throws.
                foreach (IntPtr p in chunks) System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
            }
            bool stopped = ct.IsCancellationRequested;
            long bytes = chunks.Count * MemTest.Chunk;
            string tested = Checks.Size(bytes) + (stopped ? " 중 일부 검사 (중지됨)" : " 검사");
            var rows = new List<Row>();
            // Errors take priority; zero allocated bytes without a cancel means nothing was free
            // beyond the reserve.
            if (errors > 0)
                rows.Add(new Row(G, "메모리 테스트", "오류 " + errors + "곳 — " + tested + " · 메모리 불량 의심, Windows 메모리 진단으로 확인 권장", St.Bad)
                {
                    Details = "틀린 곳 (최대 20곳)" + Environment.NewLine + string.Join(Environment.NewLine, where)
                });
            else if (bytes == 0 && !stopped)
                rows.Add(new Row(G, "메모리 테스트", "검사할 여유 메모리가 없음 (여유 " + Checks.Size(avail) + ", " + Checks.Size(keep) + " 남김)", St.Warn));
            else
                rows.Add(new Row(G, "메모리 테스트", "오류 없음 — " + tested, stopped ? St.Info : St.Ok));
            rows.Add(new Row(G, "  검사 용량", Checks.Size(bytes) + " (여유 " + Checks.Size(avail) + " 중 " + Checks.Size(keep) + " 남김 · 전체 " + Checks.Size(total) + ")", St.Info));
            rows.Add(new Row(G, "  패스", passes + "/" + np + " (패턴 " + string.Join("·", MemTest.Patterns) + ")", St.Info));
            rows.Add(new Row(G, "  소요 시간", sw.Elapsed.TotalSeconds.ToString("0") + "초", St.Info));
            return rows;
        }
        // 저장장치 테스트 — SMART·신뢰성 카운터와 최근 30일 디스크 오류 기록, 장치 전체에 고르게 뽑은 블록의
        // 읽기 전용 표면 검사와 임의 읽기, 쓸 수 있는 볼륨이 있으면 임시 파일(최대 1GB) 쓰기/다시 읽기.
        internal static List<Row> Disk(DiskTarget t, Action<int, string> progress, CancellationToken ct)
        {
            const string G = Groups.Test;
            // The surface scan reads up to 1000 blocks of at most 1 MB, the random test up to 500
            // small reads, and the file test uses 4 MB writes.
            const int SurfaceN = 1000, RandomN = 500, BlockMax = 1 << 20, FileBlock = 4 << 20;
            const double SlowMs = 200, PhaseSec = 60;   // 1MB 블록 200ms 이상(5MB/s 미만)이면 느린 곳
            var rows = new List<Row>();
            var s = new DiskSignals();
            if (progress != null) progress(0, "SMART·오류 기록 확인 중...");
            Checks.FillDiskSmart(s, t.Number);
            int n;
            // Logged I/O errors are looked up by the disk number as text, with 0 when the disk has
            // none.
            s.IoErrors = Checks.DiskErrorCounts().TryGetValue(t.Number.ToString(), out n) ? n : 0;
            Row errRow = Checks.DiskErrorRow(t.Number);

            // 표면·임의 읽기 — 섹터 단위로 맞춘 위치와 길이
            int sector = t.Sector > 0 ? t.Sector : 512;
            // blk is the largest multiple of the sector size within 1 MB; rndBlock is 4 KB, for
            // example eight 512-byte sectors, or one sector if sectors are larger.
            int blk = BlockMax / sector * sector, rndBlock = Math.Max(4096 / sector, 1) * sector;
            string surfaceWhy = null, randomText = null;
            var failAt = new List<string>();
            int surfaceDone = 0, rndDone = 0;
            double rndSum = 0;
            int err;
            // The buffer fits the larger of the two read sizes, so one handle serves both scans
            // and is closed after them.
            using (RawDisk raw = RawDisk.Open(@"\\.\PhysicalDrive" + t.Number, Math.Max(blk, rndBlock), out err))
            {
                long size = raw == null ? 0 : t.Size > 0 ? t.Size : raw.Length();
                // Error 5 is access denied, which here means the tool was not run as
                // administrator.
                if (raw == null) surfaceWhy = "디스크를 열지 못함 (" + (err == 5 ? "관리자 권한 필요" : "오류 " + err) + ")";
                else if (size < blk) surfaceWhy = "디스크 크기를 알 수 없음";
                else
                {
                    // Starts at MaxValue so the first successful read sets the minimum.
                    s.MinMBs = double.MaxValue;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Each scan stops at its count, on cancel, or after 60 seconds, whichever
                    // comes first.
                    for (int i = 0; i < SurfaceN && !ct.IsCancellationRequested && sw.Elapsed.TotalSeconds < PhaseSec; i++, surfaceDone++)
                    {
                        if (progress != null) progress(5 + i * 45 / SurfaceN, "표면 읽기 검사 중... " + i + "/" + SurfaceN + " · 실패 " + s.ReadFails);
                        // 619 and 1000 share no factor, so i * 619 % 1000 visits every block once and a
                        // scan cut short by the time limit is still spread over the whole disk.
                        long at = (size - blk) / (SurfaceN - 1) * (i * 619L % SurfaceN) / sector * sector;
                        // Worked example for the offset above: the stride is (size − blk) / 999,
                        // so i = 1 reads the 619th stride, and the result is rounded down to a
                        // sector boundary.
                        double ms;
                        if (!raw.Read(at, blk, out ms))
                        {
                            // A failed block is counted and its offset kept, up to 30, but adds no
                            // timing.
                            s.ReadFails++;
                            if (failAt.Count < 30) failAt.Add("오프셋 " + at.ToString("N0") + " (" + Checks.Size(at) + ") · 오류 " + raw.LastError);
                            continue;
                        }
                        s.OkBlocks++;
                        if (ms >= SlowMs) s.SlowBlocks++;
                        s.MaxLatMs = Math.Max(s.MaxLatMs, ms);
                        // Throughput in MB/s: 1 MB in 10 ms gives 100 MB/s, and 0.001 ms is the
                        // floor, so a zero timer reading cannot divide by zero.
                        s.MinMBs = Math.Min(s.MinMBs, blk / 1048576.0 / Math.Max(ms, 0.001) * 1000);
                    }
                    s.HasSurface = surfaceDone > 0;
                    // With no successful block the minimum is NaN, which the surface row shows as
                    // "-".
                    if (s.OkBlocks == 0) s.MinMBs = double.NaN;

                    var rng = new Random();
                    s.RndMaxMs = 0;
                    sw.Restart();
                    for (int i = 0; i < RandomN && !ct.IsCancellationRequested && sw.Elapsed.TotalSeconds < PhaseSec; i++, rndDone++)
                    {
                        if (progress != null) progress(50 + i * 10 / RandomN, "임의 읽기 검사 중... " + i + "/" + RandomN);
                        // A random whole-block index below (size − rndBlock) / rndBlock, times
                        // rndBlock, so every read starts aligned.
                        long at = (long)(rng.NextDouble() * ((size - rndBlock) / rndBlock)) * rndBlock;
                        double ms;
                        if (!raw.Read(at, rndBlock, out ms)) { s.RndFails++; continue; }
                        rndSum += ms;
                        s.RndMaxMs = Math.Max(s.RndMaxMs, ms);
                    }
                    s.HasRandom = rndDone > 0;
                    // The average uses only successful reads; when every read failed, RndAvgMs
                    // keeps its DiskSignals value.
                    if (rndDone > s.RndFails) s.RndAvgMs = rndSum / (rndDone - s.RndFails);
                    if (s.HasRandom) randomText = rndDone + "회 × " + rndBlock / 1024 + "KB · 평균 " + (double.IsNaN(s.RndAvgMs) ? "-" : s.RndAvgMs.ToString("0.0"))
                        + "ms · 최대 " + s.RndMaxMs.ToString("0.0") + "ms · 실패 " + s.RndFails;
                }
            }

            // 임시 파일 쓰기/읽기 — 드라이브 문자가 없으면 잠시 붙인다 (끝나면 해제)
            string fileText = null;
            St fileSt = St.Info;
            var fileWhere = new List<string>();
            // A cancelled surface scan skips the file test, so no file is written after a stop.
            if (!ct.IsCancellationRequested)
            {
                TempMount tm = null;
                string root = t.VolumeRoot, why = null;
                if (root == null)
                {
                    // A disk without a drive letter gets a temporary mount; when that fails, its
                    // error becomes the reason shown.
                    tm = Checks.TryTempMount(t.Number); root = tm.Root; why = tm.Error;
                }
                try
                {
                    fileText = root == null ? "하지 않음 — " + why + " · 읽기 전용 표면 검사만 함"
                        : WriteReadCheck(root, FileBlock, progress, ct, fileWhere, out fileSt);
                }
                finally
                {
                    // The temporary mount is released even if the write/read check throws.
                    if (tm != null) tm.Dispose();
                }
            }

            bool stopped = ct.IsCancellationRequested;
            DiskVerdict v = Checks.EvaluateDisk(s);
            // A clean but stopped run is shown as Info, so a partial scan does not look like a
            // full pass.
            rows.Add(new Row(G, "저장장치 테스트 — 디스크 " + t.Number + " · " + t.Name, v.Conclusion + (stopped ? " (중지됨 — 일부만 검사)" : ""),
                stopped && v.Status == St.Ok ? St.Info : v.Status));
            rows.Add(new Row(G, "  권장 용도", v.Suitability, v.SuitStatus));
            if (v.Reasons.Count > 0) rows.Add(new Row(G, "  판정 근거", string.Join(", ", v.Reasons), v.Status));
            rows.Add(new Row(G, "  SMART", SmartText(s), St.Info));
            rows.Add(errRow);
            // Any failed surface read marks the row Bad, and the details list up to 30 failing
            // offsets.
            rows.Add(surfaceWhy != null
                ? new Row(G, "  표면 검사", "하지 못함 — " + surfaceWhy, St.Info)
                : new Row(G, "  표면 검사", surfaceDone + "곳 × " + blk / 1024 + "KB (디스크 전체에 고르게) · 실패 " + s.ReadFails + " · 느린 곳 " + s.SlowBlocks
                    + " · 최대 " + s.MaxLatMs.ToString("0") + "ms · 최저 " + (double.IsNaN(s.MinMBs) ? "-" : s.MinMBs.ToString("0.0")) + " MB/s", s.ReadFails > 0 ? St.Bad : St.Info)
                { Details = failAt.Count > 0 ? "읽기 실패 위치 (최대 30곳)" + Environment.NewLine + string.Join(Environment.NewLine, failAt) : null });
            if (randomText != null) rows.Add(new Row(G, "  임의 읽기", randomText, s.RndFails > 0 ? St.Bad : St.Info));
            if (fileText != null) rows.Add(new Row(G, "  임시 파일 쓰기/읽기", fileText, fileSt)
                { Details = fileWhere.Count > 0 ? "다르게 읽힌 곳 (최대 20곳)" + Environment.NewLine + string.Join(Environment.NewLine, fileWhere) : null });
            return rows;
        }

        static string SmartText(DiskSignals s)
        {
            // A negative health value means the status could not be read; 0, 1 and 2 map to
            // normal, caution and bad.
            if (s.Health < 0) return "읽지 못함 — Windows에서 이 디스크의 상태 정보를 얻지 못함";
            var parts = new List<string> { "건강 상태 " + (s.Health == 0 ? "정상" : s.Health == 1 ? "주의" : s.Health == 2 ? "불량" : "알 수 없음") };
            if (s.TempC > 0) parts.Add("온도 " + s.TempC + "°C");
            // Wear is shown only for SSDs and only when known; each error counter is omitted when
            // it is negative.
            if (s.IsSsd && s.Wear >= 0) parts.Add("수명 사용량 " + s.Wear + "%");
            if (s.UncorrRead >= 0) parts.Add("복구 불가 읽기 오류 " + s.UncorrRead + "건");
            if (s.UncorrWrite >= 0) parts.Add("복구 불가 쓰기 오류 " + s.UncorrWrite + "건");
            return string.Join(" · ", parts);
        }

        // root 에 임시 파일을 써서(쓰기 직후 디스크로) 캐시 없이 다시 읽고 비교한다. 파일은 어떤 경우에도 지운다.
        static string WriteReadCheck(string root, int block, Action<int, string> progress, CancellationToken ct, List<string> where, out St status)
        {
            status = St.Info;
            // A new GUID in the name keeps the file from clashing with any existing file, which
            // CreateNew would refuse.
            string file = System.IO.Path.Combine(root, "PCCheck-disktest-" + Guid.NewGuid().ToString("N") + ".tmp");
            long blocks;
            // The file is at most 1 GB and at most half the free space, for example 1 GB / 4 MB =
            // 256 blocks; with 40 MB free, 20 MB / 4 MB = 5 blocks.
            try { blocks = Math.Min(1L << 30, new System.IO.DriveInfo(root).AvailableFreeSpace / 2) / block; }
            catch (Exception e) { return "하지 못함 — 여유 공간을 확인하지 못함: " + e.Message; }
            // Fewer than 16 blocks is too small to time, so the check is skipped.
            if (blocks < 16) return "하지 않음 — 여유 공간 부족";
            long bad = 0;
            double writeSec, readSec;
            try
            {
                var data = new byte[block];
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // WriteThrough plus the final Flush(true) make each write go to the disk rather
                // than stay in the cache.
                using (var fs = new System.IO.FileStream(file, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, System.IO.FileOptions.WriteThrough))
                {
                    for (long b = 0; b < blocks; b++)
                    {
                        // Cancel returns null, so the caller adds no file row; finally still
                        // deletes the file.
                        if (ct.IsCancellationRequested) return null;
                        if (progress != null) progress(60 + (int)(b * 20 / blocks), "임시 파일 쓰기 중... " + Checks.Size(b * block) + " / " + Checks.Size(blocks * block));
                        // Pattern 3 with a seed from the block index, regenerated identically when
                        // the block is read back.
                        unsafe { fixed (byte* p = data) MemTest.Fill((ulong*)p, block / 8, 3, 0x9E3779B97F4A7C15UL * (ulong)(b + 1)); }
                        fs.Write(data, 0, block);
                    }
                    fs.Flush(true);
                }
                writeSec = sw.Elapsed.TotalSeconds;
                int err;
                sw.Restart();
                using (RawDisk r = RawDisk.Open(file, block, out err))
                {
                    if (r == null) return "하지 못함 — 임시 파일을 다시 열지 못함 (오류 " + err + ")";
                    for (long b = 0; b < blocks; b++)
                    {
                        if (ct.IsCancellationRequested) return null;
                        if (progress != null) progress(80 + (int)(b * 20 / blocks), "임시 파일 다시 읽는 중... " + Checks.Size(b * block) + " / " + Checks.Size(blocks * block));
                        double ms;
                        // An unreadable block counts all of its 8-byte words as damaged, and its
                        // offset is recorded.
                        if (!r.Read(b * block, block, out ms)) { bad += block / 8; if (where.Count < MemTest.WhereLimit) where.Add("오프셋 " + (b * block).ToString("N0") + " · 읽기 실패 (오류 " + r.LastError + ")"); continue; }
                        unsafe { bad += MemTest.Compare((ulong*)r.Buffer, block / 8, 3, 0x9E3779B97F4A7C15UL * (ulong)(b + 1), b * block, where); }
                    }
                }
                readSec = sw.Elapsed.TotalSeconds;
            }
            catch (Exception e)
            {
                return "하지 못함 — " + e.Message;
            }
            finally
            {
                // The file is deleted on every path; a failed delete is ignored.
                try { System.IO.File.Delete(file); } catch { }
            }
            // Speeds divide the whole file size by each phase's time, including the final flush.
            double mb = blocks * (double)block / 1048576;
            string text = Checks.Size(blocks * block) + " · 쓰기 " + (mb / writeSec).ToString("0") + " MB/s · 읽기 " + (mb / readSec).ToString("0") + " MB/s";
            status = bad > 0 ? St.Bad : St.Ok;
            return bad > 0 ? text + " · 손상 " + bad + "곳 (8바이트 단위) — 쓴 데이터와 다르게 읽힘" : text + " · 손상 없음";
        }
        // 인터넷 속도: 관리 서버와 주고받는 시간을 재어 Mbps 로 — 다운로드 다음 업로드, 각각 최대 10초 또는 정해진 양까지.
        internal static List<Row> NetSpeed(Action<int, string> progress, CancellationToken ct)
        {
            if (!Uploader.Configured)
                return new List<Row> { new Row(Groups.Test, "인터넷 속도", "측정 불가 — 서버 설정 없음 (pccheck-server.ini)", St.Info) };
            var rows = new List<Row>();
            // Download moves up to 200 MB with progress from 0; upload moves up to 100 MB with
            // progress from 50.
            rows.Add(Transfer("다운로드 속도", Uploader.Download, 200L << 20, 0, progress, ct));
            if (!ct.IsCancellationRequested) rows.Add(Transfer("업로드 속도", Uploader.Upload, 100L << 20, 50, progress, ct));
            return rows;
        }

        static Row Transfer(string item, Func<long, Action<long>, CancellationToken, long> run, long bytes, int pct0, Action<int, string> progress, CancellationToken ct)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long done;
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The linked token ends each transfer after 10 seconds, or earlier if the user
                // cancels.
                limit.CancelAfter(10000);
                try
                {
                    // Progress is the larger of the byte fraction and the time fraction, capped at
                    // 50: after 3 seconds and 20 of 200 MB, max(5, 15) = 15.
                    done = run(bytes, n => { if (progress != null) progress(pct0 + (int)Math.Min(50, Math.Max(n * 50 / bytes, sw.ElapsedMilliseconds / 200)), item + " 측정 중... " + (n >> 20) + " MB"); }, limit.Token);
                }
                catch (Exception e) { return new Row(Groups.Test, item, "실패 — " + e.Message, St.Warn); }
            }
            double sec = sw.Elapsed.TotalSeconds;
            // A user cancel is reported as stopped; expiry of the 10-second limit alone is not.
            if (ct.IsCancellationRequested) return new Row(Groups.Test, item, "중지됨", St.Info);
            if (done <= 0 || sec <= 0) return new Row(Groups.Test, item, "측정 불가 — 주고받은 데이터 없음", St.Warn);
            // Bits per second in millions: 50,000,000 bytes in 4 seconds gives 100 Mbps.
            double mbps = done * 8 / sec / 1e6;
            return new Row(Groups.Test, item, mbps.ToString(mbps < 10 ? "0.0" : "0") + " Mbps", St.Info)
            {
                Details = (done / 1048576.0).ToString("0.0") + " MB · " + sec.ToString("0.0") + "초 · 서버 " + new Uri(Uploader.Url).Host
            };
        }
        // 1초마다 기본 게이트웨이(공유기)와 인터넷 주소에 ping — 손실·끊김(연속 손실)·지연을 세어
        // 공유기·내부망 쪽 끊김과 그 바깥(인터넷 회선) 끊김을 가른다.
        internal static List<Row> NetStability(int seconds, Action<int, string> progress, CancellationToken ct)
        {
            IPAddress gw = Checks.DefaultGateway();
            // The default gateway may be missing, in which case only the internet host is pinged.
            return NetStability(seconds, gw == null ? null : gw.ToString(), Checks.InternetHost, progress, ct);
        }

        internal static List<Row> NetStability(int seconds, string gw, string inet, Action<int, string> progress, CancellationToken ct)
        {
            var gwMs = new List<long?>();
            var inetMs = new List<long?>();
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < seconds && !ct.IsCancellationRequested; i++)
            {
                // The two pings run together, so a timeout on one does not delay the other.
                Task<long?> a = PingMs(gw), b = PingMs(inet);
                // Result blocks until each ping ends; each ping has its own one-second timeout.
                gwMs.Add(a.Result);
                inetMs.Add(b.Result);
                if (progress != null)
                    progress((i + 1) * 100 / seconds, "네트워크 안정성 " + (i + 1) + "/" + seconds + "초 · 공유기 손실 "
                        + gwMs.Count(x => x == null) + " · 인터넷 손실 " + inetMs.Count(x => x == null));
                // Waits until i + 1 whole seconds from the start, so slow pings shorten the wait
                // rather than shift later rounds.
                long wait = (i + 1) * 1000L - sw.ElapsedMilliseconds;
                if (wait > 0) ct.WaitHandle.WaitOne((int)wait);
            }
            // Cancelled before the first round, nothing is reported.
            return inetMs.Count == 0 ? new List<Row>() : StabilityRows(gw, gwMs, inet, inetMs, seconds);
        }

        static Task<long?> PingMs(string host)
        {
            // A missing host counts as a lost reply every second.
            if (host == null) return Task.FromResult<long?>(null);
            return Task.Run(() =>
            {
                try
                {
                    using (var ping = new Ping())
                    {
                        // One-second timeout; any non-success status or exception counts as a
                        // loss.
                        PingReply r = ping.Send(host, 1000);
                        return r.Status == IPStatus.Success ? r.RoundtripTime : (long?)null;
                    }
                }
                catch { return (long?)null; }
            });
        }

        // 초마다의 응답 시간(null 은 손실)으로 만든 결과 — 요약 한 줄과 공유기·인터넷 한 줄씩.
        internal static List<Row> StabilityRows(string gw, List<long?> gwMs, string inet, List<long?> inetMs, int seconds)
        {
            int n = inetMs.Count;
            // Replies average above 100 ms to the internet host, or above 10 ms to the router,
            // count as slow.
            Row inetRow = StabilityRow("  인터넷 (" + inet + ")", inetMs, 100);
            Row gwRow = gw == null ? new Row(Groups.Test, "  공유기", "기본 게이트웨이 없음 — 인터넷에 연결할 수 없음", St.Bad)
                                   : StabilityRow("  공유기 (" + gw + ")", gwMs, 10);
            // The summary takes the worse status of the two rows.
            St worst = (St)Math.Max((int)gwRow.Status, (int)inetRow.Status);
            // Loss at the router means the PC's own link (LAN, Wi-Fi, router) dropped; loss only
            // beyond it means the line outside.
            string value = gw == null ? "기본 게이트웨이 없음"
                : gwMs.Any(x => x == null) ? "공유기·내부망 구간 끊김·손실 — 랜선·Wi-Fi·공유기 확인"
                : inetMs.Any(x => x == null) ? "인터넷 구간 끊김·손실 (공유기까지는 정상) — 회선·통신사 확인"
                : worst == St.Ok ? "끊김 없음" : "끊김 없음 · 지연이 큼";
            // A stopped run shows how many seconds were measured, for example "중지 · 45/60".
            string item = "네트워크 안정성 (" + (n < seconds ? "중지 · " + n + "/" + seconds : n.ToString()) + "초)";
            return new List<Row> { new Row(Groups.Test, item, value, worst), gwRow, inetRow };
        }

        // 손실이 하나라도 있거나 평균이 slowMs 를 넘거나, 튐(slowMs 의 3배 넘는 응답)이 응답의 5% 를 넘으면 주의.
        static Row StabilityRow(string item, List<long?> ms, int slowMs)
        {
            var got = ms.Where(x => x != null).Select(x => x.Value).ToList();
            // With no replies at all, the row is Bad with the number of attempts.
            if (got.Count == 0) return new Row(Groups.Test, item, "응답 없음 (" + ms.Count + "회 모두 실패)", St.Bad);
            // Runs of consecutive losses: a run of two seconds or more is a drop (끊김).
            var drops = new List<string>();
            // For [5, lost, lost, 7, lost] one drop "2~3초 (2초)" is recorded; the single loss at 5
            // counts as a loss but not as a drop.
            for (int i = 0; i < ms.Count; i++)
            {
                if (ms[i] != null) continue;
                int j = i;
                while (j + 1 < ms.Count && ms[j + 1] == null) j++;
                if (j > i) drops.Add((i + 1) + "~" + (j + 1) + "초 (" + (j - i + 1) + "초)");
                // Moves past the run, so each run of losses is recorded once.
                i = j;
            }
            // Spikes are replies above three times slowMs, for example above 30 ms for the router.
            int lost = ms.Count - got.Count, spikes = got.Count(x => x > slowMs * 3);
            // When every reply took 0 ms, "under 1 ms" is shown instead of an average.
            string value = (got.Max() == 0 ? "1 ms 미만" : string.Format("평균 {0:0} ms · 최대 {1} ms", got.Average(), got.Max()))
                + (spikes > 0 ? " · 튐 " + spikes + "회" : "")
                + " · 손실 " + lost + "/" + ms.Count + (drops.Count > 0 ? " · 끊김 " + drops.Count + "회" : "");
            // More than 5% spikes means spikes × 20 > replies: with 60 replies, 4 spikes warn and
            // 3 do not.
            St st = lost > 0 || got.Average() > slowMs || spikes * 20 > got.Count ? St.Warn : St.Ok;
            return new Row(Groups.Test, item, value, st)
            {
                Details = drops.Count == 0 ? null : "끊김 (시작 후 몇 초째)" + Environment.NewLine + string.Join(Environment.NewLine, drops)
            };
        }

        // sfc /verifyonly — 검사만 하고 고치지 않는다. 콘솔 도구지만 출력은 UTF-16 이다.
        internal static List<Row> Sfc(Action<int, string> progress, CancellationToken ct)
        {
            // The output encoding is set to UTF-16 to match the text sfc writes.
            var psi = new ProcessStartInfo(Secure.Tool("sfc.exe"), "/verifyonly")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.Unicode
            };
            var text = new StringBuilder();
            // Cancel kills the process, which ends the read loop.
            using (Process p = Process.Start(psi))
            using (ct.Register(() => { try { p.Kill(); } catch { } }))
            {
                // The percentage line is rewritten in place with \r, so each \r or \n ends a line.
                var line = new StringBuilder();
                int c;
                // Reads one character at a time so each in-place percentage update can be reported
                // as it arrives.
                while ((c = p.StandardOutput.Read()) >= 0)
                {
                    text.Append((char)c);
                    if (c != '\r' && c != '\n') { line.Append((char)c); continue; }
                    // A line that holds a number before "%" updates progress.
                    Match m = Regex.Match(line.ToString(), @"(\d{1,3})\s*%");
                    if (m.Success && progress != null) progress(int.Parse(m.Groups[1].Value), "시스템 파일 검사 " + m.Groups[1].Value + "%");
                    line.Clear();
                }
                p.WaitForExit();
            }
            if (ct.IsCancellationRequested) return new List<Row> { new Row(Groups.Test, "시스템 파일 검사", "중지함 — 끝까지 검사하지 않았습니다", St.Info) };
            return new List<Row> { SfcRow(text.ToString()) };
        }

        // sfc 의 안내문(영어·한국어)으로 결과를 가른다.
        internal static Row SfcRow(string output)
        {
            // Lines with a percentage are dropped, so the saved text is only sfc's messages.
            string[] lines = output.Split('\r', '\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !Regex.IsMatch(l, @"\d\s*%")).ToArray();
            string said = string.Join(Environment.NewLine, lines);
            Func<string, string, bool> has = (en, ko) => said.IndexOf(en, StringComparison.OrdinalIgnoreCase) >= 0 || said.Contains(ko);
            const string item = "시스템 파일 검사";
            // Checks run in order: no violations, then any CBS.log mention as found violations,
            // then a missing admin right, then a pending restart; otherwise the last line is
            // shown.
            if (has("did not find any integrity violations", "무결성 위반을 찾지 못했"))
                return new Row(Groups.Test, item, "무결성 위반 없음", St.Ok) { Details = said };
            if (said.IndexOf("CBS.log", StringComparison.OrdinalIgnoreCase) >= 0)
                return new Row(Groups.Test, item, "무결성 위반 발견 — 자세한 내용: " + Path.Combine(Secure.WindowsDir, "Logs", "CBS", "CBS.log")
                    + " · 고치려면 관리자 명령 프롬프트에서 sfc /scannow", St.Bad) { Details = said };
            if (has("administrator", "관리자"))
                return new Row(Groups.Test, item, "실행 못 함 — 관리자 권한이 필요합니다", St.Warn) { Details = said };
            if (has("pending", "보류"))
                return new Row(Groups.Test, item, "실행 못 함 — 다른 복구·업데이트 작업이 다시 시작을 기다립니다. 다시 시작한 뒤 검사하세요", St.Warn) { Details = said };
            return new Row(Groups.Test, item, "실행 못 함 — " + (lines.Length > 0 ? lines[lines.Length - 1] : "sfc 가 아무것도 출력하지 않았습니다"), St.Warn) { Details = said };
        }
    }
}
