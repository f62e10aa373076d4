/*
 * Keeps the running executable at the version published on the update server. FetchLatest reads
 * the first non-blank line of a version file, and Compare orders it against Current. When the
 * server version is newer, CheckAndUpdate (with a splash and a restart) or DownloadAndSwap
 * (windowless) downloads to a temp file beside the exe and checks its size, header and published
 * SHA-256. It then renames the exe to .old and moves the download into its place, and CleanupOld
 * later removes the .old file. ReplaceOldInstances runs only when this copy is at least the
 * latest, and kills outdated copies running in the same session.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace PcCheck
{
    internal static class Updater
    {
        /// <summary>
        /// Each URL is requested with a tick-count query string appended, so every request uses a
        /// distinct address.
        /// </summary>
        public const string VersionUrl = "https://updates.example/dl/version.txt";
        public const string ExeUrl = "https://updates.example/dl/PCCheck.exe";
        public const string HashUrl = "https://updates.example/dl/PCCheck.sha256";

        public static volatile bool Disabled;
        /// <summary>
        /// Set to true by CheckAndUpdate as soon as a newer version is found, before the download,
        /// so it stays true even if the update then fails.
        /// </summary>
        public static bool RetryElevated;

        public static string Current { get { return "1.0.68"; } }

        // 구버전 실행 중인 창을 닫음(현재 버전이 최신일 때만). 실제로 종료한 것이 있으면 true.
        public static bool ReplaceOldInstances()
        {
            try
            {
                string latest = FetchLatest();
                // Nothing is closed when the server can't be reached or reports a newer version;
                // only a copy that is current or newer closes others.
                if (string.IsNullOrEmpty(latest) || Compare(latest, Current) > 0) return false;
                string exe = Application.ExecutablePath;
                string curHash = null;
                // The exe's last write time marks when this file was put in place; a process at
                // the same path that started earlier was running the previous file.
                DateTime exeTime = File.GetLastWriteTimeUtc(exe);
                int selfPid, selfSession;
                using (Process self = Process.GetCurrentProcess()) { selfPid = self.Id; selfSession = self.SessionId; }
                bool any = false;
                using (ManagementObjectSearcher sr = new ManagementObjectSearcher("SELECT ProcessId, SessionId, ExecutablePath, CommandLine FROM Win32_Process WHERE Name LIKE 'PCCheck%'"))
                using (ManagementObjectCollection mos = sr.Get())
                    foreach (ManagementObject mo in mos)
                        using (mo)
                        {
                            int pid = Convert.ToInt32(mo["ProcessId"]);
                            // Skips this process and anything in another logon session, so only
                            // windows of the current session are touched.
                            if (pid == selfPid || Convert.ToInt32(mo["SessionId"]) != selfSession) continue;
                            string cmd = mo["CommandLine"] as string ?? "";
                            // Matching is by substring anywhere in the command line,
                            // case-insensitive.
                            if (cmd.IndexOf("/agent", StringComparison.OrdinalIgnoreCase) >= 0 || cmd.IndexOf("/report", StringComparison.OrdinalIgnoreCase) >= 0) continue; // 무인 에이전트 — 보고서는 끝나면 저절로 종료됨
                            string path = mo["ExecutablePath"] as string;
                            if (string.IsNullOrEmpty(path)) continue;
                            Process p;
                            try { p = Process.GetProcessById(pid); } catch { continue; }
                            using (p)
                            {
                                bool outdated;
                                // A path ending in .old was swapped out by an update, and a
                                // missing file can't be current, so both count as outdated without
                                // hashing.
                                if (path.EndsWith(".old", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) outdated = true;
                                else if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
                                    outdated = p.StartTime.ToUniversalTime() < exeTime; // 우리보다 먼저 실행됨 → 구버전
                                else
                                {
                                    // Copies at other paths are compared by content; this exe's
                                    // hash is computed once, on first need, and reused for every
                                    // later candidate.
                                    if (curHash == null) curHash = Sha256Hex(exe);
                                    outdated = !string.Equals(Sha256Hex(path), curHash, StringComparison.OrdinalIgnoreCase);
                                }
                                if (!outdated) continue;
                                bool visible = p.MainWindowHandle != IntPtr.Zero; // 창 없는 프로세스 → 확인 없이 교체
                                if (visible && MessageBox.Show("이전 버전 PC 점검 창이 열려 있습니다.\r\n닫고 새 버전(" + Current + ")으로 열까요?", "PC 점검 도구", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) continue;
                                // Waits up to five seconds for the exit; a failed kill is ignored
                                // and does not set any.
                                try { p.Kill(); p.WaitForExit(5000); any = true; } catch { }
                            }
                        }
                return any;
            }
            catch { return false; }
        }

        public static void CleanupOld()
        {
            try
            {
                // Removes the file renamed away by an earlier update; errors are swallowed, so the
                // file simply stays for a later call.
                string old = Application.ExecutablePath + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch { }
        }

        /// <summary>
        /// Compares dotted versions numerically part by part and returns the first nonzero
        /// difference. Missing or non-numeric parts count as 0, so "1.0" equals "1.0.0". "1.0.68"
        /// against "1.0.7" compares 68 with 7 and returns 61, so the numerically larger part wins
        /// rather than the text order.
        /// </summary>
        static int Compare(string a, string b)
        {
            string[] x = (a ?? "").Split('.');
            string[] y = (b ?? "").Split('.');
            int n = Math.Max(x.Length, y.Length);
            for (int i = 0; i < n; i++)
            {
                int xi = 0; int yi = 0;
                if (i < x.Length) int.TryParse(x[i].Trim(), out xi);
                if (i < y.Length) int.TryParse(y[i].Trim(), out yi);
                if (xi != yi) return xi - yi;
            }
            return 0;
        }

        // 캐시·Expect100·프록시 지연 방지 — '최신 확인'이 행(hang)하지 않도록 6초 타임아웃
        static string Http(string url)
        {
            // Forces TLS 1.2 process-wide and disables DNS caching on service points before every
            // request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DnsRefreshTimeout = 0;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 6000;
            req.ReadWriteTimeout = 6000;
            req.UserAgent = "PCCheck";
            req.KeepAlive = false;
            req.Proxy = null;
            // Any failure aborts the request and is rethrown; FetchLatest and FetchExpectedHash
            // turn it into null.
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                    return sr.ReadToEnd();
            }
            catch { try { req.Abort(); } catch { } throw; }
        }

        public static string FetchLatest()
        {
            try
            {
                // Only the first non-blank line counts, and Trim also strips a carriage return
                // left by CRLF text.
                string v = Http(VersionUrl + "?t=" + DateTime.UtcNow.Ticks);
                foreach (string line in v.Split('\n'))
                {
                    string t = line.Trim();
                    if (t.Length > 0) return t;
                }
            }
            catch { }
            return null;
        }

        static string FetchExpectedHash()
        {
            try
            {
                string h = Http(HashUrl + "?t=" + DateTime.UtcNow.Ticks);
                foreach (string line in h.Split('\n'))
                {
                    string t = line.Trim().ToLowerInvariant();
                    // Takes the first line that is at least 64 characters after trimming and keeps
                    // its first 64, the length of a SHA-256 hex digest, so text after the hash on
                    // that line is ignored.
                    if (t.Length >= 64) return t.Substring(0, 64);
                }
            }
            catch { }
            return null;
        }

        static string Sha256Hex(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                // Two lowercase hex digits per byte, so the 32-byte digest becomes 64 characters,
                // comparable with FetchExpectedHash.
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        static bool HashOk(string tmp)
        {
            string expected = FetchExpectedHash();
            // With no published hash the download is rejected rather than accepted unchecked.
            if (string.IsNullOrEmpty(expected)) return false;
            string actual = Sha256Hex(tmp);
            return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
        }

        public static bool CheckAndUpdate(string[] args)
        {
            string latest = FetchLatest();
            // Returns false, letting startup continue, unless the server version is strictly
            // newer.
            if (string.IsNullOrEmpty(latest) || Compare(latest, Current) <= 0) return false;
            RetryElevated = true;
            string exe = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(exe);
            string tmp = Path.Combine(dir, "PCCheck.update.tmp");
            string old = exe + ".old";
            Form splash = null;
            try
            {
                splash = ShowSplash(latest); // 다운로드 중 안내 화면
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Removes any temp file left by an earlier attempt; an error here is ignored.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                using (WebClient wc = new WebClient())
                {
                    wc.Proxy = null;
                    wc.Headers.Add("User-Agent", "PCCheck");
                    wc.DownloadFile(ExeUrl + "?t=" + DateTime.UtcNow.Ticks, tmp);
                }
                FileInfo fi = new FileInfo(tmp);
                // Three checks must pass before the exe is touched: at least Installer.MinBytes
                // long, starting with the 'MZ' signature of a Windows executable, and matching the
                // published SHA-256.
                if (fi.Length < Installer.MinBytes) throw new Exception("다운로드 크기 이상");
                using (FileStream fs = File.OpenRead(tmp))
                {
                    if (fs.ReadByte() != 0x4D || fs.ReadByte() != 0x5A) throw new Exception("실행파일 아님");
                }
                if (!HashOk(tmp)) throw new Exception("해시 검증 실패");
                try { if (File.Exists(old)) File.Delete(old); } catch { }
                // The running exe is renamed rather than deleted, and the download takes its name;
                // if the second move fails, the catch moves .old back.
                File.Move(exe, old);
                File.Move(tmp, exe);
                List<string> newArgs = new List<string>(args ?? new string[0]);
                if (!newArgs.Contains("/updated")) newArgs.Add("/updated");
                // Restarts with the same arguments plus /updated, added only once, each quoted by
                // Program.QuoteArg. When already elevated, the child is started directly and so
                // inherits the elevated token; otherwise it goes through the shell.
                Process.Start(new ProcessStartInfo { FileName = exe, Arguments = string.Join(" ", newArgs.ConvertAll(Program.QuoteArg).ToArray()), UseShellExecute = !Checks.IsAdmin });
                return true;
            }
            catch
            {
                // The .old copy is restored only when the exe is gone, so a failure before the
                // first rename leaves the files as they were.
                try { if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe); } catch { }
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false; // 업데이트 실패 → 평소대로 계속
            }
            finally
            {
                // The splash is closed on every path, success or failure.
                if (splash != null) { try { splash.Close(); } catch { } }
            }
        }

        public static bool CheckAndUpdateAgent()
        {
            try
            {
                string cur;
                // DownloadAndSwap returns null both when there is nothing newer and when the swap
                // failed, so the current binary keeps running.
                if (DownloadAndSwap(out cur) == null) return false;
                // Starts the replaced binary at the same path without a window, as an agent marked
                // /updated.
                Process.Start(new ProcessStartInfo { FileName = cur, Arguments = "/agent /updated", UseShellExecute = false, CreateNoWindow = true });
                return true;
            }
            catch { return false; }
        }

        // 에이전트용 — 창 없이 내려받아 교체만 함(호출처가 경로·버전을 알아서 집행·기록)
        public static string DownloadAndSwap(out string cur)
        {
            // cur is set before anything can fail, so the caller gets the path even when null is
            // returned.
            cur = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(cur);
            string tmp = Path.Combine(dir, "PCCheck.update.tmp");
            string old = cur + ".old";
            try
            {
                string latest = FetchLatest();
                // Follows the same version test, checks and rename order as CheckAndUpdate, but
                // shows no splash and starts nothing.
                if (string.IsNullOrEmpty(latest) || Compare(latest, Current) <= 0) return null;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                using (WebClient wc = new WebClient())
                {
                    wc.Proxy = null;
                    wc.Headers.Add("User-Agent", "PCCheck");
                    wc.DownloadFile(ExeUrl + "?t=" + DateTime.UtcNow.Ticks, tmp);
                }
                FileInfo fi = new FileInfo(tmp);
                if (fi.Length < Installer.MinBytes) throw new Exception("다운로드 크기 이상");
                using (FileStream fs = File.OpenRead(tmp))
                    if (fs.ReadByte() != 0x4D || fs.ReadByte() != 0x5A) throw new Exception("실행파일 아님");
                if (!HashOk(tmp)) throw new Exception("해시 검증 실패");
                try { if (File.Exists(old)) File.Delete(old); } catch { }
                File.Move(cur, old);
                File.Move(tmp, cur);
                // Returns the server's version string; this process still runs the old code until
                // it is restarted.
                return latest;
            }
            catch
            {
                try { if (!File.Exists(cur) && File.Exists(old)) File.Move(old, cur); } catch { }
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return null;
            }
        }

        static Form ShowSplash(string ver)
        {
            try
            {
                // A borderless, top-most dark box centered on screen with one label.
                Form f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterScreen, Size = new System.Drawing.Size(320, 90), BackColor = System.Drawing.Color.FromArgb(32, 32, 32), ShowInTaskbar = false, TopMost = true };
                Label l = new Label { Dock = DockStyle.Fill, ForeColor = System.Drawing.Color.White, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Font = new System.Drawing.Font("Segoe UI", 10f), Text = "새 버전(" + ver + ") 업데이트 중..." };
                f.Controls.Add(l);
                f.Show();
                // DoEvents lets the form paint before the blocking download starts on the same
                // thread; any failure while building it returns null, which the caller checks
                // before closing.
                Application.DoEvents();
                return f;
            }
            catch { return null; }
        }
    }
}
