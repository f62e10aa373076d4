using System;
using System.IO;
using System.Reflection;

namespace PcCheck
{
    // 설치·갱신 실행기가 쓰는 환경 값 묶음.
    internal sealed class InstallerEnv
    {
        /// <summary>
        /// Values are gathered in one object so they can be swapped out when not running in
        /// production.
        /// </summary>
        public string InstallDir;          // 설치 폴더
        public string SelfExe;             // 지금 실행 중인 프로그램 경로
        public string SelfHash;            // 지금 실행 중인 프로그램의 지문
        public bool IsPe;                  // WinPE 에서 실행 중인가
        public Func<string, bool> TrustDir; // 폴더가 관리자 소유 폴더인가
        public string BaseUrl;             // 내려받기 주소 기준
        /// <summary>
        /// Given as a function, so callers can supply their own clock.
        /// </summary>
        public Func<DateTime> Now;         // 표준 시간(UTC)
        public Action<string> Fault;       // 실행기가 예기치 못한 예외를 냈을 때 진단 기록용
        public int IoTimeoutMs = 20000;    // 읽기 시작 대기(ms)
        /// <summary>
        /// Default of 300000 ms is 5 minutes. IoTimeoutMs defaults to 20 seconds.
        /// </summary>
        public int TotalMs = 300000;       // 가져오기 전체 시한(ms)

        /// <summary>
        /// Fault is left null here.
        /// </summary>
        internal static InstallerEnv Production()
        {
            return new InstallerEnv
            {
                InstallDir = Secure.InstallDir,
                SelfExe = Assembly.GetExecutingAssembly().Location,
                SelfHash = Secure.SelfHash,
                IsPe = Checks.IsWindowsPE || PeBySystemDir(),
                TrustDir = new Func<string, bool>(Secure.TryAdminDir),
                BaseUrl = "https://downloads.example/dl/",
                Now = () => DateTime.UtcNow
            };
        }

        // 시스템 폴더가 X:\ 에 있고 그 안에 wpeutil.exe 가 있으면 WinPE 로 본다.
        internal static bool PeBySystemDir()
        {
            try
            {
                string sys = Environment.SystemDirectory;
                // Both conditions must hold. An X: root alone is not taken as WinPE.
                return string.Equals(Path.GetPathRoot(sys), @"X:\", StringComparison.OrdinalIgnoreCase)
                    && File.Exists(Path.Combine(sys, "wpeutil.exe"));
            }
            catch (Exception) { return false; }
        }
    }
}
