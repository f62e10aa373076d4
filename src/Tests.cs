// Placeholder until the test issues land: every test throws NotImplementedException.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PcCheck
{
    internal static class Tests
    {
        #region CPU 부하 테스트

        // 부하 스레드들이 함께 보는 상태
        sealed class CpuLoad
        {
            public volatile bool Stop, Off;        // Off: 부하 반복에서 쉬는 1초
            public volatile int Phase = -1;        // -1 대기, 0 한 코어씩, 1 모든 코어, 2 부하 반복
            public volatile int Only = -1;         // 한 코어씩: 지금 도는 논리 CPU
            public int[] Errs, PhaseErr = new int[3];
            public long[] IntRuns;
            public ulong[] Ref = new ulong[5];
            public bool[] RefOk = new bool[5];
            public string FirstError;
            public int Pinned;
        }

        internal static List<Row> Cpu(int seconds, Action<int, string> progress, CancellationToken ct)
        {
            return Cpu(seconds, progress, ct, null);
        }

        /// <param name="fault">시험용: (논리 CPU, 연산 종류, 결과) → 검사할 결과. 평소엔 null</param>
        internal static List<Row> Cpu(int seconds, Action<int, string> progress, CancellationToken ct, Func<int, int, ulong, ulong> fault)
        {
            const string g = Groups.Test;
            DateTime began = DateTime.UtcNow;
            Action<int, string> say = (pct, msg) => { if (progress != null) progress(pct, msg); };
            say(0, "CPU 부하 테스트 준비 중...");
            // 온도 센서(LHM) 준비 — 실패 이유는 CpuTempSensor.Why에 남아 온도 행에 쓰인다
            CpuTempSensor.Prepare(s => say(0, s));
            string cpuName = CpuInfo.Name();
            say(0, "CPU 부하 테스트 준비 중... (시작 전 CPU 사용 확인)");
            List<KeyValuePair<string, double>> top;
            double busy = CpuInfo.Busy(out top);
            string tempSource;
            double startTemp = CpuTemp(out tempSource);
            // 한계 온도로 멈추는 건 실제 CPU 센서일 때만 (메인보드 ACPI 값은 CPU 온도가 아닐 수 있음)
            bool realSensor = tempSource != null && tempSource != Checks.AcpiSource;
            double tj = CpuJudge.TjMax(cpuName);

            int n = Environment.ProcessorCount;
            int[] coreOf; byte[] eff;
            CpuTopology(n, out coreOf, out eff);
            int sharedMB = Math.Min(64, 8 * n);
            var shared = new long[sharedMB * 131072];
            var work = new CpuWorkloads[n];
            for (int i = 0; i < n; i++) work[i] = new CpuWorkloads(shared, i, n);
            var L = new CpuLoad { Errs = new int[n * 5], IntRuns = new long[n] };
            bool refBad;
            string refNote = CpuReference(work, L, out refBad);

            // 단계 길이: 빠름(3분 미만)은 모든 코어만. 표준·정밀은 한 코어씩(코어마다 1~10초) → 모든 코어 → 부하 반복(1/6)
            bool full = seconds >= 180;
            // With the topology, one logical CPU per core runs (its sibling rests); without it,
            // every logical CPU takes a turn.
            List<int> reps = Enumerable.Range(0, n).Where(i => coreOf == null || Array.IndexOf(coreOf, coreOf[i]) == i).ToList();
            int per = full ? Math.Max(1, Math.Min(10, seconds / 4 / reps.Count)) : 0;
            int pulse = full ? seconds / 6 : 0;
            int allSecs = full ? Math.Max(10, seconds - per * reps.Count - pulse) : seconds;
            int planned = (full ? per * reps.Count : 0) + allSecs + pulse, done = 0;

            var threads = new List<Thread>();
            for (int i = 0; i < n; i++)
            {
                int me = i;
                var t = new Thread(() => CpuWorker(me, L, work[me], fault)) { IsBackground = true };
                t.Start();
                threads.Add(t);
            }
            var rate = Enumerable.Repeat(double.NaN, n).ToArray();
            var all = new List<CpuSample>();
            var temps = new List<double>();
            bool overheat = false;
            double baseMHz, unit = CpuWorkloads.IntRounds / 1000.0;
            var sw = Stopwatch.StartNew();
            try
            {
                using (var clk = new CpuClock())
                {
                    baseMHz = clk.BaseMHz;
                    long mark = 0, lastRuns = 0, lastMs = 0;
                    // 다음 1초가 끝날 때까지 기다렸다가 잰다. 중지면 null
                    Func<string, CpuSample> tick = what =>
                    {
                        mark += 1000;
                        long wait = mark - sw.ElapsedMilliseconds;
                        if (wait > 0 && ct.WaitHandle.WaitOne((int)wait)) return null;
                        long runs = 0, ms = sw.ElapsedMilliseconds;
                        for (int i = 0; i < n; i++) runs += Interlocked.Read(ref L.IntRuns[i]);
                        string src;
                        var s = new CpuSample { Score = (runs - lastRuns) * unit * 1000 / Math.Max(1, ms - lastMs), ClockMHz = clk.Read(), TempC = CpuTemp(out src) };
                        lastRuns = runs; lastMs = ms;
                        temps.Add(s.TempC);
                        done++;
                        say(Math.Min(100, done * 100 / planned), "CPU 부하 테스트 — " + what + " (" + done + "/" + planned + "초"
                            + (double.IsNaN(s.TempC) ? "" : " · " + s.TempC.ToString("0") + "°C") + ")");
                        if (realSensor && CpuOverheat(temps, tj)) overheat = true;
                        return s;
                    };
                    Func<bool> halt = () => overheat || ct.IsCancellationRequested;

                    if (full)
                    {
                        L.Phase = 0;
                        foreach (int i in reps)
                        {
                            if (halt()) break;
                            L.Only = i;
                            long r0 = Interlocked.Read(ref L.IntRuns[i]), t0 = sw.ElapsedMilliseconds;
                            int s = 0;
                            while (s < per && !halt() && tick("한 코어씩: 논리 CPU " + i) != null) s++;
                            if (s == per) rate[i] = (Interlocked.Read(ref L.IntRuns[i]) - r0) * unit * 1000 / (sw.ElapsedMilliseconds - t0);
                        }
                    }
                    L.Only = -1;
                    L.Phase = 1;
                    // Thermal gets only these samples: single-core boost and idle seconds would
                    // read as a drop between early and late.
                    for (int s = 1; s <= allSecs && !halt(); s++)
                    {
                        CpuSample x = tick("모든 코어");
                        if (x == null) break;
                        x.Sec = s;
                        all.Add(x);
                    }
                    if (full) L.Phase = 2;
                    for (int s = 0; s < pulse && !halt(); s++)
                    {
                        L.Off = s % 2 == 1;
                        if (tick("부하 반복 (1초 켜기/끄기)") == null) break;
                    }
                }
            }
            finally
            {
                L.Stop = true;
                foreach (var t in threads) t.Join();
            }

            bool stopped = ct.IsCancellationRequested;
            string secsRun = sw.Elapsed.TotalSeconds.ToString("0") + "초";
            string ran = stopped ? "중지됨, " + secsRun + " 실행" : overheat ? "한계 온도로 " + secsRun + "에 멈춤" : CpuDuration(seconds);
            var rows = new List<Row>();
            Row bg = CpuJudge.Background(g, busy, top);
            if (bg != null) rows.Add(bg);
            CpuSweep sweep = full ? CpuJudge.Sweep(g, rate, coreOf, eff, per) : null;
            if (sweep != null) rows.Add(sweep.Row);
            CpuAccuracy acc = CpuJudge.Accuracy(g, L.Errs, n, coreOf, L.Pinned == n, sharedMB, ran, refBad, refNote, L.FirstError, stopped, L.PhaseErr);
            rows.Add(acc.Row);
            // 테스트 중 Windows에 기록된 하드웨어 오류 (이벤트 로그를 못 읽으면 -1)
            int whea;
            var wheaText = new StringBuilder();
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
            if (Uploader.Configured && !stopped && !overheat && score > 0)
            {
                string json = null;   // 서버의 같은 모델 통계 — Uploader의 비교 호출이 들어올 자리
                Row cmp = CpuJudge.Compare(g, score, seconds, json, out cmpReason);
                if (cmp != null) rows.Add(cmp);
            }

            // 판정: 문제가 있으면 그 이유들, 없으면 정상 문구
            var reasons = new List<string>();
            St worst = St.Ok;
            Action<St, string> add = (st, why) => { if (st > worst) worst = st; reasons.Add(why); };
            if (acc.Row.Status == St.Bad) add(St.Bad, acc.Reason);
            if (whea > 0) add(St.Bad, "하드웨어 오류(WHEA) " + whea + "건");
            if (th.Status != St.Ok) add(th.Status, th.Reason);
            if (sweep != null && sweep.Status == St.Warn) add(St.Warn, sweep.Reason);
            // The comparison's reason counts only when it is the sole cause.
            if (reasons.Count == 0 && cmpReason != null) add(St.Warn, "성능 낮음 — " + cmpReason);
            string verdict = reasons.Count > 0 ? string.Join(" · ", reasons) + " (" + ran + ")"
                : stopped ? "중지됨 — " + secsRun + "까지 계산 오류·하드웨어 오류 없음" + (th.TempJudged ? "" : " (발열은 판정 못 함: " + th.TempWhy + ")")
                : CpuJudge.OkVerdict(seconds, th);
            if (whea < 0 && reasons.Count == 0) verdict += " · 하드웨어 오류 기록은 확인 못 함";
            rows.Insert(0, new Row(g, "CPU 부하 테스트", verdict, reasons.Count > 0 ? worst : stopped ? St.Info : St.Ok)
            {
                Details = th.Rows.Count > 0 ? th.Rows[0].Details : null
            });
            return rows;
        }

        // Checks.CpuTemp, or NaN when Checks cannot load here at all: its lambdas share one
        // class with the event-log ones, which fails on a runtime without System.Diagnostics.Eventing.
        static double CpuTemp(out string source)
        {
            try { return Checks.CpuTemp(out source); }
            catch { source = null; return double.NaN; }
        }

        static string CpuDuration(int seconds)
        {
            return seconds % 60 == 0 ? seconds / 60 + "분" : seconds + "초";
        }

        /// <summary>한계 온도 멈춤: 마지막 10초가 모두 한계(tj) 이상이면 true</summary>
        internal static bool CpuOverheat(IList<double> temps, double tj)
        {
            // NaN fails the comparison, so a missed reading breaks the run of hot seconds.
            return temps.Count >= 10 && temps.Skip(temps.Count - 10).All(t => t >= tj);
        }

        // 부하 스레드 하나: 자기 논리 CPU에 묶고, 켜져 있는 동안 다섯 연산을 돌아가며 기준값과 비교한다.
        static void CpuWorker(int i, CpuLoad L, CpuWorkloads w, Func<int, int, ulong, ulong> fault)
        {
            if (PinTo(i)) Interlocked.Increment(ref L.Pinned);
            int k = 0;
            while (!L.Stop)
            {
                int ph = L.Phase;
                if (ph < 0 || L.Off || (ph == 0 && L.Only != i)) { Thread.Sleep(5); continue; }
                bool bad;
                try
                {
                    ulong v = w.Run(k);
                    if (fault != null) v = fault(i, k, v);
                    bad = L.RefOk[k] && v != L.Ref[k];
                }
                catch (Exception e)
                {
                    bad = true;
                    Interlocked.CompareExchange(ref L.FirstError, "논리 CPU " + i + " " + CpuWorkloads.Names[k] + ": " + e.Message, null);
                }
                if (bad) { Interlocked.Increment(ref L.Errs[i * 5 + k]); Interlocked.Increment(ref L.PhaseErr[ph]); }
                if (k == 0) Interlocked.Increment(ref L.IntRuns[i]);
                k = (k + 1) % 5;
            }
        }

        // 기준값: 논리 CPU 최대 세 개에서 동시에 한 번씩 돌려 연산마다 다수결. 코어끼리 다르면 그 설명을 돌려준다.
        static string CpuReference(CpuWorkloads[] work, CpuLoad L, out bool refBad)
        {
            int m = Math.Min(3, work.Length);
            var got = new ulong?[m, 5];   // null: 그 연산이 예외로 끝남 (투표 없음)
            var ts = Enumerable.Range(0, m).Select(j => new Thread(() =>
            {
                PinTo(j);
                for (int k = 0; k < 5; k++) try { got[j, k] = work[j].Run(k); } catch { }
            })).ToList();
            ts.ForEach(t => t.Start());
            ts.ForEach(t => t.Join());
            refBad = false;
            var differ = new List<string>();
            for (int k = 0; k < 5; k++)
            {
                var votes = Enumerable.Range(0, m).Where(j => got[j, k].HasValue).GroupBy(j => got[j, k].Value).OrderByDescending(v => v.Count()).ToList();
                if (votes.Count != 1 || votes[0].Count() < m) differ.Add(CpuWorkloads.Names[k]);
                // A majority needs more than half of all the CPUs asked. Without one, that kind is
                // not checked.
                L.RefOk[k] = votes.Count > 0 && votes[0].Count() * 2 > m;
                if (L.RefOk[k]) L.Ref[k] = votes[0].Key; else refBad = true;
            }
            return differ.Count == 0 ? null : "기준값 계산에서 코어마다 결과가 다름: " + string.Join("·", differ);
        }

        [DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetLogicalProcessorInformationEx(int relation, IntPtr buffer, ref int length);

        // 지금 스레드를 논리 CPU i(프로세서 그룹 0의 64개까지)에 묶는다. 안 되면 false (Mono 등)
        static bool PinTo(int i)
        {
            try
            {
                if (i >= 64) return false;
                Thread.BeginThreadAffinity();
                uint id = GetCurrentThreadId();
                foreach (ProcessThread t in Process.GetCurrentProcess().Threads)
                    if (t.Id == id) { t.ProcessorAffinity = (IntPtr)(1L << i); return true; }
            }
            catch { }
            return false;
        }

        // 논리 CPU별 물리 코어 번호와 효율 등급 (GetLogicalProcessorInformationEx, 그룹 0). 못 읽으면 둘 다 null
        static void CpuTopology(int n, out int[] coreOf, out byte[] eff)
        {
            coreOf = null; eff = null;
            IntPtr buf = IntPtr.Zero;
            try
            {
                int len = 0;
                GetLogicalProcessorInformationEx(0, IntPtr.Zero, ref len);   // 0 = RelationProcessorCore; 먼저 크기만
                buf = Marshal.AllocHGlobal(len);
                if (!GetLogicalProcessorInformationEx(0, buf, ref len)) return;
                int[] c = Enumerable.Repeat(-1, n).ToArray();
                var e = new byte[n];
                // Each record: Relationship, Size, then PROCESSOR_RELATIONSHIP with EfficiencyClass
                // at +9 and the first GROUP_AFFINITY (Mask, then Group) at +32.
                for (int off = 0, core = 0; off < len; off += Marshal.ReadInt32(buf, off + 4), core++)
                {
                    if (Marshal.ReadInt16(buf, off + 32 + IntPtr.Size) != 0) continue;
                    long mask = IntPtr.Size == 8 ? Marshal.ReadInt64(buf, off + 32) : (uint)Marshal.ReadInt32(buf, off + 32);
                    for (int i = 0; i < n && i < 64; i++)
                        if ((mask >> i & 1) != 0) { c[i] = core; e[i] = Marshal.ReadByte(buf, off + 9); }
                }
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
        internal static List<Row> Gpu(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> PcieLoad(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Memory(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Disk(DiskTarget target, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> NetSpeed(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> NetStability(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Sfc(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
    }
}
