using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Threading;

namespace PcCheck
{
    // The live-agent update handoff. Every decision lives in a pure function, so the whole
    // process can be exercised without starting a real agent. The host supplies the process
    // starter, the event factory and the standby switch. The core decides the order, the
    // waits and the rollback.
    //
    //   command: ::pccheck:update::<version>::<sha256>
    //   1. Installer.Install places and hash-checks the new copy
    //   2. create the handshake events, start the new copy with /updated /handoff:G /expect:V
    //   3. new copy signals STARTED; old enters standby; new copy signals READY once the
    //      server answers
    //   4. old keeps the install lock, posts its result and exits
    // Any failure: kill the new process, restore the bytes, leave standby, old continues.
    internal static class Handoff
    {
        /// <summary>
        /// Prefix of the update command; UpdateRx below must match the same text.
        /// </summary>
        internal const string UpdatePrefix = "::pccheck:update::";
        internal const string StartedPrefix = @"Global\PCCheck.HandoffStarted."; // + 32-hex guid
        internal const string ReadyPrefix = @"Global\PCCheck.HandoffReady.";     // + 32-hex guid
        /// <summary>
        /// Version is 2 to 4 dot-separated numbers (first up to 4 digits, the rest up to 5), and
        /// the hash is exactly 64 lowercase hex. "1.0.69" matches, "1" alone does not, and
        /// uppercase hex is rejected.
        /// </summary>
        internal static readonly Regex UpdateRx = new Regex(
            @"^::pccheck:update::([0-9]{1,4}(?:\.[0-9]{1,5}){1,3})::([0-9a-f]{64})$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches Guid.ToString("N") as produced in Update: 32 lowercase hex with no dashes.
        /// </summary>
        static readonly Regex GuidRx = new Regex(@"^[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Same version rule as UpdateRx, so /expect accepts exactly what an update command can
        /// carry.
        /// </summary>
        static readonly Regex VerRx = new Regex(
            @"^[0-9]{1,4}(?:\.[0-9]{1,5}){1,3}$", RegexOptions.CultureInvariant);

        // Set by a handed-off instance in Arrive; cleared by TryReady once READY was signalled.
        internal static volatile string Pending;

        // Set by the OLD instance after its handoff succeeded: once that result has been
        // delivered, exit. Gated on the delivery, not on SetEvent.
        internal static int ExitAfterId;   // datagram id that must be confirmed first
        static volatile bool exitResultSent; // result datagram confirmed
        internal static FileStream HeldLock;

        /// <summary>
        /// exitResultSent latches. With ExitAfterId=7, confirming 7 with remaining=2 gives false,
        /// and a later confirm of 9 with remaining=0 gives true.
        /// </summary>
        internal static bool ExitReady(int goneId, int remaining)
        {
            int want = Volatile.Read(ref ExitAfterId);
            // Because 0 means "no handoff", a datagram id of 0 can never gate the exit.
            if (want == 0) return false;           // no handoff pending
            if (goneId == want) exitResultSent = true;
            // Exit when the result was delivered AND nothing else is left to send.
            return exitResultSent && remaining == 0;
        }

        // ------------ refusals: checked before anything is installed ---------

        internal static string Refusal(bool admin, bool testing, bool diskless)
        {
            // The first failing check wins, so a non-admin instance reports NOTADMIN even while
            // testing. Null means allowed.
            if (!admin) return "REFUSED NOTADMIN\n관리자 권한으로 실행 중인 PCC 만 스스로 업데이트합니다.";
            if (testing) return "REFUSED BUSY testing\n그 PC 화면에서 점검·테스트가 진행 중입니다. 끝난 뒤 다시 보내세요.";
            if (diskless) return "REFUSED DISKLESS-EDIT\n디스크리스 PC(편집 모드 또는 판정 불가)에서는 업데이트하지 않습니다. 마스터 이미지 절차로 바꾸세요.";
            return null;
        }

        // The new instance must come up exactly like the one it replaces: agent mode,
        // tray-only when the GUI is hidden, otherwise the normal interactive start.
        internal static string ModeArg(bool agent, bool guiVisible)
        {
            if (agent) return "/agent";
            return guiVisible ? "" : "/tray";
        }

        // Windows command-line form with the executable path quoted so a path with spaces
        // does not split. mode is "", "/agent" or "/tray".
        internal static string CommandLine(string exe, string mode, string guid, string ver)
        {
            // CommandLine(@"C:\P C\x.exe", "/tray", g, "1.2") gives "C:\P C\x.exe" in quotes
            // followed by " /tray /updated /handoff:g /expect:1.2". An empty mode adds no extra
            // space.
            return "\"" + exe + "\" " + (mode == "" ? "" : mode + " ")
                + "/updated /handoff:" + guid + " /expect:" + ver;
        }

        internal static bool ParseArgs(string[] args, out string guid, out string expect)
        {
            guid = null; expect = null;
            // Null args count as none. A repeated switch overwrites the earlier one, so the last
            // one wins.
            foreach (string a in args ?? new string[0])
            {
                // "/handoff:" is 9 characters and "/expect:" is 8, so Substring keeps only the
                // value.
                if (a.StartsWith("/handoff:", StringComparison.Ordinal)) guid = a.Substring(9);
                else if (a.StartsWith("/expect:", StringComparison.Ordinal)) expect = a.Substring(8);
            }
            bool ok = guid != null && expect != null && GuidRx.IsMatch(guid) && VerRx.IsMatch(expect);
            // Both outputs are cleared on failure, so a caller never sees one half of a pair.
            if (!ok) { guid = null; expect = null; }
            return ok;
        }

        // Returns false when a handed-off launch failed validation → caller EXITS, keeping
        // exactly one agent. No arguments is the normal login path and simply continues.
        internal static bool Arrive(string[] args, string myVersion, Func<string, EventWaitHandle> openTrusted)
        {
            string guid, expect;
            // Missing or malformed handoff arguments are treated as a normal start, not as a
            // failed handoff.
            if (!ParseArgs(args, out guid, out expect)) return true;
            // Wrong version: this copy exits, and the old instance sees the exit as FAIL EXITED
            // and rolls back.
            if (!string.Equals(expect, myVersion, StringComparison.Ordinal)) return false;
            EventWaitHandle ev = openTrusted(StartedPrefix + guid);
            // No such event, or one that is not trusted: exit as well.
            if (ev == null) return false;
            using (ev) ev.Set();
            // Set only after STARTED was signalled, so TryReady acts only for a copy the old
            // instance is waiting on.
            Pending = guid;
            return true;
        }

        // Called while Pending != null. Signals READY once the server check passes.
        // Never resends.
        internal static bool TryReady(Func<bool> serverOk, Func<string, EventWaitHandle> openTrusted)
        {
            string guid = Pending;
            if (guid == null) return true;
            // The server is not answering yet, so Pending stays and the caller retries later.
            if (!serverOk()) return false;
            EventWaitHandle ev = openTrusted(ReadyPrefix + guid);
            // Pending is cleared even if READY could not be opened. The old instance then reaches
            // ReadyMs and rolls back.
            if (ev != null) using (ev) ev.Set();
            Pending = null;
            return true;
        }

        // ------------- the replacing (old) instance ---------------------------

        internal static string Update(InstallerEnv env, HandoffOps ops, string ver, string sha,
            string mode, Func<bool> stop, out int code)
        {
            // Every failure path returns 1. Only LATEST and success set 0.
            code = 1;
            InstallResult ir = Installer.Install(env, ver, sha, stop);
            if (ir.Code == "LATEST") { code = 0; return "UPDATE LATEST " + ver + "\n이미 최신입니다(설치본에서 실행 중)."; }
            if (ir.Code == "BUSY") return "REFUSED BUSY\n다른 업데이트가 진행 중입니다.";
            // Any other installer code returns here, before any event or process exists.
            if (ir.Code != "READY") return "UPDATE " + ir.Code + "\n업데이트하지 않았습니다(설치본 그대로).";

            // A fresh guid per attempt keeps event names unique and in the form GuidRx accepts on
            // the child side.
            string guid = Guid.NewGuid().ToString("N");
            EventWaitHandle started = null, ready = null;
            IStartedProcess child = null;
            bool inStandby = false;   // true once standby was entered — undone by LeaveStandby

            string fail = null;
            try
            {
                // NewEvent returns null for a name that already exists, so the handoff stops
                // instead of sharing someone else's event.
                started = ops.NewEvent(StartedPrefix + guid);
                ready = ops.NewEvent(ReadyPrefix + guid);
                if (started == null || ready == null) fail = "FAIL EVENT";
                else
                {
                    // Only Win32Exception maps to FAIL START with its native code. Anything else
                    // reaches the outer catch.
                    try { child = ops.Start(ir.Dst, CommandLine(ir.Dst, mode, guid, ver)); }
                    catch (System.ComponentModel.Win32Exception w)
                    { fail = "FAIL START " + w.NativeErrorCode + (w.NativeErrorCode == 225 ? " (백신이 막음)" : ""); }
                }
                if (fail == null) fail = Wait(started, child, ops.StartedMs, ops.SliceMs, stop, "FAIL NOSIGNAL");
                if (fail == null)
                {
                    // Set before EnterStandby, so standby is left even if EnterStandby itself
                    // throws.
                    inStandby = true;
                    ops.EnterStandby();
                    fail = Wait(ready, child, ops.ReadyMs, ops.SliceMs, stop, "FAIL NOTREADY");
                }
                if (fail == null)
                {
                    // On success the lock moves to HeldLock. The failure path below disposes
                    // ir.Lock instead.
                    HeldLock = ir.Lock;   // kept until this process exits
                    code = 0;
                    return "UPDATE OK " + Updater.Current + "->" + ver + " pid=" + child.Pid
                        + "\n새 판이 준비됐습니다. 이 PCC 는 결과를 보낸 뒤 끝납니다.";
                }
            }
            catch (Exception ex) { if (fail == null) fail = "FAIL " + ex.GetType().Name; }
            finally { if (started != null) started.Dispose(); if (ready != null) ready.Dispose(); }

            // kill the new copy, then wait for it to exit
            if (child != null)
            {
                // The new copy is killed before its image is restored. Errors are swallowed so the
                // rollback still runs.
                try { child.Kill(); } catch (Exception) { }
                try { child.WaitExit(ops.KillWaitMs); } catch (Exception) { }
            }
            string rb = "";
            // Restore only when the installer actually overwrote the destination.
            if (ir.Replaced)
            {
                try { Installer.Rollback(ir.Dst, ir.Old); }
                catch (Exception e2) { rb = "\n원복 실패: " + e2.Message + " — 현장에서 설치본을 확인하세요"; }
            }
            // The lock is released only after the rollback, so another update cannot start on
            // half-restored files.
            if (ir.Lock != null) ir.Lock.Dispose();
            // Standby is left last, once the child is gone and the bytes are back. Errors are
            // ignored so the failure text is still returned.
            if (inStandby) { try { ops.LeaveStandby(); } catch (Exception) { } }
            return "UPDATE " + fail + "\n새 판으로 넘기지 못해 원래 판으로 계속합니다." + rb;
        }

        // Returns null on success. Short slices so a stop request mid-wait is noticed and
        // the events are closed and standby is left.
        static string Wait(EventWaitHandle ev, IStartedProcess p, int limitMs, int sliceMs,
            Func<bool> stop, string timeoutCode)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                // Remaining time is recomputed each slice: limit 30000 with slice 500 allows up to
                // 60 slices, and stop is checked between them.
                int left = limitMs - (int)sw.ElapsedMilliseconds;
                if (left <= 0) return timeoutCode;
                // WaitAny reports the lowest signalled index, so a signal that arrives together
                // with the exit still counts as success. A timeout returns neither 0 nor 1 and
                // falls through to the stop check.
                int t = WaitHandle.WaitAny(new WaitHandle[] { ev, p.Exited }, Math.Min(left, sliceMs));
                if (t == 0) return null;
                if (t == 1) return "FAIL EXITED";
                if (stop != null && stop()) return "FAIL STOPPED";
            }
        }

        internal static HandoffOps Production()
        {
            return new HandoffOps
            {
                Start = NativeStart.Run,
                NewEvent = name =>
                {
                    bool created;
                    EventWaitHandle e = new EventWaitHandle(false, EventResetMode.ManualReset, name,
                        out created, Secure.AdminEventAcl());
                    // created is false when the name already existed.
                    if (created) return e;   // the parent owns the name
                    e.Dispose(); return null; // pre-existing name: do NOT use it
                },
                EnterStandby = Agent.EnterStandby,
                LeaveStandby = Agent.LeaveStandby,
            };
        }

        // Returns null unless the event opened with the exact rights and its DACL matches ours.
        internal static EventWaitHandle OpenTrusted(string name)
        {
            try
            {
                EventWaitHandle ev;
                // Modify allows Set, and ReadPermissions lets EventTrusted read the DACL.
                if (!EventWaitHandle.TryOpenExisting(name,
                    EventWaitHandleRights.Modify | EventWaitHandleRights.ReadPermissions
                    | EventWaitHandleRights.Synchronize, out ev)) return null;
                if (Secure.EventTrusted(ev)) return ev;
                ev.Dispose();
            }
            catch (Exception) { }
            return null;
        }

        // No server configured: nothing to wait for. Otherwise the health endpoint must answer 200.
        internal static bool ServerOk()
        {
            // With no server configured this reports OK, so a handed-off copy does not stay
            // pending forever.
            if (!Uploader.Configured) return true;
            string url = Uploader.ApiUrl("/api/health");
            if (url == null) return false;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                // Direct connection with no proxy. With redirects off, a redirect is not 200 and
                // reads as failure.
                req.Proxy = null;
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                req.AllowAutoRedirect = false;
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return resp.StatusCode == HttpStatusCode.OK;
            }
            catch (Exception) { return false; }
        }
    }

    // Starts the new copy with no inherited handles, working in the system folder.
    internal static class NativeStart
    {
        sealed class Started : IStartedProcess
        {
            readonly IntPtr h;
            readonly ManualResetEvent ev;
            public Started(IntPtr handle, int pid)
            {
                h = handle;
                Pid = pid; ev = new ManualResetEvent(false);
                // The process handle becomes signalled when the process exits, so Exited works in
                // WaitAny. ownsHandle is true, so the handle is closed when the wait handle is
                // released.
                ev.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(handle, true);
            }
            public int Pid { get; private set; }
            public WaitHandle Exited { get { return ev; } }
            public void Kill() { TerminateProcess(h, 1); }
            public bool WaitExit(int ms) { return ev.WaitOne(ms); }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        struct STARTUPINFO
        {
            /// <summary>
            /// Field order and sizes must follow the Win32 STARTUPINFOW layout. cb carries the
            /// marshalled size.
            /// </summary>
            public int cb; public string r; public string d; public string t;
            public int x, y, w, h, cx, cy, fill, flags; public short show, r2;
            public IntPtr r3, i, o, e;
        }
        /// <summary>
        /// Must follow the PROCESS_INFORMATION layout.
        /// </summary>
        struct PI { public IntPtr Process, Thread; public int Pid, Tid; }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool CreateProcessW(string app, System.Text.StringBuilder cmd, IntPtr pa, IntPtr ta,
            bool inherit, uint flags, IntPtr env, string dir, ref STARTUPINFO si, out PI pi);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool TerminateProcess(IntPtr h, uint code);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);

        // No handles are inherited and the child starts in the system folder.
        internal static void Plan(out bool inherit, out string dir, out uint flags)
        {
            // The child gets none of this process's handles, such as the install lock or the
            // handshake events.
            inherit = false;
            dir = Secure.SystemDir;
            flags = 0;
        }

        internal static IStartedProcess Run(string exe, string cmdLine)
        {
            bool inherit; string dir; uint flags;
            Plan(out inherit, out dir, out flags);
            var si = new STARTUPINFO();
            si.cb = System.Runtime.InteropServices.Marshal.SizeOf(typeof(STARTUPINFO));
            PI pi;
            // CreateProcessW may write into the command-line buffer, hence the StringBuilder. The
            // application name is passed explicitly, so the path is not parsed out of the command
            // line.
            if (!CreateProcessW(exe, new System.Text.StringBuilder(cmdLine),
                IntPtr.Zero, IntPtr.Zero, inherit, flags, IntPtr.Zero, dir, ref si, out pi))
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            CloseHandle(pi.Thread); // the thread handle is never used
            return new Started(pi.Process, pi.Pid);
        }
    }
}
