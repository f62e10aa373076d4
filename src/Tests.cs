// Placeholder until the test issues land: every test throws NotImplementedException.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PcCheck
{
    internal static class Tests
    {
        internal static List<Row> Cpu(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Gpu(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> PcieLoad(int seconds, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        // 메모리 테스트 — OS가 보고하는 여유 메모리(PC가 계속 반응하도록 전체의 10%, 최소 1GB는 남김)를
        // 64MB 조각으로 잡아 패턴마다 모두 쓴 뒤 모두 다시 읽어 비교한다.
        internal static List<Row> Memory(Action<int, string> progress, CancellationToken ct)
        {
            const string G = Groups.Test;
            long total, avail;
            if (!MemTest.Status(out total, out avail))
                return new List<Row> { new Row(G, "메모리 테스트", "여유 메모리를 확인하지 못함", St.Warn) };
            long keep = Math.Max(total / 10, 1L << 30);
            long want = Math.Max(0, avail - keep);
            var chunks = new List<IntPtr>();
            var where = new List<string>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long errors = 0;
            int passes = 0, np = MemTest.Patterns.Length;
            try
            {
                if (progress != null) progress(0, "메모리 확보 중...");
                while ((chunks.Count + 1) * MemTest.Chunk <= want && !ct.IsCancellationRequested)
                {
                    // The OS may refuse part of what it reported free; the test then uses what it got.
                    try { chunks.Add(System.Runtime.InteropServices.Marshal.AllocHGlobal((IntPtr)MemTest.Chunk)); }
                    catch (OutOfMemoryException) { break; }
                }
                int steps = Math.Max(1, 2 * np * chunks.Count), step = 0;
                for (int k = 0; k < np && !ct.IsCancellationRequested; k++)
                {
                    for (int phase = 0; phase < 2 && !ct.IsCancellationRequested; phase++)
                    {
                        for (int c = 0; c < chunks.Count && !ct.IsCancellationRequested; c++, step++)
                        {
                            if (progress != null) progress(step * 100 / steps, "메모리 테스트 — 패턴 " + (k + 1) + "/" + np + (phase == 0 ? " 쓰기" : " 비교") + " · 오류 " + errors);
                            unsafe
                            {
                                var p = (ulong*)chunks[c];
                                ulong seed = 0x9E3779B97F4A7C15UL * (ulong)(c + 1);
                                if (phase == 0) MemTest.Fill(p, MemTest.Chunk / 8, k, seed);
                                else errors += MemTest.Compare(p, MemTest.Chunk / 8, k, seed, c * MemTest.Chunk, where);
                            }
                        }
                    }
                    if (!ct.IsCancellationRequested) passes++;
                }
            }
            finally
            {
                foreach (IntPtr p in chunks) System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
            }
            bool stopped = ct.IsCancellationRequested;
            long bytes = chunks.Count * MemTest.Chunk;
            string tested = Checks.Size(bytes) + (stopped ? " 중 일부 검사 (중지됨)" : " 검사");
            var rows = new List<Row>();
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
            const int SurfaceN = 1000, RandomN = 500, BlockMax = 1 << 20, FileBlock = 4 << 20;
            const double SlowMs = 200, PhaseSec = 60;   // 1MB 블록 200ms 이상(5MB/s 미만)이면 느린 곳
            var rows = new List<Row>();
            var s = new DiskSignals();
            if (progress != null) progress(0, "SMART·오류 기록 확인 중...");
            Checks.FillDiskSmart(s, t.Number);
            Row errRow;
            try
            {
                int n;
                s.IoErrors = Checks.DiskErrorCounts().TryGetValue(t.Number.ToString(), out n) ? n : 0;
                errRow = Checks.DiskErrorRow(t.Number);
            }
            catch (Exception e)
            {
                errRow = new Row(G, "Windows 디스크 오류 기록 — 디스크 " + t.Number, "읽지 못함: " + e.Message, St.Info);
            }

            // 표면·임의 읽기 — 섹터 단위로 맞춘 위치와 길이
            int sector = t.Sector > 0 ? t.Sector : 512;
            int blk = BlockMax / sector * sector, rnd = Math.Max(4096 / sector, 1) * sector;
            string surfaceWhy = null, randomText = null;
            var failAt = new List<string>();
            int surfaceDone = 0, rndDone = 0;
            double rndSum = 0;
            int err;
            using (RawDisk raw = RawDisk.Open(@"\\.\PhysicalDrive" + t.Number, Math.Max(blk, rnd), out err))
            {
                long size = raw == null ? 0 : t.Size > 0 ? t.Size : raw.Length();
                if (raw == null) surfaceWhy = "디스크를 열지 못함 (" + (err == 5 ? "관리자 권한 필요" : "오류 " + err) + ")";
                else if (size < blk) surfaceWhy = "디스크 크기를 알 수 없음";
                else
                {
                    s.MinMBs = double.MaxValue;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    for (int i = 0; i < SurfaceN && !ct.IsCancellationRequested && sw.Elapsed.TotalSeconds < PhaseSec; i++, surfaceDone++)
                    {
                        if (progress != null) progress(5 + i * 45 / SurfaceN, "표면 읽기 검사 중... " + i + "/" + SurfaceN + " · 실패 " + s.ReadFails);
                        // 619 and 1000 share no factor, so i * 619 % 1000 visits every block once and a
                        // scan cut short by the time limit is still spread over the whole disk.
                        long at = (size - blk) / (SurfaceN - 1) * (i * 619L % SurfaceN) / sector * sector;
                        double ms;
                        if (!raw.Read(at, blk, out ms))
                        {
                            s.ReadFails++;
                            if (failAt.Count < 30) failAt.Add("오프셋 " + at.ToString("N0") + " (" + Checks.Size(at) + ") · 오류 " + raw.LastError);
                            continue;
                        }
                        s.OkBlocks++;
                        if (ms >= SlowMs) s.SlowBlocks++;
                        s.MaxLatMs = Math.Max(s.MaxLatMs, ms);
                        s.MinMBs = Math.Min(s.MinMBs, blk / 1048576.0 / Math.Max(ms, 0.001) * 1000);
                    }
                    s.HasSurface = surfaceDone > 0;
                    if (s.OkBlocks == 0) s.MinMBs = double.NaN;

                    var rng = new Random();
                    s.RndMaxMs = 0;
                    sw.Restart();
                    for (int i = 0; i < RandomN && !ct.IsCancellationRequested && sw.Elapsed.TotalSeconds < PhaseSec; i++, rndDone++)
                    {
                        if (progress != null) progress(50 + i * 10 / RandomN, "임의 읽기 검사 중... " + i + "/" + RandomN);
                        long at = (long)(rng.NextDouble() * ((size - rnd) / rnd)) * rnd;
                        double ms;
                        if (!raw.Read(at, rnd, out ms)) { s.RndFails++; continue; }
                        rndSum += ms;
                        s.RndMaxMs = Math.Max(s.RndMaxMs, ms);
                    }
                    s.HasRandom = rndDone > 0;
                    if (rndDone > s.RndFails) s.RndAvgMs = rndSum / (rndDone - s.RndFails);
                    if (s.HasRandom) randomText = rndDone + "회 × " + rnd / 1024 + "KB · 평균 " + (double.IsNaN(s.RndAvgMs) ? "-" : s.RndAvgMs.ToString("0.0"))
                        + "ms · 최대 " + s.RndMaxMs.ToString("0.0") + "ms · 실패 " + s.RndFails;
                }
            }

            // 임시 파일 쓰기/읽기 — 드라이브 문자가 없으면 잠시 붙인다 (끝나면 해제)
            string fileText = null;
            St fileSt = St.Info;
            var fileWhere = new List<string>();
            if (!ct.IsCancellationRequested)
            {
                TempMount tm = null;
                string root = t.VolumeRoot, why = null;
                if (root == null)
                {
                    try { tm = Checks.TryTempMount(t.Number); root = tm.Root; why = tm.Error; }
                    catch (Exception e) { why = "임시 마운트를 하지 못함: " + e.Message; }
                }
                try
                {
                    fileText = root == null ? "하지 않음 — " + why + " · 읽기 전용 표면 검사만 함"
                        : WriteReadCheck(root, FileBlock, progress, ct, fileWhere, out fileSt);
                }
                finally
                {
                    if (tm != null) tm.Dispose();
                }
            }

            bool stopped = ct.IsCancellationRequested;
            DiskVerdict v = Checks.EvaluateDisk(s);
            rows.Add(new Row(G, "저장장치 테스트 — 디스크 " + t.Number + " · " + t.Name, v.Conclusion + (stopped ? " (중지됨 — 일부만 검사)" : ""),
                stopped && v.Status == St.Ok ? St.Info : v.Status));
            rows.Add(new Row(G, "  권장 용도", v.Suitability, v.SuitStatus));
            if (v.Reasons.Count > 0) rows.Add(new Row(G, "  판정 근거", string.Join(", ", v.Reasons), v.Status));
            rows.Add(new Row(G, "  SMART", SmartText(s), St.Info));
            rows.Add(errRow);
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
            if (s.Health < 0) return "읽지 못함 — Windows에서 이 디스크의 상태 정보를 얻지 못함";
            var parts = new List<string> { "건강 상태 " + (s.Health == 0 ? "정상" : s.Health == 1 ? "주의" : s.Health == 2 ? "불량" : "알 수 없음") };
            if (s.TempC > 0) parts.Add("온도 " + s.TempC + "°C");
            if (s.IsSsd && s.Wear >= 0) parts.Add("수명 사용량 " + s.Wear + "%");
            if (s.UncorrRead >= 0) parts.Add("복구 불가 읽기 오류 " + s.UncorrRead + "건");
            if (s.UncorrWrite >= 0) parts.Add("복구 불가 쓰기 오류 " + s.UncorrWrite + "건");
            return string.Join(" · ", parts);
        }

        // root 에 임시 파일을 써서(쓰기 직후 디스크로) 캐시 없이 다시 읽고 비교한다. 파일은 어떤 경우에도 지운다.
        static string WriteReadCheck(string root, int block, Action<int, string> progress, CancellationToken ct, List<string> where, out St status)
        {
            status = St.Info;
            string file = System.IO.Path.Combine(root, "PCCheck-disktest-" + Guid.NewGuid().ToString("N") + ".tmp");
            long blocks;
            try { blocks = Math.Min(1L << 30, new System.IO.DriveInfo(root).AvailableFreeSpace / 2) / block; }
            catch (Exception e) { return "하지 못함 — 여유 공간을 확인하지 못함: " + e.Message; }
            if (blocks < 16) return "하지 않음 — 여유 공간 부족";
            long bad = 0;
            double writeSec, readSec;
            try
            {
                var data = new byte[block];
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using (var fs = new System.IO.FileStream(file, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, System.IO.FileOptions.WriteThrough))
                {
                    for (long b = 0; b < blocks; b++)
                    {
                        if (ct.IsCancellationRequested) return null;
                        if (progress != null) progress(60 + (int)(b * 20 / blocks), "임시 파일 쓰기 중... " + Checks.Size(b * block) + " / " + Checks.Size(blocks * block));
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
                        if (!r.Read(b * block, block, out ms)) { bad += block / 8; if (where.Count < 20) where.Add("오프셋 " + (b * block).ToString("N0") + " · 읽기 실패 (오류 " + r.LastError + ")"); continue; }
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
                try { System.IO.File.Delete(file); } catch { }
            }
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
        // 1초마다 기본 게이트웨이(공유기)와 인터넷 주소에 ping — 손실·끊김(연속 손실)·지연을 세어
        // 공유기·내부망 쪽 끊김과 그 바깥(인터넷 회선) 끊김을 가른다.
        internal static List<Row> NetStability(int seconds, Action<int, string> progress, CancellationToken ct)
        {
            IPAddress gw = Checks.DefaultGateway();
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
                gwMs.Add(a.Result);
                inetMs.Add(b.Result);
                if (progress != null)
                    progress((i + 1) * 100 / seconds, "네트워크 안정성 " + (i + 1) + "/" + seconds + "초 · 공유기 손실 "
                        + gwMs.Count(x => x == null) + " · 인터넷 손실 " + inetMs.Count(x => x == null));
                long wait = (i + 1) * 1000L - sw.ElapsedMilliseconds;
                if (wait > 0) ct.WaitHandle.WaitOne((int)wait);
            }
            return inetMs.Count == 0 ? new List<Row>() : StabilityRows(gw, gwMs, inet, inetMs, seconds);
        }

        static Task<long?> PingMs(string host)
        {
            if (host == null) return Task.FromResult<long?>(null);
            return Task.Run(() =>
            {
                try
                {
                    using (var ping = new Ping())
                    {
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
            Row inetRow = StabilityRow("  인터넷 (" + inet + ")", inetMs, 100);
            Row gwRow = gw == null ? new Row(Groups.Test, "  공유기", "기본 게이트웨이 없음 — 인터넷에 연결할 수 없음", St.Bad)
                                   : StabilityRow("  공유기 (" + gw + ")", gwMs, 10);
            St worst = (St)Math.Max((int)gwRow.Status, (int)inetRow.Status);
            // Loss at the router means the PC's own link (LAN, Wi-Fi, router) dropped; loss only
            // beyond it means the line outside.
            string value = gw == null ? "기본 게이트웨이 없음"
                : gwMs.Any(x => x == null) ? "공유기·내부망 구간 끊김·손실 — 랜선·Wi-Fi·공유기 확인"
                : inetMs.Any(x => x == null) ? "인터넷 구간 끊김·손실 (공유기까지는 정상) — 회선·통신사 확인"
                : worst == St.Ok ? "끊김 없음" : "끊김 없음 · 지연이 큼";
            string item = "네트워크 안정성 (" + (n < seconds ? "중지 · " + n + "/" + seconds : n.ToString()) + "초)";
            return new List<Row> { new Row(Groups.Test, item, value, worst), gwRow, inetRow };
        }

        // 손실이 하나라도 있거나 평균이 slowMs 를 넘거나, 튐(slowMs 의 3배 넘는 응답)이 응답의 5% 를 넘으면 주의.
        static Row StabilityRow(string item, List<long?> ms, int slowMs)
        {
            var got = ms.Where(x => x != null).Select(x => x.Value).ToList();
            if (got.Count == 0) return new Row(Groups.Test, item, "응답 없음 (" + ms.Count + "회 모두 실패)", St.Bad);
            // Runs of consecutive losses: a run of two seconds or more is a drop (끊김).
            var drops = new List<string>();
            for (int i = 0; i < ms.Count; i++)
            {
                if (ms[i] != null) continue;
                int j = i;
                while (j + 1 < ms.Count && ms[j + 1] == null) j++;
                if (j > i) drops.Add((i + 1) + "~" + (j + 1) + "초 (" + (j - i + 1) + "초)");
                i = j;
            }
            int lost = ms.Count - got.Count, spikes = got.Count(x => x > slowMs * 3);
            string value = (got.Max() == 0 ? "1 ms 미만" : string.Format("평균 {0:0} ms · 최대 {1} ms", got.Average(), got.Max()))
                + (spikes > 0 ? " · 튐 " + spikes + "회" : "")
                + " · 손실 " + lost + "/" + ms.Count + (drops.Count > 0 ? " · 끊김 " + drops.Count + "회" : "");
            St st = lost > 0 || got.Average() > slowMs || spikes * 20 > got.Count ? St.Warn : St.Ok;
            return new Row(Groups.Test, item, value, st)
            {
                Details = drops.Count == 0 ? null : "끊김 (시작 후 몇 초째)" + Environment.NewLine + string.Join(Environment.NewLine, drops)
            };
        }

        // sfc /verifyonly — 검사만 하고 고치지 않는다. 콘솔 도구지만 출력은 UTF-16 이다.
        internal static List<Row> Sfc(Action<int, string> progress, CancellationToken ct)
        {
            var psi = new ProcessStartInfo(Secure.Tool("sfc.exe"), "/verifyonly")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.Unicode
            };
            var text = new StringBuilder();
            using (Process p = Process.Start(psi))
            using (ct.Register(() => { try { p.Kill(); } catch { } }))
            {
                // The percentage line is rewritten in place with \r, so each \r or \n ends a line.
                var line = new StringBuilder();
                int c;
                while ((c = p.StandardOutput.Read()) >= 0)
                {
                    text.Append((char)c);
                    if (c != '\r' && c != '\n') { line.Append((char)c); continue; }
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
            string[] lines = output.Split('\r', '\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !Regex.IsMatch(l, @"\d\s*%")).ToArray();
            string said = string.Join(Environment.NewLine, lines);
            Func<string, string, bool> has = (en, ko) => said.IndexOf(en, StringComparison.OrdinalIgnoreCase) >= 0 || said.Contains(ko);
            const string item = "시스템 파일 검사";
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
