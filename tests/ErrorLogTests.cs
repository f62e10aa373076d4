using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PcCheck
{
    // Each test gives the event log stand-in its own machine folder through PCC_MACHINE.
    [Collection("PCC_MACHINE")]
    public class ErrorLogTests : MachineFolderTest
    {
        public ErrorLogTests() { Directory.CreateDirectory(Path.Combine(dir, "eventlog")); }

        static string Ev(string provider, int id, int level, string time, string data = "", string message = "")
        {
            return "<Event><System><Provider Name=\"" + provider + "\" /><EventID>" + id + "</EventID><Level>" + level
                + "</Level><TimeCreated SystemTime=\"" + time + "\" /></System><EventData><Data>" + data
                + "</Data></EventData><RenderingInfo><Message>" + message + "</Message></RenderingInfo></Event>";
        }

        static IEnumerable<string> Times(int n, string time) { return Enumerable.Repeat(time, n); }

        void WriteLog(string log, IEnumerable<string> events)
        {
            File.WriteAllText(Path.Combine(dir, "eventlog", log + ".xml"), "<Events>" + string.Concat(events) + "</Events>");
        }

        [Fact]
        public void EventsGroupJudgesLast30DaysCountsByThresholds()
        {
            WriteLog("System", new[] { Ev("Microsoft-Windows-Kernel-Power", 41, 1, "-P40D") }
                .Concat(Times(2, "-P3D").Select(t => Ev("Microsoft-Windows-Kernel-Power", 41, 1, t)))
                .Concat(Times(3, "-P2D").Select(t => Ev("BugCheck", 1001, 2, t, "", "검사 값: 0x0000007e")))
                .Concat(new[] { Ev("Display", 4101, 3, "-PT5H"), Ev("nvlddmkm", 153, 3, "-PT4H") })
                .Concat(Times(10, "-PT2H").Select(t => Ev("disk", 7, 2, t, "", @"\Device\Harddisk1\DR1 장치에 잘못된 블록이 있습니다."))));

            var rows = Checks.Safe(Checks.Steps.First(s => s.Group == Groups.Log)).ToDictionary(r => r.Item);

            Assert.Equal(St.Ok, rows["하드웨어 오류 (WHEA)"].Status);
            Assert.Equal(St.Warn, rows["그래픽 드라이버 응답 없음"].Status);
            Assert.Equal("없음", rows["그래픽 드라이버 오류"].Value);   // a warning-level driver event is not an error
            Assert.Equal(St.Bad, rows["블루스크린"].Status);
            Assert.StartsWith("2건", rows["비정상 종료"].Value);        // the 40-day-old one is outside the window
            Assert.Equal(St.Ok, rows["비정상 종료"].Status);
            Assert.Equal(St.Bad, rows["디스크 오류"].Status);
            Assert.Contains("디스크 1", rows["디스크 오류"].Details);
        }

        [Fact]
        public void EventsGroupFailsAsOneRowWhenTheSystemLogIsMissing()
        {
            var rows = Checks.Safe(Checks.Steps.First(s => s.Group == Groups.Log));
            Assert.Equal("점검 실패", Assert.Single(rows).Item);
        }

        [Fact]
        public void ArchiveClearsLogsAndComparesNewEventsWithTheArchivedOnes()
        {
            WriteLog("System", new[] { Ev("Microsoft-Windows-WHEA-Logger", 17, 3, "-P5D"), Ev("disk", 7, 2, "-P4D", @"\Device\Harddisk1\DR1", @"\Device\Harddisk1\DR1 장치에 잘못된 블록이 있습니다.") });
            WriteLog("Application", new[] { Ev("Application Error", 1000, 2, "-P1D", "chrome.exe") });

            List<string> errors;
            ErrorArchive.Summary s = ErrorArchive.Create("테스트", "1.0.68", out errors);
            try
            {
                Assert.Empty(errors);
                Assert.True(File.Exists(Path.Combine(s.Dir, "summary.json")) && File.Exists(Path.Combine(s.Dir, "Application.evtx")));
                Assert.Equal(3, s.Before.Total);
                Assert.DoesNotContain("<Event>", File.ReadAllText(Path.Combine(dir, "eventlog", "System.xml")));

                string now = DateTime.UtcNow.ToString("o");
                WriteLog("System", new[] { Ev("Microsoft-Windows-WHEA-Logger", 17, 3, now), Ev("disk", 7, 2, now, @"\Device\Harddisk2\DR2", @"\Device\Harddisk2\DR2 장치에 잘못된 블록이 있습니다."),
                                           Ev("Microsoft-Windows-Kernel-Power", 41, 1, now) });
                var diffs = ErrorArchive.Compare(s.Before, ErrorArchive.After(s, new List<ErrorArchive.Summary> { s })).ToDictionary(d => d.Name);

                Assert.Equal("재발", diffs["하드웨어 오류 (WHEA)"].Verdict);
                Assert.Equal("다른 원인으로 발생", diffs["디스크 오류"].Verdict);
                Assert.Equal("새로 생김", diffs["비정상 종료"].Verdict);
                Assert.Equal("사라짐", diffs["프로그램 충돌"].Verdict);
            }
            finally { Directory.Delete(s.Dir, true); }
        }
    }
}
