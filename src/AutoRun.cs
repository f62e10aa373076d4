using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PcCheck
{
    // 자동 재실행/트레이 모드: 예약 작업 PCCheckAutoRun 으로 스스로 만들고 관리한다.
    // 사용자 로그온 세션에서 — SYSTEM/서비스 계정 이어서는 안 된다.
    internal static class AutoRun
    {
        public const string TaskName = "PCCheckAutoRun";

        // HandleCmd 가 받는 명령 줄의 앞머리
        public const string Cmd = "::pccheck:autorun::";

        private const string MutexName = @"Local\PCCheck.GUI";               // 인스턴스 표식
        private const string ShowEventName = @"Local\PCCheck.Show";          // 두 번째 인스턴스 → 1호 창 띄우기 신호
        private static Mutex instance;

        // 설정은 데이터 폴더(%ProgramData%\PCCheck)의 ini 에
        private static string Dir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PCCheck"); }
        private static string Ini() { return Path.Combine(Dir(), "autorun.ini"); }
        public static bool Tray { get { return Read("tray"); } }              // 트레이 모드
        public static bool KeepAlive { get { return Read("keepalive"); } }    // 자동 재실행
        public static bool Wanted() { return Tray || KeepAlive; }

        private static bool Read(string key)
        {
            try
            {
                if (!File.Exists(Ini())) return false;
                foreach (var line in File.ReadAllLines(Ini()))
                {
                    int p = line.IndexOf('=');
                    if (p > 0 && line.Substring(0, p).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(p + 1).Trim() == "1";
                }
            }
            catch { }
            return false;
        }

        // ini 를 저장하고, 켜진 기능이 있으면 예약 작업을 만들고 없으면 지운다.
        // 반환: 실패 메시지 또는 현재 상태 문자열
        public static string Set(bool tray, bool keepAlive)
        {
            try { Directory.CreateDirectory(Dir()); File.WriteAllText(Ini(), "tray=" + (tray ? "1" : "0") + "\r\nkeepalive=" + (keepAlive ? "1" : "0") + "\r\n", new UTF8Encoding(false)); }
            catch (Exception ex) { return "실패: 설정 저장 — " + ex.Message; }
            // The ini is written before the task is changed, so a failed task step still leaves
            // the new settings saved.
            string err = tray || keepAlive ? CreateTask(keepAlive) : DeleteTask();
            return err ?? State();
        }

        public static string State()
        {
            return "트레이 모드=" + (Tray ? "켜짐" : "꺼짐") +
                ", 자동 재실행=" + (KeepAlive ? "켜짐" : "꺼짐") +
                ", 예약 작업=" + (TaskExists() ? "있음" : "없음") +
                ", 사용자=" + Environment.UserDomainName + @"\" + Environment.UserName;
        }

        // Cmd 로 시작하는 줄: 뒤가 비면 상태를, tray=/keepalive= 값이 있으면 설정 결과를 돌려준다(실패 시 code=1)
        public static string HandleCmd(string line, out int code)
        {
            code = 0;
            // The trimmed line must start with Cmd; a shorter line makes Substring throw.
            string args = line.Trim().Substring(Cmd.Length).Trim();
            if (args == "") return State();
            // Keys that are not given keep their current value, so "tray=1" leaves keepalive
            // unchanged. Any value other than "1" turns a key off.
            bool tray = Tray, keep = KeepAlive;
            foreach (string tok in args.Split(';', ','))
            {
                int eq = tok.IndexOf('=');
                if (eq <= 0) continue;
                string key = tok.Substring(0, eq).Trim().ToLowerInvariant();
                string val = tok.Substring(eq + 1).Trim();
                if (key == "tray") tray = val == "1"; else if (key == "keepalive") keep = val == "1";
            }
            string msg = Set(tray, keep);
            // Failure is detected by the "실패" prefix, so every failure message from Set must start
            // with it.
            if (msg.StartsWith("실패")) code = 1;
            return msg;
        }

        // schtasks 실행: stdout+stderr 합쳐 돌려준다
        private static string Schtasks(string args, out int exit)
        {
            exit = -1;
            try
            {
                var psi = new ProcessStartInfo(Secure.Tool("schtasks.exe"), args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi))
                {
                    // Both pipes are drained asynchronously before waiting, so a child that fills
                    // stdout or stderr cannot block until the 20-second timeout.
                    var stdout = p.StandardOutput.ReadToEndAsync(); var stderr = p.StandardError.ReadToEndAsync();
                    // On timeout, exit stays -1, so callers treat it as failure; for TaskExists
                    // that means the task counts as absent.
                    if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } return "시간 초과"; }
                    exit = p.ExitCode;
                    return (stdout.Result + " " + stderr.Result).Trim();
                }
            }
            catch (Exception ex) { return ex.Message; }
        }

        private static bool TaskExists() { int r; Schtasks("/query /tn " + TaskName, out r); return r == 0; }
        private static string DeleteTask() { if (!TaskExists()) return null; int r; string o = Schtasks("/delete /tn " + TaskName + " /f", out r); return r == 0 ? null : "실패: 예약 작업 삭제 — " + o; }

        // 현재 사용자 로그온 때(자동 재실행이면 1분마다도) 실행하는 예약 작업을 만든다. 반환: null=성공, 실패 메시지
        private static string CreateTask(bool keepAlive)
        {
            if (!Checks.IsAdmin) return "실패: 관리자 권한이 필요합니다";
            var me = WindowsIdentity.GetCurrent();
            if (me.IsSystem) return "실패: SYSTEM 계정에서는 설정할 수 없습니다(사용자 로그온 세션에서 실행하세요)";
            try
            {
                string exe = Application.ExecutablePath;
                if (!Checks.IsWindowsPE)
                {
                    // 영구 사본은 Program Files 로 — 예약 작업이 다운로드 경로를 실행하지 않게
                    string installed = Secure.InstallCopy(exe);
                    if (!string.Equals(installed, exe, StringComparison.OrdinalIgnoreCase))
                        CopySettings(exe, installed); // 설정도 함께(아래 CopySettings)
                    exe = installed;
                }
                string xml = BuildXml(me.Name, exe, keepAlive);
                // 작업 XML 임시 파일 위치(Windows PE 에서는 %TEMP%)
                string workdir = Checks.IsWindowsPE ? Path.GetTempPath() : Secure.AdminDir("work");
                // A GUID name keeps concurrent creations from sharing a file, and the finally
                // block deletes it.
                string xmlFile = Path.Combine(workdir, "pccheck-autorun-" + Guid.NewGuid().ToString("N") + ".xml");
                try
                {
                    File.WriteAllText(xmlFile, xml, Encoding.Unicode); // schtasks 는 UTF-16 XML 을 기대
                    string o = Schtasks("/create /tn " + TaskName + " /xml \"" + xmlFile + "\" /f", out int r);
                    if (r != 0) return "실패: 예약 작업 만들기 — " + o;
                }
                catch (Exception ex2) { return "실패: 예약 작업 만들기 — " + ex2.Message; }
                finally { try { File.Delete(xmlFile); } catch { } }
                return null;
            }
            catch (Exception ex) { return "실패: Program Files 에 설치 — " + ex.Message; }
        }

        // 자기복제 시 설정(ini)만 가져온다 — 원본 폴더를 믿을 수 없으면 가져오지 않는다
        private static void CopySettings(string fromExe, string toExe)
        {
            try
            {
                var src = Path.GetDirectoryName(fromExe);
                if (!Secure.DirTrusted(src)) return;
                string ini = Path.Combine(src, "pccheck-server.ini");
                if (File.Exists(ini))
                {
                    // 운영 옵션만 가져온다: 키/주석/빈 줄을 그대로 복사하지 않고 정해진 키와 값만 알아본다
                    var keep = File.ReadAllLines(ini).Select(l => l.Replace(" ", "").ToLowerInvariant()).Where(l => l == "diskless=1" || l == "diskless=0" || l == "cmd_parallel=1" || l == "cmd_parallel=0").ToArray();
                    // The target ini is overwritten only when at least one option was recognised.
                    if (keep.Length > 0) File.WriteAllLines(Path.Combine(Path.GetDirectoryName(toExe), "pccheck-server.ini"), keep, new UTF8Encoding(false));
                }
            }
            catch (IOException) { } // 설정 복사는 최선 노력 — 없어도 설치를 중단하지 않는다
            catch (UnauthorizedAccessException) { }
        }

        // 시작·수리에서 예약 작업을 설치된 exe 로 맞춘다(옛 작업은 다른 사본을 가리킬 수 있기 때문)
        public static void MigrateTask()
        {
            try
            {
                // These skip conditions mirror CreateTask's own refusals.
                if (!Checks.IsAdmin || Checks.IsWindowsPE || !Wanted()) return;
                if (WindowsIdentity.GetCurrent().IsSystem) return;
                string xml = Schtasks("/query /tn " + TaskName + " /xml", out int r);
                if (r != 0) return;
                if (!NeedsMigration(xml, Secure.InstalledExe)) return;
                // Any failure message from CreateTask is discarded here.
                CreateTask(KeepAlive); // 설치된 exe 로 다시 만든다
            }
            catch { }
        }

        // 예약 작업의 실행 파일이 공인 exe(Secure.InstalledExe)와 다르면 옛 사본을 가리키는 것 (대소문자 무시)
        internal static bool NeedsMigration(string taskXml, string installed)
        {
            // The path is escaped exactly as BuildXml writes it, so a path containing & matches
            // its &amp; form. Null or empty XML always counts as needing migration.
            return (taskXml ?? "").IndexOf("<Command>" + System.Security.SecurityElement.Escape(installed) + "</Command>", StringComparison.OrdinalIgnoreCase) < 0;
        }

        // Task XML (작업 스케줄러 XML 형식)
        public static string BuildXml(string user, string exe, bool keepAlive)
        {
            Func<string, string> escape = System.Security.SecurityElement.Escape;
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n");
            sb.Append("<RegistrationInfo><Description>PCCheck 트레이 모드·자동 재실행 (PCCheck.exe 가 관리)</Description></RegistrationInfo>\r\n<Triggers>\r\n");
            sb.Append("<LogonTrigger><Enabled>true</Enabled><UserId>" + escape(user) + "</UserId><Delay>PT10S</Delay></LogonTrigger>\r\n");
            if (keepAlive)
                sb.Append("<TimeTrigger><Repetition><Interval>PT1M</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition><StartBoundary>" + DateTime.Now.AddMinutes(1).ToString("yyyy-MM-dd'T'HH:mm:ss") + "</StartBoundary><Enabled>true</Enabled></TimeTrigger>\r\n");
            // InteractiveToken runs only inside this user's logon session. HighestAvailable gives
            // an elevated token when the user is an administrator.
            sb.Append("</Triggers>\r\n<Principals><Principal id=\"Author\"><UserId>" + escape(user) + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n");
            // IgnoreNew drops overlapping triggers, and PT0S removes the run-time limit so the
            // long-running tray process is never stopped by the scheduler.
            sb.Append("<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>true</StartWhenAvailable><IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings><AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden><ExecutionTimeLimit>PT0S</ExecutionTimeLimit><Priority>7</Priority></Settings>\r\n");
            sb.Append("<Actions Context=\"Author\"><Exec><Command>" + escape(exe) + "</Command><Arguments>/autostart</Arguments><WorkingDirectory>" + escape(Path.GetDirectoryName(exe)) + "</WorkingDirectory></Exec></Actions>\r\n</Task>\r\n");
            return sb.ToString();
        }

        // ---- 인스턴스/프로세스 생존 신호 ----

        public static bool Running()
        {
            // This only checks whether the name exists, not who owns it; any error reads as not
            // running.
            try { Mutex m; if (Mutex.TryOpenExisting(MutexName, out m)) { m.Dispose(); return true; } } catch { }
            return false;
        }

        // 종료 시 인스턴스 표식을 내려놓는다
        internal static void ReleaseInstance()
        {
            // ReleaseMutex throws when the calling thread does not own the mutex, for example
            // after a timed-out wait; that exception is ignored.
            try { if (instance != null) instance.ReleaseMutex(); }
            catch { }
        }

        public static bool TakeInstance(int waitMs)
        {
            try
            {
                instance = new Mutex(false, MutexName);
                // The mutex is created unowned and then waited on. A false result after waitMs
                // means another instance in this session holds it.
                try { return instance.WaitOne(waitMs); }
                catch (AbandonedMutexException) { return true; } // 앞 인스턴스가 표식을 놓지 않고 끝남 — 넘겨받는다
            }
            catch { return true; }
        }

        public static void SignalShow()
        {
            // Does nothing when no first instance has created the event yet.
            try { EventWaitHandle ev; if (EventWaitHandle.TryOpenExisting(ShowEventName, out ev)) { ev.Set(); ev.Dispose(); } }
            catch { }
        }

        public static void ListenShow(Action onShow)
        {
            try
            {
                // AutoReset means each Set wakes exactly one wait, once.
                var ev = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
                // onShow runs on this background thread, not the UI thread, so the callback must
                // marshal to the form itself.
                var t = new Thread(() => { try { while (true) { ev.WaitOne(); onShow(); } } catch { } });
                t.IsBackground = true; t.Name = "PCCheckShow"; t.Start();
            }
            catch { }
        }
    }
}
