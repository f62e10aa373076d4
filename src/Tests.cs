// Placeholder until the test issues land: every test throws NotImplementedException.
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Threading;

namespace PcCheck
{
    internal static class Tests
    {
        internal static List<Row> Cpu(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        // ---- 그래픽카드 테스트: GlStress 창에 부하를 걸고 1초마다 FPS·센서를 잰다.
        // 빠름은 연산만, 표준·정밀은 VRAM 시험 → 연산 60% → 메모리 집중 20% → 1초 켜기/끄기 20%.
        internal static List<Row> Gpu(int seconds, Action<int, string> progress, CancellationToken ct)
        {
            if (progress == null) progress = (p, m) => { };
            progress(0, "그래픽카드 테스트 준비 중...");
            string target = GpuTarget();
            List<KeyValuePair<string, double>> top;
            Row busy = GpuJudge.Background(Groups.Test, GpuInfo.Busy(out top), top);
            GpuSensors.Snapshot snap0 = target == null ? null : GpuSensors.Read(target);
            var gl = new GlStress(Scale());
            if (seconds >= 300)
            {
                // 여유 그래픽 메모리에서 드라이버·화면 몫 256MB를 남긴다. NVIDIA가 아니면 전용 메모리의 3/4.
                long budget = snap0 != null && snap0.MemTotalMB > 0 && snap0.MemUsedMB >= 0
                    ? snap0.MemTotalMB - snap0.MemUsedMB - 256
                    : Checks.GpuDedicatedBytes(target) / (1024 * 1024) * 3 / 4;
                if (budget > 0) gl.VramSecs = seconds / 10;
                gl.VramBudgetMB = budget;
                gl.VramUsedMB = () => { var s = target == null ? null : GpuSensors.Read(target); return s == null ? -1 : s.MemUsedMB; };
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
            bool full = gl.ComputeMs != long.MaxValue;
            double tlimit = GpuSensors.NvidiaSlowdownTemp();
            // 한계 온도를 모르면 GpuSensors.TempStatus 의 나쁨 경계
            if (double.IsNaN(tlimit)) tlimit = 90;
            DateTime start = DateTime.Now;
            var all = new List<GpuSample>();
            int stalls = 0, hot = 0;
            long frames = 0; double last = 0;
            double ran = GlLoad(gl, seconds, "그래픽카드 테스트", progress, ct, sec =>
            {
                long f = Interlocked.Read(ref gl.Frames);
                var x = new GpuSample { Sec = sec, Fps = (f - frames) / (sec - last), Phase = gl.Phase };
                var s = target == null ? null : GpuSensors.Read(target);
                if (s != null)
                {
                    x.ClockMHz = s.ClockGr > 0 ? s.ClockGr : double.NaN; x.TempC = s.TempC; x.PowerW = s.PowerW;
                    x.Util = s.Util; x.FanPct = s.FanPct; x.FanRpm = s.FanRpm; x.Throttle = s.Throttle;
                }
                // 화면 멈춤: 평균 초당 5장 넘게 그리던(목표 25장) 창이 보이는데 한 장도 못 그린 1초. 켜기/끄기
                // 구간은 쉬는 초가 있어 빼고, 그보다 느린 렌더러(소프트웨어)는 원래 빈 초가 있어 세지 않는다.
                if (f == frames && !gl.Minimized && x.Phase != 2 && f >= 5 * sec) stalls++;
                hot = x.TempC >= tlimit ? hot + 1 : 0;
                all.Add(x); frames = f; last = sec;
                gl.Overlay = (double.IsNaN(x.TempC) ? "" : "온도 " + x.TempC.ToString("0") + "°C  ·  ") + "남은 시간 " + Math.Max(0, seconds - (int)Math.Round(sec)) + "초";
                // 한계 온도가 10초 이어지면 멈춘다
                return hot < 10;
            });
            bool overheat = hot >= 10;
            if (!gl.Started && gl.Error != null)
                return new List<Row> { new Row(g, "그래픽카드 테스트", "실행 못 함 — " + gl.Error, St.Warn) };

            bool stopped = ran < seconds;
            string ranText = stopped ? Dur((int)ran) + "에서 중지" : Dur(seconds);
            var rows = new List<Row>();
            var issues = new List<KeyValuePair<St, string>>();
            St st; string why;
            Row target0 = GpuJudge.Target(g, target, gl.Renderer);
            if (target0 != null)
            {
                rows.Add(target0);
                issues.Add(new KeyValuePair<St, string>(St.Warn, target0.Value.Substring(0, target0.Value.IndexOf(" — "))));
            }
            if (full)
            {
                rows.Add(GpuJudge.Vram(g, gl.VramTextures, gl.VramPasses, gl.VramErrors, gl.VramErrTex, gl.VramUsedBefore, gl.VramUsedAfter,
                    gl.VramSeconds, gl.VramSecs > 0 ? gl.VramSkip : "그래픽 메모리 크기를 알 수 없음", out st, out why));
                issues.Add(new KeyValuePair<St, string>(st, why));
            }
            if (gl.Checks > 0)
            {
                rows.Add(GpuJudge.Render(g, gl.SceneChecks, gl.SceneErrors, ranText, stopped));
                if (gl.Errors > 0) issues.Add(new KeyValuePair<St, string>(St.Bad, "렌더링 결과가 " + gl.Errors + "회 달라짐"));
            }
            rows.AddRange(GpuLoadRows(g, all, gl, tlimit, snap0, overheat, issues));
            int tdr, nv = 0, other = 0;
            // 이벤트 로그를 못 읽으면(형식을 못 불러오는 곳 포함) -1
            try { tdr = GpuDriverEvents(start, out nv, out other); } catch { tdr = -1; }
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
                long score = (long)(gl.Work * gl.ComputeFrames / gl.ComputeSeconds);
                string json = CompareJson("gpu", target, seconds, score);
                Row cmp = json == null ? null : GpuJudge.Compare(g, score, seconds, target, json, out cmpWhy);
                if (cmp != null) { rows.Add(cmp); cmpSt = cmp.Status; }
            }

            // 종합 판정: 가장 심각한 문제들. 성능 비교는 다른 문제가 없을 때만 사유가 된다.
            var bad = issues.Where(i => i.Key >= St.Warn && i.Value != null).ToList();
            St worst = bad.Count > 0 ? bad.Max(i => i.Key) : St.Ok;
            string verdict;
            if (bad.Count > 0) verdict = string.Join(" · ", bad.Where(i => i.Key == worst).Select(i => i.Value)) + " (" + ranText + ")";
            else if (cmpWhy != null) { worst = cmpSt; verdict = "성능 낮음 — " + cmpWhy + " (" + ranText + ")"; }
            else if (stopped) { worst = St.Info; verdict = "중지됨 (" + ranText + ") — 그때까지 이상 없음"; }
            else verdict = "정상 — 렌더링" + (full ? "·그래픽 메모리" : "") + " 오류, 드라이버 멈춤, 발열 징후 없음 (" + ranText + ")";
            rows.Insert(0, new Row(g, "그래픽카드 테스트", verdict, worst));
            return rows;
        }

        // 1초 표본을 구간별로 나눠 판정: 연산(0)은 온도·성능 유지, 메모리 집중(1)·켜기/끄기(2)는 구간 판정.
        internal static List<Row> GpuLoadRows(string g, List<GpuSample> all, GlStress gl, double tlimit, GpuSensors.Snapshot snap0, bool overheat, List<KeyValuePair<St, string>> issues)
        {
            var rows = new List<Row>();
            GpuThermal t = GpuJudge.Thermal(g, all.Where(x => x.Phase == 0).ToList(), tlimit, snap0 == null ? double.NaN : snap0.TempC,
                snap0 == null ? null : snap0.Source, snap0 == null ? -1 : snap0.ClockGrMax, overheat);
            rows.AddRange(t.Rows);
            issues.Add(new KeyValuePair<St, string>(t.Status, t.Reason));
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
            string best = null;
            long bestMem = -1;
            try
            {
                foreach (ManagementObject v in Checks.Wmi("SELECT Name, AdapterRAM FROM Win32_VideoController"))
                {
                    string name = Checks.Str(v, "Name");
                    long mem = Checks.GpuDedicatedBytes(name);
                    if (mem <= 0) mem = Checks.Num(v, "AdapterRAM");
                    if (name.Length > 0 && mem > bestMem) { best = name; bestMem = mem; }
                }
            }
            catch { }
            if (best == null) best = GpuSensors.Nvidia(false).Select(s => s.Name).FirstOrDefault();
            return best;
        }

        // 테스트 중(start 이후) 시스템 로그의 TDR 수. nv·other 는 그래픽 드라이버 오류(nvlddmkm / 그 밖).
        // 이벤트 로그 형식이 없는 곳에서는 이 메서드를 부르는 순간 예외가 나므로 부르는 쪽이 잡는다.
        static int GpuDriverEvents(DateTime start, out int nv, out int other)
        {
            long ms = (long)(DateTime.Now - start).TotalMilliseconds + 1000;
            int tdr = 0;
            nv = other = 0;
            foreach (string filter in new[] { Checks.FTdr, Checks.FGpuDriver })
            {
                var q = new EventLogQuery("System", PathType.LogName, "*[System[" + filter + " and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]");
                using (var reader = new EventLogReader(q))
                {
                    EventRecord e;
                    while ((e = reader.ReadEvent()) != null)
                        using (e)
                        {
                            if (filter == Checks.FTdr) tdr++;
                            else if (e.ProviderName == "nvlddmkm") nv++;
                            else other++;
                        }
                }
            }
            return tdr;
        }

        // 서버의 같은 모델 점수 분포 {ok,count,median,p25,p75} — 못 받으면 null
        static string CompareJson(string kind, string model, int seconds, long score)
        {
            try
            {
                string url = Uploader.ApiUrl("/api/compare?kind=" + kind + "&model=" + Uri.EscapeDataString(model) + "&secs=" + seconds + "&score=" + score);
                using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                    return url == null ? null : wc.DownloadString(url);
            }
            catch { return null; }
        }

        // GlStress 를 자기 스레드에서 돌리고(창 메시지도 그 스레드가 처리), 부하가 시작되면 seconds 동안
        // 1초마다 sample(경과 초)을 부른다. sample 이 false 면 일찍 멈춘다. GL을 못 띄우면 Started 없이
        // Closed 가 되므로 둘 중 하나를 기다린다. 돌린 초를 돌려준다.
        static double GlLoad(GlStress gl, int seconds, string what, Action<int, string> progress, CancellationToken ct, Func<double, bool> sample)
        {
            var t = new Thread(gl.Run) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            while (!gl.Started && !gl.Closed && !ct.IsCancellationRequested)
            {
                progress(0, what + " 준비 중..." + (gl.VramSecs > 0 ? " (그래픽 메모리 시험 포함)" : ""));
                Thread.Sleep(200);
            }
            double sec = 0;
            while (gl.Started && !ct.IsCancellationRequested && sec < seconds)
            {
                Thread.Sleep(1000 - (int)(gl.Clock.ElapsedMilliseconds % 1000));
                if (gl.Closed) break;
                sec = gl.Clock.Elapsed.TotalSeconds;
                progress((int)Math.Min(99, sec * 100 / seconds), what + " 중... " + Math.Max(0, seconds - (int)Math.Round(sec)) + "초 남음");
                if (!sample(sec)) break;
            }
            gl.Stop = true;
            t.Join();
            return sec;
        }

        static float Scale()
        {
            try { using (Graphics gr = Graphics.FromHwnd(IntPtr.Zero)) return gr.DpiX / 96f; }
            catch { return 1f; }
        }

        static string Dur(int s) { return s < 60 ? s + "초" : s / 60 + "분" + (s % 60 > 0 ? " " + s % 60 + "초" : ""); }

        // ---- PCIe 부하 확인: 짧은 부하를 거는 동안 nvidia-smi 의 실시간 속도·폭 중 가장 높은 값을 판정
        const string PcieItem = "  부하 중 PCIe 연결";

        internal static List<Row> PcieLoad(int seconds, Action<int, string> progress, CancellationToken ct)
        {
            if (progress == null) progress = (p, m) => { };
            progress(0, "PCIe 부하 확인 준비 중...");
            string target = GpuTarget();
            // 최대 속도·폭과 메인보드 최대는 nvidia-smi 의 큰 조회에만 있다
            GpuSensors.Snapshot max = GpuSensors.Nvidia().FirstOrDefault(x => x.Name == target);
            if (max == null || max.PcieWidthMax <= 0)
                return new List<Row> { new Row(Groups.Test, PcieItem, "측정 불가 — 실시간 PCIe 연결을 알려 주는 장치가 없음 (NVIDIA 그래픽카드만 가능)", St.Info) };
            var gl = new GlStress(Scale()) { Overlay = "PCIe 부하 확인" };
            int gen = -1, width = -1;
            var seen = new StringBuilder();
            GlLoad(gl, seconds, "PCIe 부하 확인", progress, ct, sec =>
            {
                var s = GpuSensors.Read(target);
                if (s == null) return true;
                gen = Math.Max(gen, s.PcieGen); width = Math.Max(width, s.PcieWidth);
                seen.AppendLine(sec.ToString("0").PadLeft(4) + "초  Gen" + s.PcieGen + " x" + s.PcieWidth);
                gl.Overlay = "PCIe 부하 확인  ·  지금 Gen" + s.PcieGen + " x" + s.PcieWidth + "  ·  남은 시간 " + Math.Max(0, seconds - (int)Math.Round(sec)) + "초";
                return true;
            });
            return new List<Row> { PcieRow(max, gen, width, gl.Started ? null : gl.Error ?? "부하를 시작하기 전에 멈춤", seen.ToString()) };
        }

        // 부하 중 가장 높게 읽힌 속도·폭을 Checks.LinkJudge 로 판정한다 (Windows 기록 대신 실시간 값).
        internal static Row PcieRow(GpuSensors.Snapshot max, int gen, int width, string failed, string seen)
        {
            if (failed != null) return new Row(Groups.Test, PcieItem, "측정 불가 — 부하를 걸지 못함: " + failed, St.Info);
            if (width <= 0) return new Row(Groups.Test, PcieItem, "측정 불가 — 부하 중 연결 정보를 읽지 못함", St.Info);
            // 메인보드 최대는 그래픽카드 최대를 넘지 않는다 (Checks.Gpu 와 같음)
            int boardGen = max.PcieGenHostMax > 0 ? (max.PcieGenMax > 0 ? Math.Min(max.PcieGenHostMax, max.PcieGenMax) : max.PcieGenHostMax) : -1;
            string note;
            St st = Checks.LinkJudge(gen, width, max.PcieGenMax, max.PcieWidthMax, -1, -1, boardGen, -1, -1, out note);
            // LinkJudge 는 쉴 때 절전으로 낮아지는 속도를 참고로만 본다. 부하 중에도 낮으면 주의.
            if (st == St.Info)
            {
                st = St.Warn;
                note = "부하 중에도 속도 Gen" + gen + " — 최대 Gen" + (boardGen > 0 ? boardGen : max.PcieGenMax) + "보다 낮음: 메인보드 BIOS의 PCIe 속도 설정·슬롯·라이저 케이블 확인";
            }
            return new Row(Groups.Test, PcieItem, "PCIe Gen" + gen + " x" + width + " · 그래픽카드 최대 Gen" + max.PcieGenMax + " x" + max.PcieWidthMax
                + (boardGen > 0 ? " · 메인보드 최대 Gen" + boardGen : "") + " · " + note, st)
            {
                Details = "부하 중 1초마다 읽은 PCIe 연결 (" + max.Source + ")" + Environment.NewLine + Environment.NewLine + seen
            };
        }
        internal static List<Row> Memory(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Disk(DiskTarget target, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> NetSpeed(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> NetStability(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Sfc(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
    }
}
