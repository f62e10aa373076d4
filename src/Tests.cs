// Placeholder until the test issues land: every test throws NotImplementedException.
using System;
using System.Collections.Generic;
using System.Threading;

namespace PcCheck
{
    internal static class Tests
    {
        internal static List<Row> Cpu(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Gpu(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> PcieLoad(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Memory(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Disk(DiskTarget target, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        // 인터넷 속도: 관리 서버와 주고받는 시간을 재어 Mbps 로 — 다운로드 다음 업로드, 각각 최대 10초 또는 정해진 양까지.
        internal static List<Row> NetSpeed(Action<int, string> progress, CancellationToken ct)
        {
            if (!Uploader.Configured)
                return new List<Row> { new Row(Groups.Test, "인터넷 속도", "측정 불가 — 서버 설정 없음 (pccheck-server.ini)", St.Info) };
            var rows = new List<Row>();
            Func<long, Action<long>, CancellationToken, long> down = Uploader.Download, up = Uploader.Upload;
            rows.Add(Transfer("다운로드 속도", down, 200L << 20, 0, progress, ct));
            if (!ct.IsCancellationRequested) rows.Add(Transfer("업로드 속도", up, 100L << 20, 50, progress, ct));
            return rows;
        }

        static Row Transfer(string item, Func<long, Action<long>, CancellationToken, long> run, long bytes, int pct0, Action<int, string> progress, CancellationToken ct)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long done;
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                limit.CancelAfter(10000);
                try
                {
                    done = run(bytes, n => { if (progress != null) progress(pct0 + (int)Math.Min(50, Math.Max(n * 50 / bytes, sw.ElapsedMilliseconds / 200)), item + " 측정 중... " + (n >> 20) + " MB"); }, limit.Token);
                }
                catch (Exception e) { return new Row(Groups.Test, item, "실패 — " + e.Message, St.Warn); }
            }
            double sec = sw.Elapsed.TotalSeconds;
            if (ct.IsCancellationRequested) return new Row(Groups.Test, item, "중지됨", St.Info);
            if (done <= 0 || sec <= 0) return new Row(Groups.Test, item, "측정 불가 — 주고받은 데이터 없음", St.Warn);
            double mbps = done * 8 / sec / 1e6;
            return new Row(Groups.Test, item, mbps.ToString(mbps < 10 ? "0.0" : "0") + " Mbps", St.Info)
            {
                Details = (done / 1048576.0).ToString("0.0") + " MB · " + sec.ToString("0.0") + "초 · 서버 " + new Uri(Uploader.Url).Host
            };
        }
        internal static List<Row> NetStability(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Sfc(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
    }
}
