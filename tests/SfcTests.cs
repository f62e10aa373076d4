using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PcCheck
{
    // Each test runs the stand-in sfc.exe in its own copy of the stand-in Windows folder (SystemRoot).
    public class SfcTests : IDisposable
    {
        readonly string win, oldRoot = Environment.GetEnvironmentVariable("SystemRoot");

        public SfcTests()
        {
            win = Path.Combine(Path.GetTempPath(), "pcc-sfc-" + Guid.NewGuid().ToString("N"));
            using (Process p = Process.Start("cp", "-a \"" + oldRoot + "\" \"" + win + "\"")) p.WaitForExit();
            Environment.SetEnvironmentVariable("SystemRoot", win);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SystemRoot", oldRoot);
            Directory.Delete(win, true);
        }

        [Fact]
        public void IntactFilesGiveNoViolationsWithProgress()
        {
            int last = 0;
            List<Row> rows = Tests.Sfc((p, m) => last = p, CancellationToken.None);
            Assert.Equal(100, last);
            Assert.Equal("무결성 위반 없음", rows[0].Value);
            Assert.Equal(St.Ok, rows[0].Status);
        }

        [Fact]
        public void ChangedSystemFileIsAViolation()
        {
            File.AppendAllText(Path.Combine(win, "System32", "services.msc"), "changed");
            Row r = Tests.Sfc(null, CancellationToken.None)[0];
            Assert.Equal(St.Bad, r.Status);
            Assert.StartsWith("무결성 위반 발견 — 자세한 내용: " + Path.Combine(win, "Logs", "CBS", "CBS.log"), r.Value);
            Assert.Contains("System32/services.msc, hash mismatch", File.ReadAllText(Path.Combine(win, "Logs", "CBS", "CBS.log")));
        }

        [Fact]
        public void PendingRepairCannotRun()
        {
            File.WriteAllText(Path.Combine(win, "WinSxS", "pending.xml"), "<PendingTransaction/>");
            Row r = Tests.Sfc(null, CancellationToken.None)[0];
            Assert.Equal(St.Warn, r.Status);
            Assert.StartsWith("실행 못 함 — 다른 복구·업데이트 작업이", r.Value);
        }

        // Run as a user other than root here is not possible, so the Windows wording is read directly.
        [Fact]
        public void NotAdminAndUnknownRefusals()
        {
            Assert.Equal("실행 못 함 — 관리자 권한이 필요합니다",
                Tests.SfcRow("\r\nYou must be an administrator running a console session in order to\r\nuse the sfc utility.\r\n").Value);
            Assert.Equal("실행 못 함 — Windows Resource Protection could not start the repair service.",
                Tests.SfcRow("\r\nWindows Resource Protection could not start the repair service.\r\n").Value);
        }
    }
}
