using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PcCheck
{
    // Against the server stand-in that stubs/run.sh starts (PCC_SERVER_DATA, PCC_SERVER_KEY).
    public class UploaderTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "pcc-upl-" + Guid.NewGuid().ToString("N"));
        static readonly string Key = Environment.GetEnvironmentVariable("PCC_SERVER_KEY");
        static readonly string Data = Environment.GetEnvironmentVariable("PCC_SERVER_DATA");

        public UploaderTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); Diskless.Forced = null; }

        void Load(bool elevated, params string[] lines)
        {
            string ini = Path.Combine(dir, "pccheck-server.ini");
            File.WriteAllLines(ini, lines);
            Uploader.LoadConfig(ini, elevated);
        }

        static bool Wait(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < 10000) Thread.Sleep(50);
            return done();
        }

        [Fact]
        public void SendPostsRowsWithIdentityAndTheServerStoresThem()
        {
            Load(true, "apikey=" + Key);
            var rows = new List<Row> { new Row(Groups.Cpu, "모델", "테스트 CPU " + Guid.NewGuid().ToString("N"), St.Warn) { Details = "둘째 줄" } };
            string res = Uploader.Send(rows);
            Assert.Contains("\"ok\":true", res);
            string stored = Directory.GetFiles(Path.Combine(Data, "reports")).Select(File.ReadAllText).Single(t => t.Contains(rows[0].Value));
            Assert.Contains("\"group\": \"CPU\"", stored);
            Assert.Contains("\"status\": \"warn\"", stored);
            Assert.Contains("\"details\": \"둘째 줄\"", stored);
            Assert.Contains("\"active_adapters\"", stored);
            Assert.Matches("\"id\": \"[0-9a-f]{32}\"", stored);
        }

        [Fact]
        public void SendReturnsTheRefusalOfAWrongKeyAndThrowsWhenNothingAnswers()
        {
            Load(true, "apikey=wrong");
            string res = Uploader.Send(new List<Row>());
            Assert.DoesNotContain("\"ok\":true", res);
            Assert.Contains("apikey", res);
            Load(false, "url=https://127.0.0.1:9/api/report", "apikey=" + Key);
            Assert.ThrowsAny<System.Net.WebException>(() => Uploader.Send(new List<Row>()));
        }

        [Fact]
        public void LoadConfigRefusesHttpAndForeignUrlsWhileElevatedAndReadsDiskless()
        {
            Load(false, "url=http://remote.helpdesk.example/api/report", "apikey=k", "diskless=1");
            Assert.Equal("http://remote.helpdesk.example/api/report", Uploader.RejectedUrl);
            Assert.Equal(Uploader.DefaultUrl, Uploader.Url);
            Assert.True(Diskless.Forced);
            Load(false, "url=https://other.example/x/api/report", "apikey=k", "cmd_parallel=1");
            Assert.Null(Uploader.RejectedUrl);
            Assert.Equal("https://other.example/api/health", Uploader.ApiUrl("/api/health"));
            Assert.True(Uploader.CmdParallel);
            Assert.Null(Diskless.Forced);
            Load(true, "url=https://other.example/x/api/report", "apikey=k");
            Assert.Equal("https://other.example/x/api/report", Uploader.RejectedUrl);
            Assert.Equal(Uploader.DefaultUrl, Uploader.Url);
            Load(true, "url=" + Uploader.DefaultUrl);
            Assert.False(Uploader.Configured);
            Assert.Null(Uploader.ApiUrl("/api/health"));
        }

        [Fact]
        public void NameIsPendingUntilTheServerConfirmsIt()
        {
            Load(true, "apikey=" + Key);
            string name = "1층 카운터 " + Guid.NewGuid().ToString("N").Substring(0, 6);
            int changes = 0;
            Action h = () => Interlocked.Increment(ref changes);
            Uploader.NameChanged += h;
            try
            {
                Uploader.SetName("  " + name.Replace(" ", " \t ") + "\n");
                Assert.True(Wait(() => Uploader.PendingName == null));
                Assert.Equal(name, Uploader.ServerName);
                Assert.False(Uploader.NameUnsupported);
                Assert.True(changes >= 2);
            }
            finally { Uploader.NameChanged -= h; }
            Assert.Contains(Directory.GetFiles(Path.Combine(Data, "names")), f => File.ReadAllText(f) == name);
        }

        [Fact]
        public void NameStaysPendingOnAServerWithoutNames()
        {
            // The update host is a plain file server: the name call finds nothing there.
            Load(false, "url=https://updates.example/api/report", "apikey=" + Key);
            Uploader.SetName("카운터");
            Assert.True(Wait(() => Uploader.NameUnsupported));
            Assert.Equal("카운터", Uploader.PendingName);
            Assert.Null(Uploader.ServerName);
        }

        [Fact]
        public void PollStoresResultsAndDeliversQueuedCommandsOnce()
        {
            Load(true, "apikey=" + Key);
            string line = "echo " + Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(Data, "commands", Guid.NewGuid().ToString("N") + ".txt"), line + "\n");
            List<int> done;
            var cmds = Uploader.Poll(new List<CmdResult>(), out done);
            int id = cmds.Single(c => c.Value == line).Key;
            Assert.True(Uploader.PollOkTicks >= Uploader.PollFailTicks);
            Assert.DoesNotContain(Uploader.Poll(new[] { new CmdResult { Id = id, Code = 3, Text = "결과" } }, out done), c => c.Value == line);
            Assert.Equal(new[] { id }, done);
            Assert.EndsWith("code 3\n결과", File.ReadAllText(Path.Combine(Data, "results", id + ".txt")));

            Load(true, "apikey=wrong");
            Assert.Throws<InvalidOperationException>(() => Uploader.Poll(new List<CmdResult>(), out done));
            Assert.True(Uploader.PollFailTicks > Uploader.PollOkTicks);
        }

        [Fact]
        public void CompareReportsTheScoreAndGivesStatisticsTheJudgeReads()
        {
            Load(true, "apikey=" + Key);
            string json = Uploader.Compare("cpu", "테스트 CPU " + Guid.NewGuid().ToString("N"), 30, 12345);
            string reason;
            Row row = CpuJudge.Compare(Groups.Test, 12345, 30, json, out reason);
            Assert.Contains("아직 비교할 기록이 적음 (다른 PC 0대", row.Value);
            Load(true);
            Assert.Null(Uploader.Compare("cpu", "x", 30, 1));
        }

        [Fact]
        public void SpeedTransfersMoveTheAskedBytes()
        {
            Load(true, "apikey=" + Key);
            long seen = 0;
            Assert.Equal(1L << 20, Uploader.Download(1 << 20, n => seen = n, CancellationToken.None));
            Assert.Equal(1L << 20, seen);
            Assert.Equal(1L << 20, Uploader.Upload(1 << 20, null, CancellationToken.None));
        }
    }
}
