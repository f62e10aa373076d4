/*
 * Run gets all its OS access from an UninstallEnv, which Production wires to schtasks, a WMI
 * process query, Process.Kill and delayed deletion at reboot. It deletes each scheduled task in
 * Tasks, kills every listed process except its own PID, empties the install folder and the
 * PCCheck-admin-* temp folders, and then notes what it left behind. Refusal gives the text for a
 * request that must be turned down, or null when removal may go ahead. Each outcome lands in one
 * of three lists (removed, leftover, skipped). Only the skipped list decides between code 0 and 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace PcCheck
{
    // Full removal of the program. It deletes the scheduled tasks, stops the other PCC
    // processes, and removes the install folder and the admin temp folders. The running
    // process is never killed. Files that cannot be deleted now are deleted on reboot.
    //
    // The OS dependencies sit behind UninstallEnv, so the policy is testable without
    // deleting anything.
    internal sealed class UninstallEnv
    {
        public string InstallDir;     // install location
        public string SelfExe;        // the process running this code
        public string WinTemp;        // %windir%\Temp
        public string LocalDir;       // %LOCALAPPDATA%\PCCheck
        public string CommonDir;      // %ProgramData%\PCCheck
        public int SelfPid;           // never killed
        /// <summary>
        /// Safe uses this together with an existence check and a reparse-point check, so no folder
        /// is deleted on ownership alone.
        /// </summary>
        public System.Func<string, bool> DirTrusted;   // owner and write authority proof
        /// <summary>
        /// Returns an exit code: Run counts 0 as deleted, 1 as absent and any other value as a
        /// problem, and it turns an exception into -1.
        /// </summary>
        public Func<string, int> DeleteTask;
        /// <summary>
        /// Only the PID of each pair is used by Run. A null list is treated as empty.
        /// </summary>
        public Func<List<KeyValuePair<int, string>>> ListPcc;
        public Func<int, bool> Kill;
        /// <summary>
        /// For a file, false puts it on the skipped list. For the install folder itself, the result
        /// is ignored.
        /// </summary>
        public Func<string, bool> DeleteOnReboot;

        internal static UninstallEnv Production()
        {
            return new UninstallEnv
            {
                InstallDir = Secure.InstallDir,
                SelfExe = System.Reflection.Assembly.GetExecutingAssembly().Location,
                WinTemp = Path.Combine(Secure.WindowsDir, "Temp"),
                LocalDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCCheck"),
                CommonDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PCCheck"),
                SelfPid = Process.GetCurrentProcess().Id,
                DirTrusted = Secure.DirTrusted,
                DeleteTask = Uninstaller.SchtasksDelete,
                ListPcc = Uninstaller.WmiPcc,
                Kill = pid =>
                {
                    // Returns false when the PID no longer exists or the kill throws. It still
                    // returns true when the process has not exited after the 5-second wait.
                    try
                    {
                        using (Process x = Process.GetProcessById(pid)) { x.Kill(); x.WaitForExit(5000); }
                        return true;
                    }
                    catch (Exception) { return false; }
                },
                DeleteOnReboot = path => Uninstaller.MoveFileExW(path, null, 0x4), // MOVEFILE_DELAY_UNTIL_REBOOT
            };
        }
    }

    internal static class Uninstaller
    {
        internal const string Cmd = "::pccheck:uninstall::";
        /// <summary>
        /// Each name is passed to DeleteTask in this order. A missing task is not counted as a
        /// problem.
        /// </summary>
        internal static readonly string[] Tasks = { "PCCheckAutoRun", "PCCheckAgent" };

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        internal static extern bool MoveFileExW(string from, string to, uint flags);

        /// <summary>
        /// The checks run in a fixed order, so the first one that fails wins: a non-admin run in PE
        /// gets NOTADMIN, not NOTPE.
        /// </summary>
        internal static string Refusal(bool admin, bool testing, bool diskless, bool pe)
        {
            if (!admin) return "REFUSED NOTADMIN\n관리자 권한으로 실행 중인 PCC 만 제거합니다.";
            if (testing) return "REFUSED BUSY testing\n그 PC 화면에서 점검·테스트가 진행 중입니다.";
            if (diskless) return "REFUSED DISKLESS-EDIT\n디스크리스 PC(편집 모드 또는 판정 불가)에서는 제거하지 않습니다. 마스터 이미지 절차로 하세요.";
            if (pe) return "REFUSED NOTPE\nPE 에서는 제거하지 않습니다(재부팅하면 사라짐).";
            return null;
        }

        // File, junction or symlink: a folder that is removed must first be proven not to be one.
        static bool IsLink(string path)
        {
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return true; } // unreadable attributes: treat as unsafe
        }

        /// <summary>
        /// All three must hold. A missing folder, a junction or a folder that fails the trust check
        /// is never touched.
        /// </summary>
        static bool Safe(UninstallEnv env, string dir)
        {
            return Directory.Exists(dir) && !IsLink(dir) && env.DirTrusted(dir);
        }

        internal static string Run(UninstallEnv env, out int code)
        {
            var leftover = new List<string>();
            var removed = new List<string>();
            var skipped = new List<string>();

            // 1) scheduled tasks: 0 = deleted, 1 = not there, anything else is reported
            foreach (string t in Tasks)
            {
                int deleteCode;
                try { deleteCode = env.DeleteTask(t); }
                catch (Exception) { deleteCode = -1; }
                // Example: a DeleteTask exit code of 2 gives a skipped entry containing "(2)",
                // which turns the result into UNINSTALL PARTIAL.
                if (deleteCode == 0) removed.Add("예약 작업 " + t);
                else if (deleteCode != 1) skipped.Add("예약 작업 " + t + " 지우기 실패(" + deleteCode + ")");
            }

            // 2) every other PCC process
            int killed = 0;
            foreach (var proc in env.ListPcc() ?? new List<KeyValuePair<int, string>>())
            {
                // Skipping SelfPid keeps the process that runs this code alive. It will still need
                // its own image deleted at reboot.
                if (proc.Key != env.SelfPid && env.Kill(proc.Key)) killed++;
            }
            if (killed > 0) removed.Add("다른 PCC 프로세스 " + killed + "개 종료");

            // 3) install folder: files are deleted, our own image on reboot.
            //    Subfolders are reported and left.
            string d = env.InstallDir;
            // Set when the running image is inside the install folder. It adds the reboot note to
            // the install-folder entry and stops the original-location entries from being
            // reported.
            bool selfInDir = false;
            if (Directory.Exists(d))
            {
                if (!Safe(env, d))
                    skipped.Add("설치 폴더를 믿을 수 없어 지우지 않음: " + d);
                else
                {
                    // Subfolders stay, so a folder that has any is never empty. In that case
                    // neither Directory.Delete nor the folder's reboot deletion is attempted.
                    foreach (string sub in Directory.GetDirectories(d))
                        skipped.Add("설치 폴더 안 하위 폴더는 지우지 않음: " + Path.GetFileName(sub));
                    foreach (string f in Directory.GetFiles(d))
                    {
                        // The running image is never deleted directly. It goes straight to
                        // DeleteOnReboot, and if that fails it is reported.
                        bool isSelf = Installer.SamePath(f, env.SelfExe);
                        if (isSelf) selfInDir = true; // our own image is removed on reboot
                        bool ok = false;
                        // Attributes are reset first so that a read-only file does not make
                        // File.Delete fail.
                        if (!isSelf) { try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); ok = true; } catch (Exception) { } }
                        if (!ok && !env.DeleteOnReboot(f)) skipped.Add("지우지 못함: " + Path.GetFileName(f));
                    }
                    // The folder is deleted now only when it is empty. If it holds only files
                    // queued for reboot, the folder is queued after them so it can go once they
                    // are gone.
                    bool gone = Directory.GetFileSystemEntries(d).Length == 0;
                    if (gone) { try { Directory.Delete(d); } catch (Exception) { gone = false; } }
                    if (!gone && Directory.GetDirectories(d).Length == 0) env.DeleteOnReboot(d);
                    // This entry is added even when the folder survives. The note then says that
                    // files remain until reboot.
                    removed.Add("설치 폴더 " + d + (selfInDir || !gone ? " (실행 중인 파일은 재부팅 때 삭제)" : ""));
                }
            }

            // The admin temp copies are PCC-only folders.
            if (Directory.Exists(env.WinTemp))
            {
                // Each matching folder is checked with Safe on its own, so one untrusted folder
                // does not stop the others. Trusted ones are deleted recursively.
                foreach (string f in Directory.GetDirectories(env.WinTemp, "PCCheck-admin-*"))
                {
                    if (!Safe(env, f)) { skipped.Add("관리자 임시 폴더를 믿을 수 없어 지우지 않음: " + Path.GetFileName(f)); continue; }
                    try { Directory.Delete(f, true); removed.Add("관리자 임시 폴더 " + Path.GetFileName(f)); }
                    catch (Exception e2) { skipped.Add("임시 폴더 지우기 실패: " + Path.GetFileName(f) + " — " + e2.Message); }
                }
            }

            // 4) what stays behind: a copy run from outside the install folder and the settings.
            if (!selfInDir) leftover.Add("실행한 원래 위치의 PCCheck(사용자 폴더): " + env.SelfExe);
            // The settings file next to the running executable. GetDirectoryName gives null for a
            // root path, and an empty string is used in its place.
            string cfg = Path.Combine(Path.GetDirectoryName(env.SelfExe) ?? "", "pccheck-server.ini");
            if (!selfInDir && File.Exists(cfg)) leftover.Add("원래 위치 설정 " + cfg);
            if (Directory.Exists(env.LocalDir)) leftover.Add("사용자 설정 " + env.LocalDir);
            if (Directory.Exists(env.CommonDir)) leftover.Add(env.CommonDir + " (PC 식별값 — 다시 설치하면 같은 행으로 이어짐)");

            // Leftovers never change the code: only skipped items make it 1.
            code = skipped.Count == 0 ? 0 : 1;
            var sb = new System.Text.StringBuilder(skipped.Count == 0 ? "UNINSTALL OK" : "UNINSTALL PARTIAL");
            sb.Append("\n지움: ").Append(removed.Count == 0 ? "없음" : string.Join(", ", removed.ToArray()));
            if (leftover.Count > 0) sb.Append("\n남김: ").Append(string.Join(", ", leftover.ToArray()));
            if (skipped.Count > 0) sb.Append("\n문제: ").Append(string.Join(", ", skipped.ToArray()));
            return sb.ToString();
        }
        /// <summary>
        /// Returns the schtasks exit code, -2 when it had to be killed after the 20-second wait, or
        /// -1 when it could not be started. Quotes are stripped from the name so that it stays a
        /// single quoted argument.
        /// </summary>
        internal static int SchtasksDelete(string name)
        {
            try
            {
                var psi = new ProcessStartInfo(Secure.Tool("schtasks.exe"),
                    "/delete /tn \"" + (name ?? "").Replace("\"", "") + "\" /f")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    WorkingDirectory = Secure.SystemDir,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    // Both redirected streams are read to the end before the wait.
                    p.StandardOutput.ReadToEnd(); // drain output
                    p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } return -2; }
                    return p.ExitCode;
                }
            }
            catch (Exception) { return -1; }
        }

        // PID and executable path of every running PCCheck*.exe.
        internal static List<KeyValuePair<int, string>> WmiPcc()
        {
            // On a WMI failure, whatever was collected before the failure is returned, possibly an
            // empty list. Run then kills nothing further.
            var r = new List<KeyValuePair<int, string>>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE Name LIKE 'PCCheck%.exe'"))
                    foreach (ManagementObject o in s.Get()) using (o)
                        r.Add(new KeyValuePair<int, string>(Convert.ToInt32(o["ProcessId"]), Convert.ToString(o["ExecutablePath"])));
            }
            catch (Exception) { /* WMI unavailable: return what was found */ }
            return r;
        }
    }
}
