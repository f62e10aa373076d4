using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PcCheck {
/// CPU 온도를 읽는 LibreHardwareMonitor 연결.
///
/// LibreHardwareMonitor는 PawnIO 드라이버로 CPU 온도 센서를 읽는다. 드라이버를 쓰려면
/// 64비트 Windows와 관리자 권한이 필요하다.
///
/// LHM 어셈블리는 받지 않은 PC에서 시작할 때 불러오지 않도록 리플렉션으로만 참조한다.
/// 준비에 실패하면 이유를 Why에 남기고 검사는 그대로 진행한다.
internal static class CpuTempSensor {
    internal static readonly TestTools.Tool Lhm = new TestTools.Tool {
        Group = "온도 센서", Name = "LibreHardwareMonitor",
        File = "LibreHardwareMonitor-0.9.6.zip",
        Sha = "086d9f1b5a99e643edc2cfaaac16051685b551e4c5ac0b32a57c58c0e529c001",
        Run = "LibreHardwareMonitorLib.dll" };
    internal static readonly TestTools.Tool PawnIoSetup = new TestTools.Tool {
        Group = "온도 센서", Name = "PawnIO", File = "PawnIO_setup-2.2.0.exe",
        Sha = "1f519a22e47187f70a1379a48ca604981c4fcf694f4e65b734aaa74a9fba3032",
        X64Only = true };
    public const string LhmVersion = "0.9.6";

    // 준비·드라이버 설치·읽기를 한 번에 하나씩만 한다.
    private static readonly object gate = new object();

    private static object computer;
    private static PropertyInfo pHw, pType, pSensors, pSType, pName, pValue;
    private static MethodInfo mUpdate;
    // LHM dll 폴더 — 의존 어셈블리를 여기서 찾는다
    private static string libDir;
    private static bool resolveHooked;
    public static string Why;                    // 준비에서 못 켠 이유. 켜졌으면 null

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
        string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);

    /// 연결됨.
    public static bool Active { get { return computer != null; } }
    public static string Source { get { return "LibreHardwareMonitor " + LhmVersion + " (PawnIO)"; } }

    public static bool Prepare(Action<string> say) {
        lock (gate) {
            // Once connected, later calls skip the download, the install and the Why update.
            if (computer != null) return true;
            Why = PrepareCore(say ?? delegate { });
            return Why == null;
        }
    }

    private static string PrepareCore(Action<string> say) {
        if (!Environment.Is64BitOperatingSystem) return "32비트 Windows — PawnIO 드라이버가 지원하지 않음";
        if (!Checks.IsAdmin) return "관리자 권한이 아님 — 온도 드라이버(PawnIO)는 관리자 권한으로 실행할 때만 설치·사용";
        string dll;
        try {
            say("CPU 부하 테스트 준비 중... (CPU 온도: LibreHardwareMonitor 받기)");
            dll = TestTools.Prepare(Lhm, null);
        } catch (Exception e) { return "LHM 받기 실패 — " + e.Message; }
        bool rebootNeeded;
        string driverError = EnsureDriverCore(delegate() {
            say("CPU 부하 테스트 준비 중... (CPU 온도: PawnIO 드라이버 설치)");
        }, out rebootNeeded);
        // The device check still runs when an existing 2.0+ install was accepted, because a
        // registry entry alone does not prove the driver is loaded.
        if (driverError != null) return driverError;
        if (!DriverReady()) return rebootNeeded
            ? "PawnIO 드라이버를 설치했지만 재부팅해야 동작함 — 재부팅 뒤 다시 테스트"
            : "PawnIO 드라이버가 동작하지 않음 — 설치돼 있으나 장치가 열리지 않음(재부팅 필요이거나 Windows가 드라이버를 막음)";
        try {
            say("CPU 부하 테스트 준비 중... (CPU 온도 센서 열기)");
            Open(dll);
            string name;
            // Open can succeed on a CPU with no readable temperature, so one read is tried before
            // reporting success. Close keeps Active false.
            if (double.IsNaN(ReadCore(out name))) {
                Close();
                return "CPU 온도 센서 없음 — LHM이 이 CPU의 온도를 읽지 못함(지원 안 되는 CPU)";
            }
        }
        // 리플렉션 호출의 예외는 TargetInvocationException에 싸여 오므로 안쪽 예외를 보인다
        catch (Exception e) {
            // Close clears computer, so a half-finished Open never leaves Active true.
            Close();
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            return "LHM 불러오기 실패 — " + inner.Message;
        }
        return null;
    }

    /// PawnIO 2.0 이상이 있으면 그대로 쓰고, 아니면 설치한다.
    /// reboot = 막 설치했지만 아직 안 올라와 재부팅해야 쓰는 상태.
    private static string EnsureDriverCore(Action installing, out bool reboot) {
        reboot = false;
        Version v = PawnIoVersion();
        // A missing or unparsable version (null) and anything below 2.0 both lead to an install.
        if (v != null && v >= new Version(2, 0)) return null;   // 2.0 미만이면 다시 설치한다
        // 설치 전에 알린다
        installing();
        string error = InstallPawnIo(out reboot);
        if (error != null) return error;
        // Re-reads the registry after the installer, so a zero exit code without an uninstall
        // entry still counts as failure.
        if (PawnIoVersion() == null) return "PawnIO 드라이버 설치 확인 실패 — 설치가 끝났지만 등록 정보가 없음";
        return null;
    }

    /// 다른 도구가 쓸 PawnIO 드라이버 준비.
    /// 64비트 Windows의 관리자 실행이 아니면 아무것도 하지 않는다.
    /// 반환: null=준비됨. 메시지=실패.
    public static string EnsureDriverForTool(Action installing) {
        // Skipping also returns null, so callers see "ready" whether or not anything was done.
        if (!Environment.Is64BitOperatingSystem || !Checks.IsAdmin) return null;
        lock (gate) {
            try {
                bool rebootNeeded;
                string error = EnsureDriverCore(installing, out rebootNeeded);
                // A 3010 install still yields a message, even though the driver is installed.
                return error ?? (rebootNeeded ? "PawnIO 드라이버를 설치했지만 재부팅해야 온도가 보일 수 있음" : null);
            } catch (Exception e) { return "PawnIO 드라이버 설치 실패 — " + e.Message; }
        }
    }

    // ---- PawnIO ----

    /// 설치된 PawnIO 버전(제거 정보의 DisplayVersion). 없으면 null.
    private static Version PawnIoVersion() {
        // The 64-bit view is searched before the 32-bit one, and the first parsable DisplayVersion
        // wins.
        foreach (Microsoft.Win32.RegistryView v in new[] {
            Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            try {
                using (Microsoft.Win32.RegistryKey b = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine, v))
                using (Microsoft.Win32.RegistryKey k = b.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO")) {
                    Version parsed;
                    if (k != null && Version.TryParse(k.GetValue("DisplayVersion") as string, out parsed))
                        return parsed;
                }
            } catch { }
        return null;
    }

    private static bool DriverReady() {
        // 0xC0000000 is read and write access, share 3 is read and write sharing, and disposition
        // 3 is OPEN_EXISTING. This only opens an already present device and never creates one.
        using (var h = CreateFile(@"\\?\GLOBALROOT\Device\PawnIO", 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
            return !h.IsInvalid;
    }

    /// 없으면 조용히 설치한다. 이 경로는 관리 권한이 있는 실행에서만 들어온다.
    private static string InstallPawnIo(out bool reboot) {
        reboot = false;
        string setup;
        try { setup = TestTools.Prepare(PawnIoSetup, null); } catch (Exception e) { return "PawnIO 설치 파일 받기 실패 — " + e.Message; }
        try {
            var psi = new ProcessStartInfo(setup, "-install -silent") {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Secure.SystemDir };
            using (var p = Process.Start(psi)) {
                // On timeout the kill is best-effort, and reboot stays false.
                if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } return "PawnIO 드라이버 설치가 2분 안에 끝나지 않음"; }
                return InstallResult(p.ExitCode, out reboot);
            }
        } catch (Exception e) { return "PawnIO 드라이버 설치 실행 실패 — " + e.Message; }
    }

    /// PawnIO 설치 관리자 종료 코드를 점검 결과로 바꾼다 (순수함수, 단위 점검 대상).
    /// 3010 = 정상 설치했고 재부팅하면 등록됨 — 실패로 치지 않는다.
    /// 그 밖에 0이 아니면 실패.
    internal static string InstallResult(int code, out bool reboot) {
        // reboot is true only for 3010. Codes 5 and 1223 just get clearer messages.
        reboot = (code == 3010);
        if (code == 0 || code == 3010) return null;
        if (code == 5) return "PawnIO 드라이버 설치 실패 — 접근 거부(코드 5)";
        if (code == 1223) return "PawnIO 드라이버 설치 취소됨(코드 1223)";
        return "PawnIO 드라이버 설치 실패(코드 " + code + ")";
    }

    // ---- LHM ----

    private static void Open(string dll) {
        // Set before LoadFrom so that dependencies requested during loading and type lookup
        // resolve from this folder.
        libDir = Path.GetDirectoryName(dll);
        // Hooked once. Resolve reads libDir at call time, so a later Open changes the folder
        // without adding another handler.
        if (!resolveHooked) { AppDomain.CurrentDomain.AssemblyResolve += Resolve; resolveHooked = true; }
        var lhm = Assembly.LoadFrom(dll);
        Type cc = lhm.GetType("LibreHardwareMonitor.Hardware.Computer", true);
        Type ihw = lhm.GetType("LibreHardwareMonitor.Hardware.IHardware", true);
        Type isensor = lhm.GetType("LibreHardwareMonitor.Hardware.ISensor", true);
        pHw = cc.GetProperty("Hardware");
        pType = ihw.GetProperty("HardwareType");
        pSensors = ihw.GetProperty("Sensors");
        mUpdate = ihw.GetMethod("Update");
        pSType = isensor.GetProperty("SensorType");
        pName = isensor.GetProperty("Name");
        pValue = isensor.GetProperty("Value");
        object c = Activator.CreateInstance(cc);
        cc.GetProperty("IsCpuEnabled").SetValue(c, true, null);
        // CPU만 연다
        cc.GetMethod("Open", Type.EmptyTypes).Invoke(c, null);
        // Assigned last, so an exception anywhere above leaves Active false.
        computer = c;
    }

    /// LHM의 의존 어셈블리를 dll 폴더에서 찾는다.
    private static Assembly Resolve(object sender, ResolveEventArgs e) {
        string dir = libDir;
        if (dir == null) return null;
        string p = Path.Combine(dir, new AssemblyName(e.Name).Name + ".dll");
        return File.Exists(p) ? Assembly.LoadFrom(p) : null;
    }

    private static void Close() {
        object c = computer;
        computer = null;
        if (c == null) return;
        try { c.GetType().GetMethod("Close", Type.EmptyTypes).Invoke(c, null); } catch { }
    }

    /// 현재 CPU 온도 °C. 센서가 없거나 못 읽으면 NaN.
    public static double Read() {
        lock (gate) {
            if (computer == null) return double.NaN;
            // Any read failure becomes NaN instead of reaching the load test.
            try { string name; return ReadCore(out name); } catch { return double.NaN; }
        }
    }

    private static double ReadCore(out string name) {
        var all = new List<KeyValuePair<string, double>>();
        foreach (object hw in (System.Collections.IEnumerable)pHw.GetValue(computer, null)) {
            // HardwareType and SensorType are compared by enum name, since their types are
            // reachable only through reflection.
            if (pType.GetValue(hw, null).ToString() != "Cpu") continue;
            mUpdate.Invoke(hw, null);                      // 센서 값을 새로 읽는다
            foreach (object s in (System.Collections.IEnumerable)pSensors.GetValue(hw, null)) {
                if (pSType.GetValue(s, null).ToString() != "Temperature") continue;
                object v = pValue.GetValue(s, null);
                if (v == null) continue;                   // 이 시점의 읽기가 안 됨
                // A missing name becomes "", which only the catch-all rule matches.
                all.Add(new KeyValuePair<string, double>(pName.GetValue(s, null) as string ?? "", Convert.ToDouble(v)));
            }
        }
        return Pick(all, out name);
    }

    /// 온도 센서 중 하나를 고른다 (순수함수, 단위 점검 대상).
    /// - 'Distance to TjMax'와 범위(0 초과 125 이하) 밖의 값은 버린다
    /// - Package → Tdie → Tctl → Core Max → 나머지 순으로 찾아, 그중 가장 높은 값을 쓴다
    internal static double Pick(IList<KeyValuePair<string, double>> all, out string name) {
        name = null;
        List<KeyValuePair<string, double>> ok = all.Where(delegate(KeyValuePair<string, double> x) {
            // Drops any name containing "Distance" or "TjMax", because those are margins rather
            // than temperatures. Also drops NaN, values at or below 0, and values above 125.
            return x.Key.IndexOf("Distance", StringComparison.OrdinalIgnoreCase) < 0
                && x.Key.IndexOf("TjMax", StringComparison.OrdinalIgnoreCase) < 0
                && !double.IsNaN(x.Value) && x.Value > 0 && x.Value <= 125; }).ToList();
        // With no usable sensor, the result is NaN and name stays null.
        if (ok.Count == 0) return double.NaN;
        Func<string, bool>[] rules = new Func<string, bool>[] {
            n => n.IndexOf("Package", StringComparison.OrdinalIgnoreCase) >= 0,
            n => n.IndexOf("Tdie", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("Tctl", StringComparison.OrdinalIgnoreCase) < 0,   // 'Tdie'만 — 'Tctl'이 함께 든 이름은 다음 규칙으로
            n => n.IndexOf("Tctl", StringComparison.OrdinalIgnoreCase) >= 0,
            n => n.IndexOf("Core Max", StringComparison.OrdinalIgnoreCase) >= 0,
            n => true };
        // An earlier rule wins even if a later one has a hotter sensor. For example, Package 70
        // and Core Max 85 returns 70.
        foreach (Func<string, bool> rule in rules) {
            List<KeyValuePair<string, double>> c = ok.Where(x => rule(x.Key)).ToList();
            if (c.Count == 0) continue;
            // Takes the highest value within the matched rule. OrderByDescending is stable, so on
            // a tie the sensor listed first wins.
            KeyValuePair<string, double> pick = c.OrderByDescending(x => x.Value).First();
            name = pick.Key;
            return pick.Value;
        }
        return double.NaN;
    }
}

/// 발열 테스트의 온도 판정 결과.
internal class CpuThermal {
    public bool TempJudged; public string TempWhy;
    public St Status = St.Ok; public string Reason = "";
    public double MaxTemp = double.NaN, StableTemp = double.NaN; public List<Row> Rows = new List<Row>();
}

/// CPU 정확도 측정 결과.
internal class CpuAccuracy { public Row Row; public string Reason = ""; }

/// CPU 스레드 수별 측정 결과.
internal class CpuSweep { public Row Row; public St Status = St.Ok; public string Reason = ""; }
}
