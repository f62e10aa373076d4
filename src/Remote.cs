using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace PcCheck
{
    // 원격 지원(RustDesk): 설치, 백그라운드 서비스, 무인 접속 비밀번호, 우리 서버 등록.
    internal static class Remote
    {
        internal const string Server = "remote.helpdesk.example";
        // 설치 파일은 우리 내려받기 서버(TestTools.BaseUrl)에서 받아 등록된 해시와 대조한다.
        internal static readonly TestTools.Tool Installer = new TestTools.Tool {
            Group = "원격 지원", Name = "RustDesk", File = "rustdesk-setup.exe",
            Sha = "b4e59a42ce0202af344c582ae8a2950b1b30890ce56157c1150a7800bc1ad885" };
        // 마지막으로 설정한 ID·비밀번호 — 다음 서버 전송에 실려 대시보드가 접속한다(화면에는 보이지 않음).
        internal static string Id, Password;

        static string Exe { get { return Path.Combine(Path.Combine(Secure.ProgramFiles, "RustDesk"), "rustdesk.exe"); } }
        // 서비스(LocalService)가 읽는 설정 파일
        static string ConfigFile { get { return Path.Combine(Secure.WindowsDir, @"ServiceProfiles\LocalService\AppData\Roaming\RustDesk\config\RustDesk2.toml"); } }

        // 화면 스레드에서 부르므로 파일 확인만 한다.
        internal static bool IsInstalled() { return File.Exists(Exe); }

        // RustDesk 에 설정된 중계(rendezvous) 서버, 없으면 "".
        internal static string CurrentServer()
        {
            if (!File.Exists(ConfigFile)) return "";
            Match m = Regex.Match(File.ReadAllText(ConfigFile), @"^custom-rendezvous-server\s*=\s*'([^']*)'", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : "";
        }

        // 다른 서버에 등록되어 있으면 그 호스트, 아니면(우리 서버·설정 없음) null.
        internal static string OtherServer()
        {
            string s = CurrentServer();
            if (s.Length == 0 || s.StartsWith(Server, StringComparison.OrdinalIgnoreCase)) return null;
            return s.Split(':')[0];
        }

        internal static string GetId() { return Run(Exe, "--get-id").Trim(); }

        internal static string Setup(Action<int, string> progress, bool launch)
        {
            Action<int, string> say = (p, m) => { if (progress != null) progress(p, m); };
            if (!IsInstalled())
            {
                say(5, "RustDesk 설치 파일 받는 중...");
                string setup = TestTools.Prepare(Installer, (got, total) => say(total > 0 ? 5 + (int)(40 * got / total) : 5, "RustDesk 설치 파일 받는 중..."));
                say(50, "RustDesk 설치 중...");
                Run(setup, "--silent-install");
                if (!IsInstalled()) throw new Exception("RustDesk 설치 후에도 " + Exe + " 이(가) 없습니다.");
            }
            say(65, "백그라운드 서비스로 실행...");
            Run(Exe, "--install-service");
            say(75, "우리 서버(" + Server + ")에 등록...");
            Run(Exe, "--option custom-rendezvous-server " + Server);
            Run(Exe, "--option relay-server " + Server);
            say(85, "무인 접속 비밀번호 설정...");
            string pw = NewPassword();
            Run(Exe, "--password " + pw);
            string id = GetId();
            if (!Regex.IsMatch(id, "^[A-Za-z0-9]{6,32}$")) throw new Exception("RustDesk ID 를 읽지 못했습니다: " + id);
            Id = id; Password = pw;
            if (launch) Secure.Launch(Exe, "", Path.GetDirectoryName(Exe));
            say(100, "원격 지원 설정 완료");
            return "원격 지원 설정 완료 — ID " + id + " (" + Server + ")";
        }

        // 영문·숫자 16자, 암호학적 난수
        static string NewPassword()
        {
            const string abc = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
            var b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            var c = new char[b.Length];
            for (int i = 0; i < b.Length; i++) c[i] = abc[b[i] % abc.Length];
            return new string(c);
        }

        // 출력을 돌려주고, 실패(종료 코드 0 아님·시간 초과)는 예외로 알린다.
        static string Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string o = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } throw new TimeoutException("RustDesk " + args.Split(' ')[0] + " 응답 없음"); }
                if (p.ExitCode != 0) throw new Exception("RustDesk " + args.Split(' ')[0] + " 실패(" + p.ExitCode + "): " + err.Result.Trim());
                return o;
            }
        }
    }
}
