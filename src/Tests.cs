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
        internal static List<Row> Memory(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> Disk(DiskTarget target, Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
        internal static List<Row> NetSpeed(Action<int, string> progress, CancellationToken ct) { throw new NotImplementedException(); }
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
