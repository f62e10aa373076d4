using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PcCheck
{
    // The agent's commands, through its exchange with the server stand-in (PCC_SERVER_DATA,
    // PCC_SERVER_KEY) or its dispatch; the update handoff with fake HandoffOps on a temp install folder.
    public class AgentTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "pcc-agent-" + Guid.NewGuid().ToString("N"));
        static readonly string Key = Environment.GetEnvironmentVariable("PCC_SERVER_KEY");
        static readonly string Data = Environment.GetEnvironmentVariable("PCC_SERVER_DATA");
        readonly List<string> log = new List<string>();
        byte[] started;   // what the new copy was started from
        readonly ManualResetEvent exited = new ManualResetEvent(false);

        public AgentTests() { Directory.CreateDirectory(dir); Load(); }

        public void Dispose()
        {
            MainForm.Testing = false;
            Agent.LeaveStandby();
            Agent.UpdateEnv = InstallerEnv.Production;
            Agent.UpdateOps = Handoff.Production;
            Handoff.ExitAfterId = 0;
            if (Handoff.HeldLock != null) { Handoff.HeldLock.Dispose(); Handoff.HeldLock = null; }
            Directory.Delete(dir, true);
        }

        void Load(params string[] lines)
        {
            string ini = Path.Combine(dir, "pccheck-server.ini");
            File.WriteAllLines(ini, new[] { "apikey=" + Key }.Concat(lines));
            Uploader.LoadConfig(ini, true);
        }

        // Queues the lines at the server, exchanges until each has a stored result and gives those
        // ("PC code N", then the text). exit: whether an exchange said the process must exit.
        static string[] Serve(out bool exit, params string[] lines)
        {
            string sent = Path.Combine(Data, "sent"), tag = Guid.NewGuid().ToString("N");
            var before = new HashSet<string>(Directory.GetFiles(sent));
            for (int i = 0; i < lines.Length; i++)
            {
                string f = Path.Combine(Data, "commands", tag + "-" + i);
                File.WriteAllText(f, lines[i] + "\n");
                File.Move(f, f + ".txt");
            }
            exit = false;
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 20000)
            {
                exit |= Agent.Exchange();
                var ids = lines.Select(l => Directory.GetFiles(sent).Where(f => !before.Contains(f) && File.ReadAllText(f).Trim() == l)
                    .Select(Path.GetFileNameWithoutExtension).FirstOrDefault()).ToArray();
                var res = ids.Select(id => id == null ? null : Path.Combine(Data, "results", id + ".txt")).ToArray();
                if (res.All(File.Exists)) return res.Select(File.ReadAllText).ToArray();
                Thread.Sleep(100);
            }
            throw new TimeoutException("결과가 오지 않음: " + string.Join(" | ", lines));
        }

        [Fact]
        public void CommandLineComesBackWithItsOutputAndCode()
        {
            string word = Guid.NewGuid().ToString("N");
            bool exit;
            string res = Serve(out exit, "echo " + word + " && echo err >&2 && exit 3")[0];
            Assert.EndsWith("code 3\n" + word + "\nerr\n", res);
            Assert.False(exit);
        }

        [Fact]
        public void CmdParallelRunsCommandLinesTogetherOtherwiseOneAtATime()
        {
            string flag = Path.Combine(dir, "flag");
            // The first waits up to 2 s for the file the second makes.
            string wait = "i=0; while [ ! -e " + flag + " ] && [ $i -lt 20 ]; do sleep 0.1; i=$((i+1)); done; [ -e " + flag + " ]";
            bool exit;
            Assert.EndsWith("code 1\n", Serve(out exit, wait + " # " + Guid.NewGuid().ToString("N"), "touch " + flag)[0]);
            File.Delete(flag);
            Load("cmd_parallel=1");
            Assert.EndsWith("code 0\n", Serve(out exit, wait + " # " + Guid.NewGuid().ToString("N"), "touch " + flag)[0]);
        }

        [Fact]
        public void AutoRunCommandAnswersWithTheAutoRunState()
        {
            int code;
            Assert.Equal(AutoRun.State(), Agent.Run(AutoRun.Cmd, out code));
            Assert.Equal(0, code);
        }

        [Fact]
        public void ScanCommandSendsTheRowsAndTheServerStoresThem()
        {
            var before = new HashSet<string>(Directory.GetFiles(Path.Combine(Data, "reports")));
            int code;
            string res = Agent.Run(Agent.ScanCmd, out code);
            Assert.Equal(0, code);
            Match m = Regex.Match(res, "^SCAN OK ([0-9]+)행 — 결과: .*\n.*\"rows\":([0-9]+)");
            Assert.True(m.Success, res);
            Assert.Equal(m.Groups[1].Value, m.Groups[2].Value);
            Assert.Contains(Directory.GetFiles(Path.Combine(Data, "reports")).Where(f => !before.Contains(f)),
                f => File.ReadAllText(f).Contains("\"group\": \"시스템\""));
        }

        [Fact]
        public void UpdateAndUninstallAreRefusedWhileTheWindowIsTesting()
        {
            MainForm.Testing = true;
            int code;
            Assert.StartsWith("REFUSED BUSY testing\n", Agent.Run(Handoff.UpdatePrefix + "1.0.69::" + new string('a', 64), out code));
            Assert.Equal(1, code);
            Assert.StartsWith("REFUSED BUSY testing\n", Agent.Run(Uninstaller.Cmd, out code));
            Assert.Equal(1, code);
        }

        sealed class Child : IStartedProcess
        {
            public ManualResetEvent Gone = new ManualResetEvent(false);
            public int Pid { get { return 4242; } }
            public WaitHandle Exited { get { return Gone; } }
            public void Kill() { Gone.Set(); }
            public bool WaitExit(int ms) { return Gone.WaitOne(ms); }
        }

        // The install folder already holds the new copy, so the installer is READY without a
        // download. The fake new copy signals STARTED, then READY once the server answers its
        // health check, or exits instead.
        string HandOff(bool childExits)
        {
            byte[] exe = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(Path.Combine(dir, "PCCheck.exe"), exe);
            Agent.UpdateEnv = () => new InstallerEnv { InstallDir = dir, SelfExe = Path.Combine(dir, "old.exe"), SelfHash = new string('0', 64),
                TrustDir = d => true, BaseUrl = "https://downloads.example/dl/", Now = () => DateTime.UtcNow };
            var child = new Child();
            Agent.UpdateOps = () => new HandoffOps
            {
                StartedMs = 5000, ReadyMs = 5000, KillWaitMs = 1000, SliceMs = 50,
                NewEvent = name => { bool created; var e = new EventWaitHandle(false, EventResetMode.ManualReset, name, out created); return created ? e : null; },
                Start = (path, cmd) =>
                {
                    log.Add(cmd);
                    started = File.ReadAllBytes(path);
                    string g = Regex.Match(cmd, "/handoff:([0-9a-f]{32})").Groups[1].Value;
                    new Thread(() =>
                    {
                        EventWaitHandle.OpenExisting(Handoff.StartedPrefix + g).Set();
                        Thread.Sleep(200);
                        if (childExits) child.Gone.Set();
                        else if (Handoff.ServerOk()) EventWaitHandle.OpenExisting(Handoff.ReadyPrefix + g).Set();
                    }).Start();
                    return child;
                },
                EnterStandby = () => { log.Add("standby"); Agent.EnterStandby(); },
                LeaveStandby = () => { log.Add("leave"); Agent.LeaveStandby(); },
            };
            return Handoff.UpdatePrefix + "1.0.69::" + Secure.HashOf(Path.Combine(dir, "PCCheck.exe"));
        }

        [Fact]
        public void UpdateHandsOffStandsByAndExitsOnceItsResultIsConfirmed()
        {
            string update = HandOff(false), echo = "echo " + Guid.NewGuid().ToString("N");
            bool exit;
            string[] res = Serve(out exit, update, echo);
            Assert.Matches("code 0\nUPDATE OK 1.0.68->1.0.69 pid=4242\n", res[0]);
            Assert.Contains("code 1\nREFUSED STANDBY\n", res[1]);
            Assert.EndsWith(" /tray /updated /handoff:", log[0].Substring(0, log[0].Length - 32 - " /expect:1.0.69".Length));
            Assert.Equal(new[] { "standby" }, log.Skip(1));
            Assert.True(exit);
        }

        [Fact]
        public void UpdateWhoseNewCopyExitsFailsAndLeavesStandby()
        {
            string update = HandOff(true);
            int code;
            Assert.Equal("UPDATE FAIL EXITED\n새 판으로 넘기지 못해 원래 판으로 계속합니다.", Agent.Run(update, out code));
            Assert.Equal(1, code);
            Assert.Equal(new[] { "standby", "leave" }, log.Skip(1));
            Assert.Null(Handoff.HeldLock);
            Assert.False(File.Exists(Path.Combine(dir, "update.lock")));
        }

        // The installer swaps the install folder's copy (the running one) for the one the download
        // host serves; that new copy exits and the old bytes are put back.
        [Fact]
        public void UpdateWhoseNewCopyExitsPutsTheOldCopyBack()
        {
            HandOff(true);
            string exe = Path.Combine(dir, "PCCheck.exe"), sub = Guid.NewGuid().ToString("N");
            byte[] before = File.ReadAllBytes(exe), pe = new byte[Installer.MinBytes];
            pe[0] = (byte)'M'; pe[1] = (byte)'Z'; pe[60] = 64; pe[64] = (byte)'P'; pe[65] = (byte)'E';
            string served = Path.Combine(Data, "dl", sub, "PCCheck.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(served));
            File.WriteAllBytes(served, pe);
            var env = Agent.UpdateEnv;
            var steps = new List<string>();
            Agent.UpdateEnv = () => { var e = env(); e.BaseUrl += sub + "/"; e.SelfExe = exe; e.Fault = steps.Add; return e; };
            try
            {
                int code;
                Assert.StartsWith("UPDATE FAIL EXITED\n", Agent.Run(Handoff.UpdatePrefix + "1.0.69::" + Secure.HashOf(served), out code));
                Assert.Equal(pe, started);
                Assert.Equal(new[] { "rename-old", "rename-new" }, steps);
                Assert.Equal(before, File.ReadAllBytes(exe));
                Assert.Equal(new[] { "PCCheck.exe", "pccheck-server.ini" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            }
            finally { Directory.Delete(Path.GetDirectoryName(served), true); }
        }
    }
}
