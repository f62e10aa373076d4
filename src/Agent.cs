using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace PcCheck
{
    // The agent: exchanges with the management server through Uploader, runs the server's
    // commands and sends each result back until the server confirms it. It lives in the window
    // process (Start) and in the headless /agent process (RunBlocking).
    //
    //   ::pccheck:update::<version>::<sha256>   Handoff.Update (the live-agent update)
    //   ::pccheck:uninstall::                   Uninstaller.Run
    //   ::pccheck:autorun::[tray=0|1;keepalive=0|1]   AutoRun.HandleCmd
    //   ::pccheck:scan::                        Checks.Steps, sent to the server and shown in the window
    //   anything else                           cmd.exe /c <line>
    //
    // A result's message id is its command's id. After UPDATE OK the old copy keeps exchanging
    // only to deliver its results, and exits once the server confirmed the update's result.
    internal static class Agent
    {
        internal const string ScanCmd = "::pccheck:scan::";
        // Under the status bar's 60-second rule even when a poll takes its full 30 s timeout.
        const int PollMs = 10000;

        static volatile bool agent;     // the /agent process (no window)
        static volatile bool standby;   // a handed-off new copy is taking over: commands are refused
        static readonly object gate = new object();
        static readonly List<CmdResult> outbox = new List<CmdResult>();   // results not yet confirmed
        static int running;             // commands taken and not finished
        static readonly AutoResetEvent wake = new AutoResetEvent(false);  // a result is ready to send
        static readonly BlockingCollection<KeyValuePair<int, string>> serial = Worker();
        // Where the update installs and how it hands off (tests give their own).
        internal static Func<InstallerEnv> UpdateEnv = InstallerEnv.Production;
        internal static Func<HandoffOps> UpdateOps = Handoff.Production;

        public static void Start()
        {
            new Thread(Loop) { IsBackground = true, Name = "PCCheckAgent" }.Start();
        }

        public static void RunBlocking()
        {
            agent = true;
            // The headless counterpart of the window's start-up update check. The swapped copy
            // restarts with /agent /updated, which skips the check.
            string[] args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "/updated") < 0 && Array.IndexOf(args, "/noupdate") < 0
                && Updater.CheckAndUpdateAgent()) return;
            Loop();
        }

        // Called by Handoff.Update once the new copy signalled STARTED; the window gives up its
        // tray icon and the single-instance lock so the new copy can take them.
        public static void EnterStandby()
        {
            standby = true;
            MainForm.ForHandoff(true);
        }

        // The handoff failed: take commands again.
        public static void LeaveStandby()
        {
            MainForm.ForHandoff(false);
            standby = false;
        }

        // Without a server there is nothing to exchange; a handed-off copy still signals READY.
        static void Loop()
        {
            while (Uploader.Configured || Handoff.Pending != null)
            {
                if (Exchange())
                {
                    if (!agent) MainForm.HideTrayForExit();
                    Environment.Exit(0);
                }
                wake.WaitOne(PollMs);
            }
        }

        // One exchange: the results go up, the confirmations come back, the new commands are
        // taken. True when the handoff's result was delivered and this copy must exit.
        internal static bool Exchange()
        {
            if (Handoff.Pending != null) Handoff.TryReady(Handoff.ServerOk, Handoff.OpenTrusted);
            if (!Uploader.Configured) return false;
            List<CmdResult> up;
            lock (gate) up = outbox.ToList();
            List<int> done;
            List<KeyValuePair<int, string>> cmds;
            try { cmds = Uploader.Poll(up, out done); }
            catch (Exception) { return false; }   // counted in PollFailTicks; the results go again
            // Taken before the confirmations are counted, so a command refused in standby is
            // still delivered before the exit.
            foreach (var c in cmds) Take(c.Key, c.Value);
            bool exit = false;
            lock (gate)
            {
                outbox.RemoveAll(r => done.Contains(r.Id));
                foreach (int id in done)
                    if (Handoff.ExitReady(id, outbox.Count + running)) exit = true;
            }
            return exit;
        }

        // Command lines run in parallel with cmd_parallel=1; everything else one at a time.
        static void Take(int id, string line)
        {
            lock (gate) running++;
            if (Uploader.CmdParallel && !line.Trim().StartsWith("::pccheck:", StringComparison.Ordinal))
                new Thread(() => Exec(id, line)) { IsBackground = true, Name = "PCCheckCmd" }.Start();
            else serial.Add(new KeyValuePair<int, string>(id, line));
        }

        static BlockingCollection<KeyValuePair<int, string>> Worker()
        {
            var q = new BlockingCollection<KeyValuePair<int, string>>();
            new Thread(() => { foreach (var c in q.GetConsumingEnumerable()) Exec(c.Key, c.Value); })
            { IsBackground = true, Name = "PCCheckCmds" }.Start();
            return q;
        }

        static void Exec(int id, string line)
        {
            int code = 1;
            string text;
            if (standby) text = "REFUSED STANDBY\n새 판으로 넘기는 중입니다. 잠시 뒤 다시 보내세요.";
            else
            {
                try { text = Run(line, out code); }
                catch (Exception ex) { code = 1; text = "FAIL " + ex.GetType().Name + "\n" + ex.Message; }
            }
            lock (gate)
            {
                // Set before the result is queued, so its confirmation cannot come back first.
                if (code == 0 && text.StartsWith("UPDATE OK", StringComparison.Ordinal)
                    && line.Trim().StartsWith(Handoff.UpdatePrefix, StringComparison.Ordinal))
                    Volatile.Write(ref Handoff.ExitAfterId, id);
                outbox.Add(new CmdResult { Id = id, Code = code, Text = text });
                running--;
            }
            wake.Set();
        }

        // Runs one command and gives its result text and exit code.
        internal static string Run(string line, out int code)
        {
            string t = line.Trim();
            if (t.StartsWith(Handoff.UpdatePrefix, StringComparison.Ordinal))
            {
                string refusal = Handoff.Refusal(Checks.IsAdmin, MainForm.Testing, Diskless.HardwareOn);
                if (refusal != null) { code = 1; return refusal; }
                // A malformed command reaches the installer's own check (FAIL BADARGS). Nothing
                // stops an update once begun: closing the window ends the process anyway.
                Match m = Handoff.UpdateRx.Match(t);
                return Handoff.Update(UpdateEnv(), UpdateOps(), m.Success ? m.Groups[1].Value : null,
                    m.Success ? m.Groups[2].Value : null, Handoff.ModeArg(agent, MainForm.VisibleNow), null, out code);
            }
            if (t == Uninstaller.Cmd)
            {
                string refusal = Uninstaller.Refusal(Checks.IsAdmin, MainForm.Testing, Diskless.HardwareOn,
                    Checks.IsWindowsPE || InstallerEnv.PeBySystemDir());
                if (refusal != null) { code = 1; return refusal; }
                return Uninstaller.Run(UninstallEnv.Production(), out code);
            }
            if (t.StartsWith(AutoRun.Cmd, StringComparison.Ordinal))
            {
                string s = AutoRun.HandleCmd(t, out code);
                MainForm.AutoRunChanged();
                return s;
            }
            if (t == ScanCmd) return Scan(out code);
            return Shell(t, out code);
        }

        // The scan the administrator asked for: sent to the server and shown in the window.
        static string Scan(out int code)
        {
            var rows = new List<Row>();
            foreach (var st in Checks.Steps) rows.AddRange(Checks.Safe(st));
            MainForm.ShowScanRows(rows);
            string res = Uploader.Send(rows);
            code = res.Contains("\"ok\":true") ? 0 : 1;
            return (code == 0 ? "SCAN OK " : "SCAN FAIL ") + rows.Count + "행 — " + Report.Summary(rows) + "\n" + res;
        }

        // The system's command interpreter, in the system folder; stdout then stderr.
        static string Shell(string line, out int code)
        {
            var psi = new ProcessStartInfo(Secure.Tool("cmd.exe"), "/c " + line)
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Secure.SystemDir,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
                p.WaitForExit();
                code = p.ExitCode;
                return o.Result + e.Result;
            }
        }
    }
}
