/*
 * Fetches, verifies and unpacks a fixed catalog of diagnostic tools, and lists and toggles Windows
 * startup entries. Prepare is the entry point for tools: it picks the 32- or 64-bit file, reuses a
 * cached copy only if its SHA-256 matches, and otherwise downloads to a ".part" file. That file is
 * moved into place only after the hash check passes. Zip files are then extracted into a folder
 * named after the archive, with a ".sha256" marker that lets later calls skip extraction. Startup
 * gathers entries from the Run keys and the startup folders, and reads or writes their on/off
 * state in the StartupApproved keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace PcCheck
{
    // 테스트 툴: 각 도구를 받아 등록된 SHA256 해시와 대조합니다.
    internal static class TestTools
    {
        /// <summary>
        /// Fallback origin: Prepare appends the escaped file name for every tool whose Urls is
        /// null, and Ffxv lists it as its last source.
        /// </summary>
        internal const string BaseUrl = "https://downloads.example/dl/tools/";
        internal const string FfxvName = "FFXV 벤치마크 (설치 3.9GB)";
        internal const string LhmName = "LibreHardwareMonitor";
        // URLs = 받는 순서대로 시도할 출처(= UrlLabels 와 짝), 앞은 공식 사이트, 마지막 예비 서버.
        // Size 가 있으면 받다 끊긴 것을 같은 출처에서 이어받습니다. Size 0 = 처음부터 다시.
        internal static readonly string[] UrlLabels = { "공식 사이트(HTTPS)", "공식 사이트(HTTP)", "예비 서버(downloads.example)" };
        /// <summary>
        /// File32, Sha32 and Run32 only matter on a 32-bit OS. Size &gt; 0 turns on the
        /// exact-length check and resuming of partial downloads. Urls null means a single download
        /// from BaseUrl. Installed lets callers find an already installed copy.
        /// </summary>
        internal sealed class Tool { public string Group, Name, File, Sha, Run, File32, Sha32, Run32; public bool X64Only; public string[] Urls; public long Size; public Func<string> Installed; }

        /// <summary>
        /// Size is the exact byte count Download demands from each source; a response announcing
        /// any other total is rejected and that source is abandoned.
        /// </summary>
        internal static readonly Tool Ffxv = new Tool {
            Group = "게임 벤치마크", Name = FfxvName,
            File = "ffxvbench_installer.zip", Sha = "fc1b7f359abdadf79833b993af0df32f4b421bc1e642be061bcb62cbb520c35d",
            Run = @"ffxvbench\ffxvbench_installer.exe",
            X64Only = true,
            Size = 3931498095,
            Urls = new[] {
                "https://gdl.square-enix.com/ffxv/windows/benchmark/ffxvbench_installer.zip",        // 공식 https
                "http://gdl.square-enix.com/ffxv/windows/benchmark/ffxvbench_installer.zip",        // 공식 http
                BaseUrl + "ffxvbench_installer.zip"                           // 예비 — Sha 일치해야
            },
            Installed = FfxvInstalled };

        // (그룹, 이름, 파일, 해시, 실행 파일, 32비트 파일, 32비트 해시, 32비트 실행 파일, 64비트 전용)
        internal static readonly Tool[] All = new[] {
            T("하드웨어 정보", "HWMonitor", "HWMonitor_x64.exe", "1df76b87b0fc7867eacb4529ada370f49eaac1449d177d6775621aeeb223be1d", null, "HWMonitor_x32.exe", "118fd4f585650b54672d45ba29c2f1cca780f0384648b663920c3e7c836cad33"),
            T("하드웨어 정보", "CPU-Z", "cpuz_3.02.1_x64.exe", "7df1c8f044538a88fc74965f582c7ea1032206803633266f07203d3f04af28aa", null, "cpuz_3.02.1_x32.exe", "cb2c130bb6ec2a9a8d482ddaee5c8c54f8a34c5ef3d1c574b65cff05315f60db"),
            T("하드웨어 정보", "GPU-Z", "GPU-Z.exe", "3b15545f3edf7f2c714a32c7ee2bedd9823fee7d23a20e15f2e29cd2fee25323", null, null, null),
            new Tool { Group = "하드웨어 정보", Name = LhmName, File = CpuTempSensor.Lhm.File, Sha = CpuTempSensor.Lhm.Sha, Run = "LibreHardwareMonitor.exe", X64Only = true },   // 파일명·해시는 CPU 온도와 같은 단일 출처
            T("하드웨어 정보", "CrystalDiskInfo", "CrystalDiskInfo9_9_5.zip", "1a4cb60b54f721acd878046fd248e911718662450ec843c717d2608a7b5ce4d7", @"DiskInfo64.exe", null, null, @"DiskInfo32.exe"),
            T("디스크", "CrystalDiskMark", "CrystalDiskMark9_0_3.zip", "e0c1e76a8ca5df524ffb83b4553cc8f27e539feb3c2a692cc41189783c494b78", @"DiskMark64.exe", null, null, @"DiskMark32.exe"),
            T("디스크", "HDD 검사(gmhddscan)", "gmhddscan.exe", "3fe5247e53489d9b5228fa6cd9065d2f405fa49665067ae4907db0ceb9169729", null, null, null),
            T("디스크", "HD Speed", "hd_speed.exe", "731e5820919449c94cfd625369542478f8504e1fd7d96c8d0f51f8efe8ea99df", null, null, null),
            T("부하 시험", "FurMark", "FurMark_2.11.0.4_win64.zip", "668ee78ff358ca164c43c86df84796ab48dd34e694b5c9904cd68cb7697f412f", @"FurMark_win64\FurMark_GUI.exe", "FurMark_2.11.0.4_win32.zip", "b79ac5fc579ff53e44d37aa97019c95574934ce583c875710cab9e4bf3acd2fd", @"FurMark_win32\FurMark_GUI.exe"),
            T("부하 시험", "powerMAX", "powerMAX_x64.exe", "7324fcdd96955dda4b14bccc17b320d3938d926dee6e3091f959ba4a461cb139", null, "powerMAX_x32.exe", "e97a14987137e6f7c454615b6b8de056842e7d747daccd8edcf49af9b9a11c80"),
            T("부하 시험", "HeavyLoad (설치)", "HeavyLoad-x64-Setup.exe", "082cca6d7790b11b930e66f75cfff8eaf1b6e8ab975daaa672091f958e666dac", null, null, null, null, true),
            T("메모리·기타", "TestMem5", "TestMem5.zip", "8ab44c70e2676e24618d8bac9d01285276004e6424e73dc20684b16554f7814a", "TM5A.exe", null, null),
            T("메모리·기타", "memtest_vulkan", "memtest_vulkan-v0.5.0.exe", "09e67704210762ae8d8ad70fe6d71275eefbe815cc2c0658cd5afc8e231d0df6", null, null, null, null, true),
            T("메모리·기타", "마우스 테스트", "MouseTest.exe", "04c09ba5d115896836f24eca67c90e76080daebf582ee37303361d56c29b388d", null, null, null),
            T("메모리·기타", "Process Explorer", "ProcessExplorer.zip", "22551d0181dde6cb6af1bc134a190d867d883673f9c35c33039e4e8f9ac75df1", @"procexp.exe", null, null, null),
            Ffxv
        };
        /// <summary>
        /// Catalog helper: tools built here keep Urls null and Size 0, so they come only from
        /// BaseUrl with no resume.
        /// </summary>
        static Tool T(string group, string name, string file, string sha, string run = null, string file32 = null, string sha32 = null, string run32 = null, bool x64Only = false)
        {
            return new Tool { Group = group, Name = name, File = file, Sha = sha, Run = run, File32 = file32, Sha32 = sha32, Run32 = run32, X64Only = x64Only };
        }

        /// <summary>
        /// Caches only the admin path; the per-user path below is rebuilt on every read.
        /// </summary>
        static string dir;
        internal static string Dir
        {
            get
            {
                // Admins outside WindowsPE get Secure.AdminDir("tools"); everyone else gets
                // %LOCALAPPDATA%\PCCheck\tools.
                if (Checks.IsAdmin && !Checks.IsWindowsPE) return dir ?? (dir = Secure.AdminDir("tools"));
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCCheck"), "tools");
            }
        }

        // 설치형(FFXV) — 제거 정보(64·32비트, 컴퓨터·사용자)와 기본 설치 경로에서 실행 파일을 찾습니다.
        internal static string FfxvInstalled()
        {
            // Registry hits are added first and the default folder last, so the first candidate
            // whose ffxvbench.exe exists wins.
            var cands = new List<string>();
            foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
                foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
                {
                    // Each hive/view pair is tried on its own; a failure skips only that pair, and
                    // a missing Uninstall key continues to the next view.
                    try
                    {
                        using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                        using (var uninstallKey = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            if (uninstallKey == null) continue;
                            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                                using (var k = uninstallKey.OpenSubKey(subKeyName))
                                {
                                    var disp = k == null ? null : k.GetValue("DisplayName") as string;
                                    // Both words must appear in DisplayName, compared
                                    // case-insensitively; entries without a string DisplayName are
                                    // skipped.
                                    if (disp == null || disp.IndexOf("FINAL FANTASY XV", StringComparison.OrdinalIgnoreCase) < 0
                                        || disp.IndexOf("BENCHMARK", StringComparison.OrdinalIgnoreCase) < 0) continue;
                                    var loc = k.GetValue("InstallLocation") as string;
                                    // Drops surrounding quotes that some installers store around
                                    // InstallLocation.
                                    if (!string.IsNullOrEmpty(loc)) cands.Add(loc.Trim('"'));
                                }
                        }
                    }
                    catch { }
                }
            cands.Add(Path.Combine(Secure.ProgramFiles, @"SquareEnix\FINAL FANTASY XV BENCHMARK"));   // 공홈 기본 경로
            foreach (var c in cands)
            {
                var exe = Path.Combine(c, "ffxvbench.exe");
                if (File.Exists(exe)) return exe;
            }
            // Null means no candidate folder contained the executable.
            return null;
        }

        // 필요한 자리 — 남은 받을 것 + 압축 푼 것(5% 여유) + 1GB.
        //    이어받기 중이면 더 적게 — 기존 조각(.part)을 뺀 값부터 봅니다.
        internal static long NeedSpace(Tool t)
        {
            // Worked example for Ffxv with no partial file: 3931498095 + 4128072999 (105% of Size,
            // integer division) + 1073741824 = 9133312918 bytes. Tools with Size 0 need only 1
            // GiB.
            long have = 0;
            // Reads the same ".part" file Prepare resumes from; any error leaves have at 0, which
            // gives the larger estimate.
            try { var pf = new FileInfo(Path.Combine(Dir, t.File) + ".part"); if (pf.Exists) have = pf.Length; } catch { }
            return Math.Max(0, t.Size - have) + t.Size * 105 / 100 + (1L << 30);
        }
        internal static long FreeSpace()
        {
            // Creates Dir first so its drive root can be resolved; -1 means the free space could
            // not be read.
            try { Directory.CreateDirectory(Dir); return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir))).AvailableFreeSpace; }
            catch { return -1; }
        }

        // 그 도구가 남긴 것을 지웁니다 — 받은 압축·거기서 푼 폴더.
        internal static void Cleanup(Tool t)
        {
            // The same file Prepare picked: File32 on a 32-bit system that has one.
            string file = !Environment.Is64BitOperatingSystem && t.File32 != null ? t.File32 : t.File;
            // The ".part" file is left in place; only the finished download and its extraction
            // folder are removed.
            string zip = Path.Combine(Dir, file);
            try { if (File.Exists(zip)) File.Delete(zip); } catch { }
            // Same folder name Prepare extracts into: the file name without its extension.
            try { var sub = Path.Combine(Dir, Path.GetFileNameWithoutExtension(file)); if (Directory.Exists(sub)) Directory.Delete(sub, true); } catch { }
        }

        internal static void BeforeRun(Tool t, string exe)
        {
            // Only the tool named exactly "HWMonitor" gets an adjusted settings file; every other
            // tool runs untouched.
            if (t.Name != "HWMonitor") return;
            // HWMonitor 설정 파일(hwmonitorw.ini)의 테마를 THEME=0 으로 맞춥니다 — 다른 줄은 그대로 두고, 파일이 없으면 새로 만듭니다.
            try
            {
                string ini = Path.Combine(Path.GetDirectoryName(exe), "hwmonitorw.ini");
                string body = File.Exists(ini) ? File.ReadAllText(ini) : "[HWMonitor]\r\n";
                // Multiline anchors match THEME= at the start of any line, so "THEME=2" becomes
                // "THEME=0" and other lines stay as they are.
                if (System.Text.RegularExpressions.Regex.IsMatch(body, @"(?m)^THEME="))
                    body = System.Text.RegularExpressions.Regex.Replace(body, @"(?m)^THEME=\d*", "THEME=0");
                else
                {
                    // Without a THEME line, the setting goes right after the header line. If the
                    // header has no newline it is appended at the end, and if there is no header
                    // one is put in front.
                    int h = body.IndexOf("[HWMonitor]", StringComparison.OrdinalIgnoreCase), nl = h >= 0 ? body.IndexOf('\n', h) : -1;
                    body = nl >= 0 ? body.Insert(nl + 1, "THEME=0\r\n")
                          : h >= 0 ? body + "\r\nTHEME=0\r\n" : "[HWMonitor]\r\nTHEME=0\r\n" + body;
                }
                File.WriteAllText(ini, body, Encoding.Unicode);   // UTF-16
            }
            catch { }   // 못 바꿔도 도구는 받은 테마로 돕니다 — 켜는 일을 막지 않습니다
        }

        // localZip: 사용자가 고른 파일 — 해시만 대조해 같은 경로로 보냅니다.
        //   불일치면 실행하지 않습니다 — Prepare 가 던진 예외를 호출한 쪽이 보고합니다.
        internal static string Prepare(Tool t, Action<long, long> progress, string localZip = null, Action<string> note = null, Func<bool> cancel = null)
        {
            // The OS bitness decides the choice here, not the process bitness.
            bool x64 = Environment.Is64BitOperatingSystem;
            if (!x64 && t.X64Only)
                throw new InvalidOperationException("64비트 Windows 전용입니다.");
            // The file and hash switch only when a 32-bit file exists, but the executable switches
            // whenever Run32 exists. CrystalDiskInfo, for example, uses one zip and runs
            // DiskInfo32.exe from it.
            bool x32 = !x64 && t.File32 != null;
            string file = x32 ? t.File32 : t.File;
            string sha = x32 ? t.Sha32 : t.Sha;
            string run = !x64 && t.Run32 != null ? t.Run32 : t.Run;
            // 폴더도 압축도 해시를 대조합니다 — 이름만 맞는 손상본이라도 '이미 있음'으로 넘기지 않음
            Directory.CreateDirectory(Dir);
            string zip = Path.Combine(Dir, file);
            if (localZip != null)
            {
                if (note != null) note("고른 파일 확인 중(해시 계산)…");
                // On a match, extraction reads the user's file in place, but the output still goes
                // under Dir, so the cache check below applies.
                if (HashOf(localZip) != sha) throw new InvalidDataException("고른 파일이 PCC에 등록된 파일과 다릅니다(해시 불일치). 실행하지 않았습니다.");
                zip = localZip;     // 고른 파일에서 직접 압축을 풉니다
            }
            else
            {
                // The "checking" note is shown only for sized tools, where hashing a
                // multi-gigabyte file takes noticeable time.
                if (t.Size > 0 && File.Exists(zip) && note != null) note("받아 둔 파일 확인 중(해시 계산)…");
                // Every call rehashes an existing download in full; a mismatch triggers a new
                // download rather than an error.
                if (!File.Exists(zip) || HashOf(zip) != sha)
                {
                    // Data lands in ".part" and replaces the real file only after verification, so
                    // an interrupted run never leaves a half file under the real name.
                    string tmp = zip + ".part";
                    if (t.Urls == null)   // 예비 서버 한 곳에서만 받는 도구
                    {
                        // expected 0 disables resuming, so any old ".part" is overwritten from the
                        // start.
                        Download(BaseUrl + Uri.EscapeDataString(file), tmp, progress, 0, cancel);
                        if (HashOf(tmp) != sha) { try { File.Delete(tmp); } catch { } throw new InvalidDataException("받은 파일이 PCC에 등록된 해시와 다릅니다(서버 파일이 바뀌었거나 전송 중 손상). 실행하지 않았습니다."); }
                    }
                    else
                    {
                        DownloadFromSources(t, tmp, sha, progress, note, cancel);
                    }
                    // File.Move fails if the target exists, hence the delete first.
                    if (File.Exists(zip)) File.Delete(zip);
                    File.Move(tmp, zip);
                }
            }
            // Non-zip tools (installers, single executables) run straight from the downloaded
            // file.
            if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return zip;   // 설치 마법사·단일 실행 파일(.exe)은 그대로
            string sub = Path.Combine(Dir, Path.GetFileNameWithoutExtension(file)), exe = Path.Combine(sub, run);
            string marker = Path.Combine(sub, ".sha256");
            // Extraction is skipped only when the executable exists and the marker holds the
            // current hash; registering a new hash forces a fresh extraction.
            if (File.Exists(exe) && File.Exists(marker) && File.ReadAllText(marker).Trim() == sha) return exe;
            // Clearing the folder first keeps files from an older archive out of the new
            // extraction.
            if (Directory.Exists(sub)) Directory.Delete(sub, true);   // 예전/손상 폴더 정리
            if (t.Size > 0 && note != null) note("압축 푸는 중… (몇 분 걸릴 수 있음)");
            Extract(zip, sub);
            File.WriteAllText(marker, sha);
            if (!File.Exists(exe)) throw new FileNotFoundException("압축 안에 " + run + "이(가) 없습니다.");
            return exe;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters; Prepare compares them ordinally against the catalog
        /// strings.
        /// </summary>
        internal static string HashOf(string path)
        {
            using (var fs = File.OpenRead(path)) using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(fs);
                var sb = new StringBuilder(h.Length * 2);
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        static void Download(string url, string path, Action<long, long> progress, long expected = 0, Func<bool> cancel = null)
        {
            // OR-ing adds TLS 1.2 to whatever protocols are already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            long start = 0;
            // Resuming needs a known expected size; a partial file already at or past that size is
            // discarded and the download restarts.
            if (expected > 0 && File.Exists(path)) { start = new FileInfo(path).Length; if (start >= expected) { File.Delete(path); start = 0; } }   // 꽉 찬 조각은 다시 받기
            var req = (HttpWebRequest)WebRequest.Create(url);
            // 20 s for the response and 30 s for each read or write.
            req.Timeout = 20000; req.ReadWriteTimeout = 30000; req.UserAgent = "PCCheck";
            if (start > 0) req.AddRange(start);   // 이어받기 — 서버가 206 으로 답해야 붙습니다
            using (var res = (HttpWebResponse)req.GetResponse())
            {
                // If the server ignores the Range header and answers 200, the body is the whole
                // file, so the code restarts at 0 and File.Create truncates the old part.
                bool resuming = start > 0 && res.StatusCode == HttpStatusCode.PartialContent;
                if (!resuming) start = 0;
                // Example: 1000000000 bytes on disk and a 206 with Content-Length 2931498095 give
                // total 3931498095, which equals Ffxv's Size. An unknown length gives -1, which
                // always fails the check below when expected > 0.
                long total = res.ContentLength < 0 ? -1 : start + res.ContentLength;
                if (expected > 0 && total != expected)   // 출처가 잘렸거나 바뀜
                    throw new InvalidDataException("파일 크기가 다름(" + total + "B, PCC 등록 " + expected + "B)");
                using (var rs = res.GetResponseStream())
                using (var fs = resuming ? new FileStream(path, FileMode.Append, FileAccess.Write) : File.Create(path))
                {
                    // Progress fires after every 256 KiB, and once more when the known total is
                    // reached.
                    long got = start, lastReport = start;
                    var buf = new byte[81920]; int n;
                    while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Cancellation is checked after each read and before writing, so stopping
                        // leaves a usable ".part" for resuming.
                        if (cancel != null && cancel()) throw new OperationCanceledException();
                        fs.Write(buf, 0, n); got += n;
                        if (progress != null && (got - lastReport >= 256 * 1024 || got == total)) { lastReport = got; progress(got, total); }
                    }
                }
            }
        }

        /// <summary>
        /// Its message joins one "label 실패(reason)" entry per source, in the order tried.
        /// </summary>
        internal sealed class AllSourcesFailedException : Exception { public AllSourcesFailedException(string msg) : base(msg) { } }

        /// <summary>
        /// Each source gets up to three attempts. Dropped connections and other I/O errors retry
        /// and resume from ".part". A 4xx answer, a wrong size or a wrong hash move on to the next
        /// source. Other exception types propagate to Prepare.
        /// </summary>
        static void DownloadFromSources(Tool t, string tmp, string sha, Action<long, long> progress, Action<string> note, Func<bool> cancel)
        {
            var tried = new List<string>();
            for (int i = 0; i < t.Urls.Length; i++)
            {
                // Sources beyond the label list are shown by their raw URL.
                string name = i < UrlLabels.Length ? UrlLabels[i] : t.Urls[i], err = null;
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    if (cancel != null && cancel()) throw new OperationCanceledException();
                    // The note lists earlier failures with arrows and, from the second attempt,
                    // shows "n/3".
                    if (note != null) note(name + "에서 받는 중" + (tried.Count > 0 ? " (" + string.Join(" → ", tried) + ")" : "") + (attempt > 1 ? " · 다시 시도 " + attempt + "/3" : ""));
                    try
                    {
                        // 이미 다 받은 조각은 다시 받지 않습니다 — 길이를 알 때만(Size), 내용은 아래에서 해시 대조
                        long have = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
                        // A part already at full Size skips the network, and the hash check below
                        // decides whether it is good.
                        if (!(t.Size > 0 && have == t.Size))
                            Download(t.Urls[i], tmp, progress, t.Size, cancel);
                        // With a known Size, a short file counts as an I/O failure and triggers
                        // another resuming attempt.
                        if (t.Size > 0 && new FileInfo(tmp).Length != t.Size) throw new IOException("받다가 끊김");
                        err = null;
                        break;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (WebException web)   // 끊김은 이어받기, 명확한 4xx(404·403)는 다음 출처로
                    {
                        // The error answer is closed, so it does not hold a connection to the host.
                        using (var res = web.Response as HttpWebResponse)
                        {
                            // Keeps the HTTP status number, or the WebException status when there
                            // was no response, such as a timeout.
                            err = res != null ? ("HTTP " + (int)res.StatusCode) : web.Status.ToString();
                            // 4xx leaves this source at once; other statuses and connection errors
                            // use the next of the three attempts.
                            if (res != null && (int)res.StatusCode >= 400 && (int)res.StatusCode < 500) break;
                        }
                    }
                    catch (InvalidDataException ide) { err = ide.Message; try { File.Delete(tmp); } catch { } break; }   // 출처가 틀림(크기) — 조각 지우고 다음 출처
                    catch (IOException ioe) { err = ioe.Message; }   // 끊김 — 이어받기
                }
                // err stays non-null when all three attempts failed, and then the hash check is
                // skipped.
                if (err == null)
                {
                    if (note != null) note(name + " 파일 확인 중(해시 계산)…");
                    // Success returns with ".part" in place; Prepare then moves it to the real
                    // name.
                    if (HashOf(tmp) == sha) return;
                    err = "해시 다름"; try { File.Delete(tmp); } catch { }   // 틀린 조각이 다음 출처의 이어받기 씨앗이 되지 않게
                }
                tried.Add(name + " 실패(" + err + ")");
            }
            // Reached only after every source failed; a cancel throws OperationCanceledException
            // instead.
            throw new AllSourcesFailedException(string.Join(" · ", tried));
        }

        static void Extract(string zip, string dir)
        {
            // The trailing backslash keeps a sibling such as "tools2" from passing the prefix test
            // for "tools".
            string full = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            using (var zipStream = new FileStream(zip, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var arc = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Read))
                    foreach (var e in arc.Entries)
                    {
                        // Zip entries use forward slashes; converting them lets the prefix test
                        // and the directory-entry test work on Windows paths.
                        string name = e.FullName.Replace('/', '\\');
                        string dest = Path.GetFullPath(Path.Combine(full, name));
                        if (!dest.StartsWith(full, StringComparison.OrdinalIgnoreCase)) continue;   // ZipSlip 방지
                        // Names ending in a separator are directory entries and carry no data.
                        if (name.EndsWith("\\")) { Directory.CreateDirectory(dest); continue; }
                        // Parent folders are created per file, since archives need not contain
                        // directory entries; File.Create overwrites any existing file.
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using (var src = e.Open())
                        using (var outStream = File.Create(dest)) src.CopyTo(outStream);
                    }
        }
    }
}

namespace PcCheck
{
    // 윈도우 시작 프로그램. 현재 사용자(HKCU/시작 폴더)와 모든 사용자(HKLM/공용 시작 폴더)를 모두 읽고,
    // 켜고 끄기는 StartupApproved 키에 기록합니다(작업 관리자와 같은 방식).
    static class Startup
    {
        /// <summary>
        /// Registry items carry RunKey and folder items carry FilePath. ApprovedKey names the
        /// StartupApproved subkey: "Run", "Run32" or "StartupFolder".
        /// </summary>
        public class Item
        {
            public string Name, Command, Where;
            public bool Enabled;
            internal Microsoft.Win32.RegistryHive Hive;
            internal string RunKey, FilePath, ApprovedKey;
            /// <summary>
            /// Anything under HKLM, including the common startup folder, needs admin rights to
            /// toggle or delete.
            /// </summary>
            public bool NeedsAdmin { get { return Hive == Microsoft.Win32.RegistryHive.LocalMachine; } }
        }

        const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Run32Path = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        const string ApprovedBase = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        static Microsoft.Win32.RegistryKey Base(Microsoft.Win32.RegistryHive h)
        {
            // 64비트에서 32비트 보기로 열면 WOW6432Node 로 리디렉트되니, 반드시 64비트 원본을 엽니다.
            return Microsoft.Win32.RegistryKey.OpenBaseKey(h, Environment.Is64BitOperatingSystem
                ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Default);
        }

        /// <summary>
        /// Order: user Run, machine Run, machine 32-bit Run (64-bit OS only), user startup folder,
        /// common startup folder. Items from one source keep their enumeration order.
        /// </summary>
        public static List<Item> List()
        {
            var result = new List<Item>();
            AddRun(result, Microsoft.Win32.RegistryHive.CurrentUser, RunPath, "Run", "레지스트리 · 현재 사용자");
            AddRun(result, Microsoft.Win32.RegistryHive.LocalMachine, RunPath, "Run", "레지스트리 · 모든 사용자");
            if (Environment.Is64BitOperatingSystem)
                AddRun(result, Microsoft.Win32.RegistryHive.LocalMachine, Run32Path, "Run32", "레지스트리 · 모든 사용자(32비트)");
            AddFolder(result, Microsoft.Win32.RegistryHive.CurrentUser,
                Environment.GetFolderPath(Environment.SpecialFolder.Startup), "시작 폴더 · 현재 사용자");
            AddFolder(result, Microsoft.Win32.RegistryHive.LocalMachine,
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "시작 폴더 · 모든 사용자");
            return result;
        }

        static void AddRun(List<Item> result, Microsoft.Win32.RegistryHive hive, string path, string approved, string where)
        {
            try
            {
                using (var root = Base(hive))
                using (var key = root.OpenSubKey(path))
                {
                    if (key == null) return;
                    foreach (var name in key.GetValueNames())
                    {
                        // The unnamed default value of a Run key is skipped.
                        if (name == "") continue;   // 기본값(이름 없음)은 시작 항목이 아님
                        result.Add(new Item
                        {
                            Name = name,
                            Command = Convert.ToString(key.GetValue(name, "", Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames)),
                            Where = where, Hive = hive, RunKey = path, ApprovedKey = approved,
                            Enabled = IsEnabled(hive, approved, name)
                        });
                    }
                }
            }
            catch { }   // 접근 거부된 기계·사용자 키는 건너뜀
        }

        static void AddFolder(List<Item> result, Microsoft.Win32.RegistryHive hive, string dir, string where)
        {
            try
            {
                // A missing or undefined folder adds nothing.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                foreach (var file in Directory.GetFiles(dir))
                {
                    string name = Path.GetFileName(file);
                    // desktop.ini is folder metadata, not a startup entry.
                    if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    result.Add(new Item { Name = name, Command = file, Where = where, Hive = hive,
                        FilePath = file, ApprovedKey = "StartupFolder", Enabled = IsEnabled(hive, "StartupFolder", name) });
                }
            }
            catch { }
        }

        // StartupApproved 키: byte[0] 이 홀수면 사용자가 꺼 둔 것(작업 관리자에서 직접 끈 것과 같은 표시)
        static bool IsEnabled(Microsoft.Win32.RegistryHive hive, string approved, string name)
        {
            try
            {
                using (var root = Base(hive))
                using (var key = root.OpenSubKey(ApprovedBase + approved))
                {
                    var data = key == null ? null : key.GetValue(name) as byte[];
                    // A missing key, a missing value, an empty value, an even first byte, or any
                    // read error all count as enabled.
                    return data == null || data.Length == 0 || (data[0] & 1) == 0;
                }
            }
            catch { return true; }
        }

        public static void SetEnabled(Item it, bool on)
        {
            // 12-byte value: first byte 0x02 when on and 0x03 when off. When off, bytes 4–11 hold
            // the current UTC FILETIME. Registry errors propagate, so Enabled changes only after
            // the write succeeds.
            var data = new byte[12];
            data[0] = (byte)(on ? 0x02 : 0x03);
            if (!on) Array.Copy(BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()), 0, data, 4, 8);
            using (var root = Base(it.Hive))
            using (var key = root.CreateSubKey(ApprovedBase + it.ApprovedKey))
                key.SetValue(it.Name, data, Microsoft.Win32.RegistryValueKind.Binary);
            it.Enabled = on;
        }

        // 실행 파일 경로를 찾습니다. 항목이 파일 경로면 그것을, 명령줄이면 첫 파일을 씁니다.
        public static string TargetPath(Item it)
        {
            // Startup-folder items already name their file.
            if (it.FilePath != null) return it.FilePath;
            var cmd = Environment.ExpandEnvironmentVariables((it.Command ?? "").Trim());
            if (cmd.StartsWith("\""))
            {
                // Quoted form: "\"C:\\a b\\x.exe\" -s" gives C:\a b\x.exe. With no closing quote,
                // or an empty "", the quotes are trimmed from the whole string instead.
                int q = cmd.IndexOf('"', 1);
                return q > 1 ? cmd.Substring(1, q - 1) : cmd.Trim('"');
            }
            // The lazy match stops at the first executable-like extension followed by a space,
            // comma or end. "rundll32.exe shell32.dll,X" gives rundll32.exe; with no such
            // extension, the first space-separated word is used.
            var m = System.Text.RegularExpressions.Regex.Match(cmd, @"^(.+?\.(exe|com|bat|cmd|vbs|lnk|dll))(\s|,|$)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : cmd.Split(' ')[0];
        }

        /// <summary>
        /// Removing the file or Run value may throw to the caller. The StartupApproved cleanup
        /// afterwards ignores errors, and DeleteValue with false tolerates a missing value.
        /// </summary>
        public static void Delete(Item it)
        {
            if (it.FilePath != null)
                File.Delete(it.FilePath);
            else
                using (var root = Base(it.Hive))
                using (var key = root.OpenSubKey(it.RunKey, true))
                    if (key != null) key.DeleteValue(it.Name, false);
            try
            {
                using (var root = Base(it.Hive))
                using (var key = root.OpenSubKey(ApprovedBase + it.ApprovedKey, true))
                    if (key != null) key.DeleteValue(it.Name, false);
            }
            catch { }
        }
    }
}
