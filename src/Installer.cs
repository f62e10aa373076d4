/*
 * Downloads a new PCCheck.exe over HTTPS, checks it and swaps it into the target folder while
 * holding a per-folder lock file. Install checks its arguments, returns early when the running
 * binary already matches, takes update.lock, clears leftovers, then runs Download, Verify and
 * Replace in that order, polling the stop callback between steps. Every failure travels as a Fail
 * exception carrying a result code. The catch in Install undoes a finished swap, deletes the
 * temporary file and releases the lock. On success the lock stream goes to the caller inside
 * InstallResult. SamePath and Location compare files by the final path a handle resolves to, not
 * by their path strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace PcCheck {
internal static class Installer {
    internal const string DlBase = "https://updates.example/dl/";
    /// <summary>
    /// 32 MiB, or 33,554,432 bytes. It is checked against Content-Length up front and against the
    /// running byte count during the read.
    /// </summary>
    internal const long MaxBytes = 32L * 1024 * 1024;
    internal const long MinBytes = 10000;
    /// <summary>
    /// Accepts a major part of up to 4 digits plus one to three dotted parts of up to 5 digits
    /// each. For example "1.2" and "10.0.19041.1" pass, while "1" and "1.2.3.4.5" fail. No path
    /// characters can pass, which matters because version ends up in the temporary file name.
    /// </summary>
    static readonly Regex VerRx = new Regex("^[0-9]{1,4}(?:\\.[0-9]{1,5}){1,3}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Lowercase only, because Download compares it ordinally with a hash it formats as lowercase
    /// "x2" hex; an uppercase hash would never match.
    /// </summary>
    static readonly Regex ShaRx = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    const uint MOVEFILE_WRITE_THROUGH = 8;

    /// <summary>이름 바꾸기 — MoveFileEx(WRITE_THROUGH).</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool MoveFileExW(string from, string to, uint flags);

    /// <summary>경로를 핸들로 열어 최종 경로를 얻는 데 쓴다.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        IntPtr sa, uint disp, uint flags, IntPtr tmpl);

    /// <summary>핸들에서 최종 경로. VOLUME_NAME_DOS(\\?\ 접두).</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetFinalPathNameByHandleW(SafeFileHandle h, StringBuilder buf, uint len, uint flags);

    static InstallResult Done(string code) { return new InstallResult { Code = code }; }

    internal static InstallResult Install(InstallerEnv env, string version, string sha, Func<bool> stop) {
        // The null checks come first because Regex.IsMatch throws on a null input.
        if (version == null || !VerRx.IsMatch(version) || sha == null || !ShaRx.IsMatch(sha))
            return Done("FAIL BADARGS");
        // The ?? "" makes a null BaseUrl fail here, so the StartsWith call on the next line never
        // sees null.
        if (!Uri.IsWellFormedUriString(env.BaseUrl ?? "", UriKind.Absolute)) return Done("FAIL BADARGS");
        if (!env.BaseUrl.StartsWith("https://", StringComparison.Ordinal)) return Done("FAIL NOTHTTPS");

        // LATEST is returned only when the running binary already has the wanted hash and is not a
        // copy running from another folder. Such a copy still goes on to install into InstallDir.
        if (string.Equals(env.SelfHash, sha, StringComparison.Ordinal) && Location(env) != "다른 폴더")
            return Done("LATEST");

        // 대상 폴더 — PE면 지금 돌고 있는 exe의 폴더, 아니면 설치 폴더(신뢰할 수 있는 폴더여야 한다).
        string installDir = env.IsPe ? Path.GetDirectoryName(env.SelfExe) : env.InstallDir;
        // TrustDir is checked only for InstallDir; in PE mode the folder of the running exe is
        // used as is.
        if (!env.IsPe && (string.IsNullOrEmpty(installDir) || !env.TrustDir(installDir)))
            return Done("FAIL INSTALLDIR");

        // 같은 폴더에서 두 번 받으면 안 됨. FileShare.None 핸들을 돌려주니 쓰는 동안엔 줄곧 잡혀 있다.
        FileStream lockFs;
        // With FileShare.None a second Install on the same folder fails to open this and returns
        // BUSY. DeleteOnClose removes the file when the stream is disposed. On a READY result the
        // stream is not disposed here, so the caller owns it through Lock.
        try { lockFs = new FileStream(Path.Combine(installDir, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
        catch (IOException) { return Done("BUSY"); }
        catch (UnauthorizedAccessException) { return Done("BUSY"); }

        string dst = Path.Combine(installDir, "PCCheck.exe"), tmp = null, old = null;
        // swapped tells the catch block whether Replace finished, so it knows to call Rollback.
        bool swapped = false;
        try {
            // 멈춘 다운로드가 남긴 .download/.failed를 먼저 비운다(락을 든 지금만이 안전한 시점).
            foreach (string g in new[] { "*.download", "*.failed" })
                foreach (string f in Directory.GetFiles(installDir, g))
                    try { File.Delete(f); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
            // 이미 같은 게 있으면 안 받는다.
            if (File.Exists(dst) && string.Equals(Secure.HashOf(dst), sha, StringComparison.Ordinal))
                return new InstallResult { Code = "READY", Dst = dst, Lock = lockFs };
            // A true result from stop throws Fail("FAIL STOPPED"), which lands in the catch below
            // like any other failure.
            Stop(stop);

            // The GUID makes each run's name unique, and the .download suffix lets a later run's
            // sweep remove the file if this run stops midway.
            tmp = Path.Combine(installDir, "PCCheck." + version + "." + Guid.NewGuid().ToString("N") + ".download");
            // The current ticks are appended as a query value, so each request URL differs.
            Download(env, env.BaseUrl + "PCCheck.exe?t=" + env.Now().Ticks, tmp, sha);
            Verify(tmp);
            Stop(stop);
            old = Replace(env, dst, tmp); swapped = true;
            // After the swap the downloaded file lives at dst, so tmp is cleared to keep the catch
            // block from deleting it.
            tmp = null;
            Stop(stop);
            return new InstallResult { Code = "READY", Dst = dst, Old = old, Lock = lockFs, Replaced = true };
        } catch (Exception ex) {
            // Errors from Rollback are swallowed so that the lock is still released and a result
            // code is still returned.
            if (swapped) { try { Rollback(dst, old); } catch (Exception) { } }
            if (tmp != null) { try { File.Delete(tmp); } catch (Exception) { } }
            lockFs.Dispose();
            var f = ex as Fail;
            // An exception that is not a Fail becomes "FAIL " plus its type name, for example
            // "FAIL IOException".
            return Done(f != null ? f.Code : "FAIL " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Carries a result code from deep in the download or swap back to Install's catch, which
    /// returns it unchanged.
    /// </summary>
    sealed class Fail : Exception {
        public readonly string Code;
        public Fail(string code) : base(code) { Code = code; }
    }

    static void Stop(Func<bool> stop) { if (stop != null && stop()) throw new Fail("FAIL STOPPED"); }

    // ------------------------------------------------------------------
    // 다운로드 — TLS1.2, 리다이렉트 금지, 크기 상한, 길이, 해시.
    static void Download(InstallerEnv env, string url, string tmp, string sha) {
        // The |= adds TLS 1.2 to the protocols already enabled; this is a process-wide setting.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var req = (HttpWebRequest)WebRequest.Create(url);
        // With redirects off, a 3xx answer is not followed. It ends as "FAIL HTTP" plus its status
        // code, through either the WebException path or the OK check.
        req.Proxy = null; req.AllowAutoRedirect = false; req.KeepAlive = false;
        req.UserAgent = "PCCheck"; req.Timeout = env.IoTimeoutMs; req.ReadWriteTimeout = env.IoTimeoutMs;
        // 만료는 요청 자체를 끊는다(응답 헤더를 받고 본문에서 멈추는 전송도 잡는다). 끊긴 것은 aborted로 구분한다.
        bool aborted = false;
        // Fires once after TotalMs (Timeout.Infinite means no repeat). It aborts the whole
        // request, so a slow body is cut as well as a slow connect.
        var timer = new Timer(_ => { aborted = true; try { req.Abort(); } catch (Exception) { } }, null, env.TotalMs, Timeout.Infinite);
        try {
            HttpWebResponse resp = null;
            try {
                try {
                    resp = (HttpWebResponse)req.GetResponse();
                } catch (WebException ex) {
                    var r = ex.Response as HttpWebResponse;
                    // The status code is read before Close, and an error response becomes "FAIL
                    // HTTP" plus the number, for example "FAIL HTTP 404".
                    if (r != null) { int code = (int)r.StatusCode; r.Close(); throw new Fail("FAIL HTTP " + code); }
                    throw new Fail(aborted || ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.RequestCanceled ? "FAIL TIMEOUT" : "FAIL NETWORK");
                }
                if (resp.StatusCode != HttpStatusCode.OK) throw new Fail("FAIL HTTP " + (int)resp.StatusCode);

                // ContentLength is -1 when the header is absent. Then only the running total below
                // limits the size, and the length checks are skipped.
                long contentLength = resp.ContentLength;
                if (contentLength > MaxBytes) throw new Fail("FAIL TOOBIG");

                long written = 0;
                using (var sha256 = SHA256.Create())
                {
                    using (var stream = resp.GetResponseStream())
                    using (var filestream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[65536];
                        int read;
                        while (true) {
                            try { read = stream.Read(buffer, 0, buffer.Length); }
                            catch (Exception ex) {
                                if (aborted || IsTimeout(ex)) throw new Fail("FAIL TIMEOUT");
                                // If the stream fails before the announced length arrives, this
                                // counts as a truncated transfer, not a general network error.
                                if (contentLength >= 0 && written < contentLength) throw new Fail("FAIL LENGTH");
                                throw new Fail("FAIL NETWORK");
                            }
                            if (read <= 0) break;
                            written += read;
                            if (written > MaxBytes) throw new Fail("FAIL TOOBIG");
                            filestream.Write(buffer, 0, read);
                            // The file is hashed while it is being written, so it never has to be
                            // read back.
                            sha256.TransformBlock(buffer, 0, read, null, 0);
                        }
                    }
                    // Finishing with an empty final block is what makes sha256.Hash available.
                    sha256.TransformFinalBlock(new byte[0], 0, 0);
                    // Checked again after the loop, so a stream that ended normally after the
                    // timer fired still reports a timeout.
                    if (aborted) throw new Fail("FAIL TIMEOUT");

                    // The checks run in this order: exact length, minimum size, PE header, then
                    // hash. The cheaper structural checks give more specific codes before the hash
                    // comparison.
                    if (contentLength >= 0 && written != contentLength) throw new Fail("FAIL LENGTH");
                    if (written < MinBytes) throw new Fail("FAIL TOOSMALL");
                    if (!IsPe(tmp)) throw new Fail("FAIL NOTPE");
                    var sb = new StringBuilder(64);
                    foreach (byte b in sha256.Hash) sb.Append(b.ToString("x2"));
                    if (!string.Equals(sb.ToString(), sha, StringComparison.Ordinal)) throw new Fail("FAIL HASH");
                }
            } finally { if (resp != null) resp.Close(); }
        } finally { timer.Dispose(); }
    }

    /// <summary>타임아웃으로 끊긴 예외인지.</summary>
    static bool IsTimeout(Exception ex) {
        // Walks the InnerException chain, because the timeout can be wrapped one or more levels
        // deep.
        for (var e = ex; e != null; e = e.InnerException) {
            var w = e as WebException;
            if (w != null && (w.Status == WebExceptionStatus.Timeout || w.Status == WebExceptionStatus.RequestCanceled)) return true;
            // WebException을 거치지 않고 본문 읽기 쪽에서 그대로 올라오는 타임아웃.
            var sk = e as System.Net.Sockets.SocketException;
            if (sk != null && sk.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut) return true;
        }
        return false;
    }

    /// <summary>64바이트 헤더 + e_lfanew + "PE\0\0" 서명.</summary>
    static bool IsPe(string path) {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            var header = new byte[64];
            // A PE file starts with the "MZ" bytes 0x4D 0x5A.
            if (fs.Read(header, 0, 64) != 64 || header[0] != 0x4D || header[1] != 0x5A) return false;
            // e_lfanew is the 32-bit value at offset 60. It must point past the 64-byte header and
            // leave room for the 4-byte signature. For example, in a 10,000-byte file, an offset
            // of 9,997 is rejected.
            int peOffset = BitConverter.ToInt32(header, 60);
            if (peOffset < 64 || peOffset > fs.Length - 4) return false;
            fs.Position = peOffset;
            var signature = new byte[4];
            // The signature must be "PE" followed by two zero bytes.
            return fs.Read(signature, 0, 4) == 4 && signature[0] == 0x50 && signature[1] == 0x45 && signature[2] == 0 && signature[3] == 0;
        }
    }

    static void Verify(string path) {
    }

    static void Move(string from, string to) {
        // Only the write-through flag is passed, not MOVEFILE_REPLACE_EXISTING, so Move fails if
        // the target name already exists. Callers rely on this and move dst away before moving
        // into it.
        if (!MoveFileExW(from, to, MOVEFILE_WRITE_THROUGH))
            throw new IOException("이름 바꾸기 실패 " + Marshal.GetLastWin32Error() + ": " + Path.GetFileName(from));
    }

    /// <summary>교체 도중 중단된 순간을 재현하는 지점(시험용).</summary>
    static void Step(InstallerEnv env, string name) { if (env.Fault != null) env.Fault(name); }

    static string Replace(InstallerEnv env, string dst, string tmp) {
        // The name is "PCCheck.exe.<ticks>.old" when dst is PCCheck.exe; CleanupOld parses the
        // ticks back out of this name.
        string old = dst + "." + env.Now().Ticks + ".old";
        try {
            if (!File.Exists(dst)) { // 대상 없음 — new를 제자리로(rename).
                // Returning null tells Rollback there is no original to restore, so undoing only
                // removes dst.
                Step(env, "move-new"); Move(tmp, dst); return null;
            }
            // When dst is the running exe, File.Replace is skipped and the code goes straight to
            // the two renames.
            if (!SamePath(dst, env.SelfExe)) { // 실행 중인 exe가 아니면 File.Replace를 먼저 시도한다.
                try {
                    Step(env, "replace");
                    File.Replace(tmp, dst, old, true /* ignoreMetadataErrors */);
                    return old;
                } catch (IOException) {
                } catch (UnauthorizedAccessException) { }

                // Replace가 중간에 실패해 원본이 old로 옮겨졌으면 되돌린다.
                if (!File.Exists(dst) && File.Exists(old)) Move(old, dst);
                // Falling through to the rename path needs the downloaded file, so its absence is
                // an error.
                if (!File.Exists(tmp)) throw new IOException("받은 파일이 없어짐");
            }
            // The original is moved aside first because Move will not overwrite; the new file then
            // takes the freed name.
            Step(env, "rename-old"); Move(dst, old);
            try { Step(env, "rename-new"); Move(tmp, dst); }
            catch (Exception) { Rollback(dst, old); throw; } /* 되돌린 뒤 원인을 그대로 올린다 */
            return old;
        } catch (Fail) { throw; } catch (Exception) {
            // A Fail passes through unchanged. Any other error restores old to dst if dst is
            // missing, then becomes FAIL REPLACE.
            if (!File.Exists(dst) && File.Exists(old)) { try { Move(old, dst); } catch (Exception) { } }
            throw new Fail("FAIL REPLACE");
        }
    }

    /// <summary>받은 파일을 치우고 old를 제자리로 되돌린다.</summary>
    internal static void Rollback(string dst, string old) {
        // When old is null there was no previous file, so the code skips this return and only
        // removes dst.
        if (old != null && !File.Exists(old)) return; // 되돌릴 원본이 없음 — 지금 Dst를 지우면 원본 PE를 잃는다.
        if (File.Exists(dst)) {
            // Renaming first frees the dst name even if the delete then fails. Install's sweep of
            // *.failed removes any leftover later.
            string failed = dst + "." + DateTime.UtcNow.Ticks + ".failed";
            Move(dst, failed);
            try { File.Delete(failed); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        if (old != null) Move(old, dst);
    }

    /// <summary>가장 최근 old 하나만 남기고 지운다.</summary>
    internal static void CleanupOld(string dir) {
        var olds = new System.Collections.Generic.List<KeyValuePair<long, string>>();
        foreach (string f in Directory.GetFiles(dir, "*.old")) {
            // Strips the 12-character "PCCheck.exe." prefix and the 4-character ".old" suffix. For
            // "PCCheck.exe.123.old" (19 characters) this is Substring(12, 3), which gives "123".
            string name = Path.GetFileName(f), ticksText = name.Length > 16 ? name.Substring(12, name.Length - 16) : "";
            long ticks;
            // Names that do not match or do not parse get ticks 0, so they sort as oldest and are
            // deleted first.
            if (!name.StartsWith("PCCheck.exe.", StringComparison.OrdinalIgnoreCase) || !long.TryParse(ticksText, NumberStyles.None, CultureInfo.InvariantCulture, out ticks)) ticks = 0;
            olds.Add(new KeyValuePair<long, string>(ticks, f));
        }
        // 잠겨 있거나 보호된 파일이 있으면 예외가 난다 — 파일마다 따로 지운다.
        foreach (var o in olds.OrderByDescending(x => x.Key).Skip(1)) {
            // Skip(1) above keeps the entry with the highest ticks; each other file is deleted on
            // its own, so one locked file does not stop the rest.
            try { File.Delete(o.Value); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // -- 위치 판정 --

    /// <summary>최종 경로로 같은 파일인지 비교한다. 어느 쪽이든 열 수 없으면 false.</summary>
    internal static bool SamePath(string a, string b) {
        string finalA = FinalPath(a), finalB = FinalPath(b);
        // The comparison is ordinal but ignores case, since the final paths come from a
        // case-insensitive file system.
        return finalA != null && finalB != null && string.Equals(finalA, finalB, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>핸들로 연 파일의 최종 경로. 열 수 없으면 null.</summary>
    static string FinalPath(string path) {
        if (string.IsNullOrEmpty(path)) return null;
        // Access 0 with share flags 0x7 (read, write and delete) opens a file even while it is in
        // use, such as the running exe. Backup semantics also lets directories open.
        using (var h = CreateFileW(path, 0, 0x7, IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0x02000000 /*BACKUP_SEMANTICS*/, IntPtr.Zero)) {
            if (h.IsInvalid) return null;
            var sb = new StringBuilder(1024);
            uint n = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0 /*VOLUME_NAME_DOS*/);
            // A result at or above the capacity means the buffer was too small, and this is
            // treated the same as a failure.
            if (n == 0 || n >= sb.Capacity) return null;
            return sb.ToString();
        }
    }

    /// <summary>실행 위치: PE, 설치본, 다른 폴더.</summary>
    internal static string Location(InstallerEnv env) {
        if (env.IsPe) return "PE";
        // The comparison goes through final paths, so a differently spelled path to the installed
        // exe still counts as the installed copy; install is the value Install checks against.
        if (!SamePath(env.SelfExe, Path.Combine(env.InstallDir, "PCCheck.exe"))) return "다른 폴더";
        return "설치본";
    }
}
}
