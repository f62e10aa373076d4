/*
 * Builds a PC health report as lists of Row values, one Step per section of the screen. Each step
 * reads WMI, the registry, event logs, network APIs or sensor helpers and turns the raw values
 * into text with an St status. Callers run the Steps array in order through Safe, so an exception
 * inside a step becomes one warning row instead of ending the run. The operating-system step
 * starts nine sub-checks on background tasks and keeps them in a static, lock-guarded table, so a
 * slow query is never started twice across runs. Event-log sections share one 30-day XPath window
 * and the AppendEvent layout, and the disk helpers (DiskLetters, DiskErrorCounts, EvaluateDisk,
 * TryTempMount) also serve the separate disk test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PcCheck
{
    /// <summary>
    /// Stateless apart from its constants and the two static fields that track running OS checks,
    /// so every member can be called from any screen without setup.
    /// </summary>
    static class Checks
    {
        /// <summary>
        /// CpuTemp returns this exact constant as its source label, and Cpu compares against the
        /// same constant to pick the lower-confidence row label, so both ends stay in step if the
        /// text changes.
        /// </summary>
        public const string AcpiSource = "메인보드 ACPI 센서";
        // 확인 시점 기준 최근 30일 (이벤트 로그 XPath — ms 단위)
        const string Last30Days = "TimeCreated[timediff(@SystemTime) <= 2592000000]";

        // 점검 단계 이벤트 로그 필터 (진단에서 이벤트 로그 행을 만들 때도 재사용)
        internal const string FWhea = "Provider[@Name='Microsoft-Windows-WHEA-Logger']";
        /// <summary>
        /// Each filter is a bare XPath predicate on the System element. The callers wrap it as
        /// "*[System[filter and Last30Days]]", so a filter must not carry its own outer brackets,
        /// and an or-list needs parentheses to bind before the appended "and".
        /// </summary>
        internal const string FTdr = "Provider[@Name='Display'] and EventID=4101";
        /// <summary>
        /// Only Level 1 and Level 2 records from these providers count, so their warnings and
        /// informational records never reach the GPU driver error total.
        /// </summary>
        internal const string FGpuDriver = "(Provider[@Name='nvlddmkm'] or Provider[@Name='amdkmdag'] or Provider[@Name='amdwddmg'] or Provider[@Name='igfx'] or Provider[@Name='igfxn']) and (Level=1 or Level=2)";
        /// <summary>
        /// Matches either provider name with ID 1001, and Explain has a case for both combinations,
        /// so each blue-screen record gets the same hint line.
        /// </summary>
        internal const string FBlueScreen = "Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting' or @Name='BugCheck'] and EventID=1001";
        /// <summary>
        /// Used by Events through AddEvent with a warn threshold of 3 and a bad threshold of 10
        /// records within the window.
        /// </summary>
        internal const string FPowerLoss = "Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41";
        /// <summary>
        /// Shared by DiskErrorRow, DiskErrorCounts and DiskEvents, which all pull the disk number
        /// from the formatted description. A record whose text names no disk is grouped under "?".
        /// </summary>
        internal const string FDisk = "Provider[@Name='disk'] and (EventID=7 or EventID=11 or EventID=51 or EventID=153)";
        /// <summary>
        /// Queried against the Application log by OsApplicationEvents, unlike most filters here,
        /// which go to the System log.
        /// </summary>
        internal const string FAppCrash = "Provider[@Name='Application Error' or @Name='Application Hang'] and (EventID=1000 or EventID=1002)";
        /// <summary>
        /// Queried against the System log by OsServiceEvents, where records are grouped by the
        /// first readable property, normally the service name.
        /// </summary>
        internal const string FService = "Provider[@Name='Service Control Manager'] and (EventID=7000 or EventID=7001 or EventID=7009 or EventID=7011 or EventID=7022 or EventID=7023 or EventID=7024 or EventID=7026 or EventID=7031 or EventID=7034)";

        // 점검 단계 목록 (화면 순서)
        public static readonly Step[] Steps =
        {
            new Step("시스템", SystemInfo),
            new Step("운영체제", OsHealth),
            new Step("CPU", Cpu),
            new Step("메모리", Memory),
            new Step("그래픽카드", Gpu),
            new Step("저장장치", Storage),
            new Step("네트워크", Network),
            new Step("최근 30일 오류 기록", Events)
        };

        // 점검 단계가 중간에 실패해도 프로그램이 끝나지 않게
        public static List<Row> Safe(Step step)
        {
            // Only exceptions that escape step.Run are caught. Steps such as Cpu, Memory and Gpu
            // call Wmi without their own try, so a failed query there ends up here as one Warn row
            // that keeps the step's group and uses the exception message as its value.
            try
            {
                return step.Run();
            }
            catch (Exception e)
            {
                return new List<Row> { new Row(step.Group, "점검 실패", e.Message, St.Warn) };
            }
        }

        /// <summary>
        /// Caps how many records AddEvent writes into Details. Counting still runs up to 9999, and
        /// DetailHeader uses the same constant to print "latest N of M".
        /// </summary>
        const int DetailLimit = 50;

        public static bool IsAdmin
        {
            // Evaluated on every read by building a new WindowsPrincipal for the current identity.
            // SystemInfo, Storage and TryTempMount each ask again rather than caching the answer.
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>
        /// Copies every result into a list before the searcher is disposed, so callers can run LINQ
        /// over it afterwards. Errors from Get (missing namespace, bad query, access denied) are
        /// not caught here and reach the caller.
        /// </summary>
        public static List<ManagementObject> Wmi(string scope, string query)
        {
            var list = new List<ManagementObject>();
            using (var s = new ManagementObjectSearcher(scope, query))
            {
                foreach (ManagementObject m in s.Get())
                    list.Add(m);
            }
            return list;
        }

        public static List<ManagementObject> Wmi(string query)
        {
            // Shorthand for the default namespace that holds the Win32_ classes.
            return Wmi(@"root\cimv2", query);
        }

        public static string Str(ManagementBaseObject o, string prop)
        {
            // Returns "" instead of failing: a null value gives "", and a missing property or a
            // null object both throw inside the try and are caught. For example, SystemInfo may
            // pass a null os when the WMI query failed, and every Str(os, ...) then reads as "".
            try
            {
                object v = o[prop];
                return v == null ? "" : v.ToString().Trim();
            }
            catch { return ""; }
        }

        // OS 이름 문자열 정리 — WinPE는 WMI Caption이 비거나 "Microsoft"로만 나오는 경우가 있어 레지스트리로 보완
        public static string OsName(string caption)
        {
            caption = (caption ?? "").Trim();
            // A caption is kept as is unless it is empty or exactly "Microsoft" (any case). Only
            // those two cases fall through to the registry lookup.
            if (caption.Length > 0 && !caption.Equals("Microsoft", StringComparison.OrdinalIgnoreCase)) return caption;
            try
            {
                // Opens the 64-bit registry view explicitly, so a 32-bit process reads the real
                // CurrentVersion key and not the WOW6432Node copy.
                using (RegistryKey hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // If the key is absent the trimmed caption is returned, which may be "", and
                    // callers substitute their own fallback text.
                    if (k == null) return caption;
                    string edition = (k.GetValue("EditionID") as string ?? "").Trim();
                    string product = (k.GetValue("ProductName") as string ?? "").Trim();
                    string display = (k.GetValue("DisplayVersion") as string ?? "").Trim();
                    string build = (k.GetValue("CurrentBuild") as string ?? "").Trim();
                    // For the PE edition the name is built from DisplayVersion D and CurrentBuild
                    // B as "Windows PE D (B)". Each part is dropped when empty, so with neither
                    // value set the result is just "Windows PE".
                    if (edition.Equals("WindowsPE", StringComparison.OrdinalIgnoreCase))
                        return "Windows PE" + (display.Length > 0 ? " " + display : "") + (build.Length > 0 ? " (" + build + ")" : "");
                    // For every other edition a non-empty ProductName replaces the empty or
                    // generic caption. If ProductName is also empty, the trimmed caption is
                    // returned.
                    if (product.Length > 0) return product;
                }
            }
            catch { }
            // Any registry exception also ends here, so the result is never null, only possibly
            // "".
            return caption;
        }

        // WinPE(또는 WinRE) 환경 여부
        public static bool IsWindowsPE
        {
            // Two independent signals are checked: the MiniNT control key first, then an EditionID
            // of WindowsPE. Either one is enough.
            get
            {
                // WinPE에 고유: 일반 Windows에는 MiniNT 키가 없다
                if (RegKeyExists(@"SYSTEM\CurrentControlSet\Control\MiniNT")) return true;
                try
                {
                    // Uses the default registry view, unlike OsName. Convert.ToString turns a
                    // missing value into "", so a missing EditionID yields false instead of an
                    // exception.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                        return k != null && string.Equals(Convert.ToString(k.GetValue("EditionID")), "WindowsPE", StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            }
        }

        public static long Num(ManagementBaseObject o, string prop)
        {
            // -1 stands for a null value, a missing property, a null object, or a value
            // Convert.ToInt64 rejects. Callers test for > 0 or >= 0, so a genuine -1 cannot be
            // told apart from "unknown".
            try
            {
                object v = o[prop];
                return v == null ? -1 : Convert.ToInt64(v);
            }
            catch { return -1; }
        }

        // 용량은 관례대로 2진 단위(GiB/TiB)로 나타낸다.
        const double GiB = 1073741824.0; // 1024^3
        const double MiB = 1048576.0;    // 1024^2

        /// <summary>
        /// Picks the unit from the GiB quotient: 1024 GiB or more prints TB with up to two
        /// decimals, 1 GiB or more prints GB with one decimal, anything smaller prints whole MB.
        /// For example, 500,107,862,016 bytes is about 465.76 GiB and prints "465.8 GB". The
        /// current culture supplies the decimal separator.
        /// </summary>
        public static string Size(double bytes)
        {
            double gb = bytes / GiB;
            if (gb >= 1024) return (gb / 1024).ToString("0.##") + " TB";
            if (gb >= 1) return gb.ToString("0.#") + " GB";
            return (bytes / MiB).ToString("0") + " MB";
        }

        // 메인보드 ACPI 센서로 보이는 온도 범위
        const double AcpiMinC = 0;

        /// <summary>
        /// Each thermal zone reports tenths of a kelvin. A reading of 3032 becomes 303.2 - 273.15 =
        /// 30.05 °C.
        /// </summary>
        public static double AcpiTemp()
        {
            try
            {
                // NaN means "no usable zone yet". It stays NaN when the class returns nothing, and
                // the whole method returns NaN if the query throws.
                double result = double.NaN;
                foreach (ManagementObject t in Wmi(@"root\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                {
                    double c = Num(t, "CurrentTemperature") / 10.0 - 273.15;
                    // Only readings strictly between AcpiMinC and 125 °C are kept, and the hottest
                    // one wins. A missing value reads as -1 from Num, which converts to about -273
                    // °C and is dropped by the lower bound.
                    if (c > AcpiMinC && c < 125 && (double.IsNaN(result) || c > result)) result = c;
                }
                return result;
            }
            catch { return double.NaN; }
        }

        /// <summary>
        /// Below 80 is Ok, 80 up to just under 90 is Warn, 90 and above is Bad. NaN fails both
        /// comparisons and would come out as Bad, which is why Cpu checks for NaN before calling
        /// this.
        /// </summary>
        public static St TempStatus(double c) { return c < 80 ? St.Ok : c < 90 ? St.Warn : St.Bad; }

        // CPU 온도 + 센서 이름 반환
        public static double CpuTemp(out string source)
        {
            // 1) 내장 센서 모듈로 CPU 온도를 직접 읽기
            if (CpuTempSensor.Active)
            {
                // The sources are tried in a fixed order: the built-in sensor module, then the two
                // hardware-monitor WMI namespaces, then the ACPI thermal zone. The first value
                // that is not NaN wins, and source is assigned on every return path.
                double direct = CpuTempSensor.Read();
                if (!double.IsNaN(direct))
                {
                    source = CpuTempSensor.Source;
                    return direct;
                }
            }
            // 2) 외부 하드웨어 모니터가 이미 떠 있는 경우 (WMI 경유)
            foreach (string scope in new[] { @"root\LibreHardwareMonitor", @"root\OpenHardwareMonitor" })
            {
                try
                {
                    // Only temperature sensors whose Identifier contains "cpu" are kept. A
                    // namespace that is absent throws inside the try, and the loop moves on to the
                    // next scope.
                    List<ManagementObject> sensors = Wmi(scope, "SELECT Name, Value, Identifier FROM Sensor WHERE SensorType='Temperature'")
                        .Where(x => Str(x, "Identifier").IndexOf("cpu", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    if (sensors.Count == 0) continue;
                    // A sensor named like a package or Tctl reading is preferred. Without one, the
                    // hottest CPU sensor is used.
                    ManagementObject pkg = sensors.FirstOrDefault(x => Str(x, "Name").IndexOf("Package", StringComparison.OrdinalIgnoreCase) >= 0
                                                                    || Str(x, "Name").IndexOf("Tctl", StringComparison.OrdinalIgnoreCase) >= 0);
                    // Substring(5) removes the leading "root\" and leaves the namespace name as
                    // the source label.
                    source = scope.Substring(5);
                    // If Value cannot be converted the exception is caught below, and the next
                    // namespace, then ACPI, is tried.
                    return pkg != null ? Convert.ToDouble(pkg["Value"]) : sensors.Max(x => Convert.ToDouble(x["Value"]));
                }
                catch { /* 다음 스코프 시도 */ }
            }
            // 3) 메인보드 ACPI 센서는 실제 CPU 온도와 다를 수 있다(신뢰성 낮음)
            double acpi = AcpiTemp();
            // A null source tells Cpu that no reading exists at all. Otherwise the label is
            // AcpiSource, which Cpu shows as less reliable.
            source = double.IsNaN(acpi) ? null : AcpiSource;
            return acpi;
        }

        static List<Row> SystemInfo()
        {
            var rows = new List<Row>();
            // os stays null if the OS query fails. The Str and OsName calls below tolerate that
            // and produce "".
            ManagementObject os = null;
            try { os = Wmi("SELECT Caption, BuildNumber, LastBootUpTime FROM Win32_OperatingSystem").FirstOrDefault(); }
            catch { }
            bool pe = IsWindowsPE;
            // In PE the WMI caption is ignored and OsName goes straight to the registry, because
            // there the caption may be empty or just "Microsoft".
            string caption = OsName(pe ? "" : Str(os, "Caption"));
            if (pe && string.IsNullOrEmpty(caption)) caption = "Windows PE";
            string build = Str(os, "BuildNumber");
            // The build is appended only outside PE, because the PE name from OsName already
            // carries the build in parentheses.
            rows.Add(new Row("시스템", "운영체제", (string.IsNullOrEmpty(caption) ? "운영체제 정보 조회 불가" : caption)
                + (!pe && build.Length > 0 ? " (빌드 " + build + ")" : ""), St.Info));
            rows.Add(new Row("시스템", "컴퓨터 이름", Environment.MachineName, St.Info));
            // Added only when the diskless detector reports that mode, with its reason text.
            if (Diskless.On) rows.Add(new Row("시스템", "디스크 방식", "디스크리스 — " + Diskless.Why + " (트레이로 시작, 점검은 요청할 때만)", St.Info));

            ActiveNetworkIdentity.Snapshot netIds = ActiveNetworkIdentity.Capture();
            // The three outcomes are: snapshot failed, no connected physical adapter, or the MAC
            // list. Splitting and rejoining respaces the list, so "A,B" is shown as "A, B".
            var macRow = new Row("시스템", "활성 MAC 주소", !netIds.Success ? "어댑터 정보를 조회할 수 없음"
                : netIds.Adapters.Count == 0 ? "현재 연결된 물리 어댑터 없음"
                : string.Join(", ", netIds.Macs.Split(new char[] { ',' })), St.Info);
            // Details lists each captured adapter with its kind, MAC and description. A locally
            // administered address is flagged because it may be a randomized one.
            macRow.Details = "현재 연결됨(Up)인 유선/Wi-Fi 어댑터의 MAC 주소입니다. VPN·가상·터널 어댑터는 제외합니다.\r\nPC 고정 ID와 별개인 보조 식별 정보이며 네트워크 전환·랜카드 교체·Wi-Fi 임의 주소 사용 시 달라질 수 있습니다.\r\n\r\n" +
                string.Join("\r\n", netIds.Adapters.Select(a => a.Name + " (" + (a.Kind == "wifi" ? "Wi-Fi" : "유선") + ")  " + a.Mac + (a.LocalAddress ? "  [로컬 관리 주소 — 임의 주소일 수 있음]" : "") + "\r\n  " + a.Description).ToArray());
            rows.Add(macRow);

            // Each hardware query has its own catch, so one failing class costs only its own row.
            // A query that succeeds but returns no object adds no row at all.
            try
            {
                ManagementObject cs = Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem").FirstOrDefault();
                if (cs != null) rows.Add(new Row("시스템", "제조사 / 모델", Str(cs, "Manufacturer") + " / " + Str(cs, "Model"), St.Info));
            }
            catch { rows.Add(new Row("시스템", "제조사 / 모델", "이 환경에서 조회할 수 없음", St.Info)); }

            try
            {
                ManagementObject bb = Wmi("SELECT Manufacturer, Product FROM Win32_BaseBoard").FirstOrDefault();
                if (bb != null) rows.Add(new Row("시스템", "메인보드", Str(bb, "Manufacturer") + " " + Str(bb, "Product"), St.Info));
            }
            catch { rows.Add(new Row("시스템", "메인보드", "이 환경에서 조회할 수 없음", St.Info)); }

            try
            {
                // With a null os the timestamp string is "", the converter throws, and the catch
                // below adds the "cannot query boot time" row.
                DateTime boot = ManagementDateTimeConverter.ToDateTime(Str(os, "LastBootUpTime"));
                TimeSpan up = DateTime.Now - boot;
                // Uptime over 14 days is a Warn. For example, 15 days and 3 hours prints as 15
                // days, 3 hours and is flagged, while 14 days and 23 hours stays Info because
                // TotalDays is still below 15 only past the threshold of 14.
                rows.Add(new Row("시스템", "켜진 시간", string.Format("{0}일 {1}시간 (부팅: {2:yyyy-MM-dd HH:mm})", up.Days, up.Hours, boot), up.TotalDays > 14 ? St.Warn : St.Info));
            }
            catch { rows.Add(new Row("시스템", "켜진 시간", "부팅 시각을 조회할 수 없음", St.Info)); }

            // Non-admin is shown as Warn because disk reliability counters, temperatures and
            // temporary mounting need elevation elsewhere in this class.
            rows.Add(IsAdmin
                ? new Row("시스템", "실행 권한", "관리자 — 모든 항목 점검 가능", St.Ok)
                : new Row("시스템", "실행 권한", "일반 사용자 — 디스크 상세 상태·온도는 확인할 수 없음", St.Warn));

            return rows;
        }

        static List<Row> OsHealth()
        {
            return OsHealthForEnvironment(IsWindowsPE);
        }

        /// <summary>
        /// Takes the PE flag as a parameter so the branch can be chosen without reading the
        /// registry. In PE it returns two Info rows and runs none of the installed-Windows checks.
        /// </summary>
        static List<Row> OsHealthForEnvironment(bool windowsPE)
        {
            var rows = new List<Row>();
            if (windowsPE)
            {
                string caption = OsName("");
                rows.Add(new Row("운영체제", "운영체제", string.IsNullOrEmpty(caption) ? "Windows PE" : caption, St.Info));
                rows.Add(new Row("운영체제", "Windows 상태 점검", "해당 없음 — 설치된 Windows의 지원·정품 인증·업데이트·백신·방화벽·이벤트 로그는 이 환경에서 판정하지 않음", St.Info));
                return rows;
            }

            // names and checks are parallel arrays. RunOsChecks pairs them by index, uses names[i]
            // as the task key and as the fallback row label, so both arrays must keep the same
            // length and order.
            string[] names = { "Windows 지원·업데이트", "정품 인증", "재시작 대기", "백신", "Windows 방화벽", "파일 시스템", "프로그램 충돌", "서비스 오류", "블루스크린 덤프" };
            var checks = new Func<List<Row>>[]
            {
                OsVersionHealth,
                OsLicenseHealth,
                OsRebootHealth,
                OsAntivirusHealth,
                OsFirewallHealth,
                OsFileSystemHealth,
                OsApplicationEvents,
                OsServiceEvents,
                OsDumpHealth
            };
            // 8000 ms is one budget shared by all nine checks, not a limit per check.
            return RunOsChecks(names, checks, 8000);
        }

        /// <summary>
        /// Guards PendingOsChecks, which is static and outlives a single run, so overlapping runs
        /// from different threads see one consistent table.
        /// </summary>
        static readonly object OsCheckLock = new object();
        /// <summary>
        /// Maps a check name to its newest task. A task that is still running from an earlier run
        /// stays here and is picked up again instead of being started a second time.
        /// </summary>
        static readonly Dictionary<string, Task<List<Row>>> PendingOsChecks = new Dictionary<string, Task<List<Row>>>();

        static List<Row> RunOsChecks(string[] names, Func<List<Row>>[] checks, int timeoutMs)
        {
            // Started before the tasks so that the wait budget below also covers the time spent
            // launching them.
            Stopwatch sw = Stopwatch.StartNew();
            var tasks = new Task<List<Row>>[checks.Length];
            lock (OsCheckLock)
            {
                for (int i = 0; i < checks.Length; i++)
                {
                    string name = names[i];
                    Task<List<Row>> task;
                    // A new task starts only when none exists for the name or the previous one has
                    // finished. A hung query from an earlier run is therefore waited on again, not
                    // duplicated.
                    if (!PendingOsChecks.TryGetValue(name, out task) || task.IsCompleted)
                    {
                        Func<List<Row>> check = checks[i];
                        // LongRunning asks the default scheduler for a dedicated thread, so
                        // several blocking WMI or event-log calls do not hold up pool threads.
                        task = Task.Factory.StartNew(() =>
                        {
                            // The task never faults. An empty result or an exception becomes one
                            // Warn row with the check's name, so reading Result later cannot
                            // throw.
                            try
                            {
                                List<Row> result = check();
                                return result.Count > 0 ? result : new List<Row>
                                {
                                    new Row("운영체제", name, "확인 불가 — 조회 결과를 얻지 못함", St.Warn)
                                };
                            }
                            catch (Exception e)
                            {
                                return new List<Row>
                                {
                                    new Row("운영체제", name, "확인 불가 — " + e.Message, St.Warn)
                                };
                            }
                        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        // The table entry changes only when a new task starts. A finished task
                        // stays stored until the next run replaces it.
                        PendingOsChecks[name] = task;
                    }
                    tasks[i] = task;
                }
            }

            var rows = new List<Row>();
            for (int i = 0; i < tasks.Length; i++)
            {
                // The remaining budget shrinks as earlier tasks are awaited. If the first wait
                // takes 3000 ms, the rest share 5000 ms. Once it reaches 0, Wait(0) only collects
                // tasks that have already finished.
                int remaining = Math.Max(0, timeoutMs - (int)sw.ElapsedMilliseconds);
                if (tasks[i].IsCompleted || tasks[i].Wait(remaining))
                {
                    // Rows are added in the order of the names array, not in completion order, so
                    // the section layout is the same on every run.
                    rows.AddRange(tasks[i].Result);
                }
                else
                {
                    // A task that timed out keeps running and stays in PendingOsChecks, so a later
                    // re-check can collect its result without issuing the query again.
                    rows.Add(new Row("운영체제", names[i], "조회 지연 — 운영체제 점검 대기 한도 초과, 다음 항목 진행 (재점검 가능)", St.Warn));
                }
            }
            return rows;
        }

        // --- OS 점검: Windows 버전·업데이트 ---
        static List<Row> OsVersionHealth()
        {
            var rows = new List<Row>();
            // First throws when the class returns nothing. The task wrapper in RunOsChecks turns
            // that into a Warn row for this check.
            ManagementObject os = Wmi("SELECT BuildNumber FROM Win32_OperatingSystem").First();
            int build;
            // A failed parse leaves build at 0, and every support branch below requires build > 0,
            // so only the last-update row can appear.
            int.TryParse(Str(os, "BuildNumber"), out build);
            DateTime? installed = LastUpdateDate();
            // "Recent" means the newest hotfix date is at most 60 days before now.
            bool recentUpdates = installed.HasValue && (DateTime.Now - installed.Value).TotalDays <= 60;

            // Builds below 22000 are treated as Windows 10. They are shown as Info only when an
            // update is both recent and later than the fixed cutoff date, otherwise as Warn.
            if (build > 0 && build < 22000)
            {
                rows.Add(recentUpdates && installed.Value > new DateTime(2025, 11, 1)
                    // Win10는 ESU(연장 보안 업데이트) 기간에도 업데이트를 받으므로 날짜로 구분
                    ? new Row("운영체제", "Windows 지원", "Windows 10 — 기본 지원은 2025-10-14에 끝났지만 최근에도 업데이트가 설치됨 (ESU 연장 보안 업데이트로 보임)", St.Info)
                    : new Row("운영체제", "Windows 지원", "Windows 10 — 2025-10-14 지원 종료. ESU(연장 보안 업데이트)에 가입하지 않았다면 보안 업데이트를 받을 수 없음", St.Warn));
            }
            else if (build > 0 && build < 22631)
            {
                // Builds from 22000 up to but not including 22631 are treated as Windows 11
                // releases out of support. Higher builds are only reported with their number.
                rows.Add(new Row("운영체제", "Windows 지원", "이 Windows 11 버전은 지원이 끝남 — Windows 업데이트에서 최신 버전으로 업데이트 필요", St.Warn));
            }
            else if (build > 0)
            {
                rows.Add(new Row("운영체제", "Windows 지원", "Windows 11 (빌드 " + build + ")", St.Info));
            }

            if (installed.HasValue)
            {
                // Days are truncated to whole days, and more than 60 gives a Warn.
                int days = (int)(DateTime.Now - installed.Value).TotalDays;
                rows.Add(new Row("운영체제", "마지막 업데이트 설치", installed.Value.ToString("yyyy-MM-dd") + " (" + days + "일 전)", days > 60 ? St.Warn : St.Ok));
            }
            return rows;
        }

        // --- OS 점검: 정품 인증 ---
        static List<Row> OsLicenseHealth()
        {
            var rows = new List<Row>();
            try
            {
                // Only licensing products that have a partial product key and match the given
                // ApplicationID are considered.
                List<ManagementObject> lic = Wmi("SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL AND ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f'");
                // The highest LicenseStatus among the matches is used, and -1 when nothing
                // matched.
                long st = lic.Count == 0 ? -1 : lic.Max(x => Num(x, "LicenseStatus"));
                // names is indexed by the status value, and indexes 2 and 3 share one text.
                // Anything outside 0 to 6 prints as "cannot confirm". Only status 1 is Ok, so
                // status 5, for example, prints the sixth text with a Warn.
                string[] names = { "인증 안 됨", "정품 인증됨", "인증 유예 기간", "인증 유예 기간", "정품 확인 필요", "인증 필요 (알림 모드)", "연장 유예 기간" };
                rows.Add(new Row("운영체제", "정품 인증", st >= 0 && st < names.Length ? names[st] : "확인 불가",
                    st == 1 ? St.Ok : St.Warn));
            }
            catch { }
            return rows;
        }

        // --- OS 점검: 재시작 대기 ---
        static List<Row> OsRebootHealth()
        {
            var rows = new List<Row>();
            // 재시작 대기 (업데이트 후 등)
            bool rebootPending = RegKeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending") ||
                                 RegKeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            rows.Add(new Row("운영체제", "재시작 대기", rebootPending ? "업데이트를 마치려면 재시작이 필요함" : "없음", rebootPending ? St.Warn : St.Ok));
            return rows;
        }

        // --- OS 점검: 백신 ---
        static List<Row> OsAntivirusHealth()
        {
            var rows = new List<Row>();
            try
            {
                List<ManagementObject> av = Wmi(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct");
                // A product counts as on when bits 12 to 15 of productState equal 1. For 0x61100,
                // (0x61100 >> 12) & 0xF = 1. A missing state reads as -1, whose nibble is 15, so
                // it counts as off.
                List<ManagementObject> active = av.Where(a => ((Num(a, "productState") >> 12) & 0xF) == 1).ToList();
                if (active.Count == 0)
                    rows.Add(new Row("운영체제", "백신", av.Count == 0 ? "설치된 백신 없음" : "백신이 꺼져 있음 (" + string.Join(", ", av.Select(a => Str(a, "displayName"))) + ")", St.Bad));
                foreach (ManagementObject a in active)
                {
                    // Bits 4 to 7 equal to 0 count as up to date. For 0x61100, (0x61100 >> 4) &
                    // 0xF = 0.
                    bool upToDate = ((Num(a, "productState") >> 4) & 0xF) == 0;
                    rows.Add(new Row("운영체제", "백신", Str(a, "displayName") + " — 켜짐" + (upToDate ? ", 최신" : ", 업데이트 필요"), upToDate ? St.Ok : St.Warn));
                }
            }
            catch { }
            return rows;
        }

        // --- OS 점검: 방화벽 ---
        static List<Row> OsFirewallHealth()
        {
            var rows = new List<Row>();
            List<string> off = new List<string>();
            string[] rootKeys = { "DomainProfile", "StandardProfile", "PublicProfile" };
            string[] labels = { "도메인", "개인", "공용" };
            for (int i = 0; i < rootKeys.Length; i++)
            {
                try
                {
                    // A missing profile key is never added to off, so it counts as enabled.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + rootKeys[i]))
                    {
                        // A missing EnableFirewall value defaults to 1 (on). Only an explicit 0
                        // marks the profile as off.
                        if (k != null && Convert.ToInt32(k.GetValue("EnableFirewall", 1)) == 0) off.Add(labels[i]);
                    }
                }
                catch { }
            }
            rows.Add(new Row("운영체제", "Windows 방화벽", off.Count == 0 ? "켜짐 (모든 네트워크)" : string.Join(", ", off) + " 네트워크에서 꺼져 있음", off.Count == 0 ? St.Ok : St.Warn));
            return rows;
        }

        // --- OS 점검: 파일 시스템 ---
        static List<Row> OsFileSystemHealth()
        {
            var rows = new List<Row>();
            // 파일 시스템 오류가 표시된 볼륨 — chkdsk 필요
            try
            {
                // DriveType=3 limits the check to local fixed volumes. VolumeDirty comes back as a
                // boolean, and Str turns true into "True".
                List<string> dirty = Wmi("SELECT DeviceID, VolumeDirty FROM Win32_LogicalDisk WHERE DriveType=3")
                    .Where(v => Str(v, "VolumeDirty") == "True").Select(v => Str(v, "DeviceID")).ToList();
                rows.Add(dirty.Count == 0 ? new Row("운영체제", "파일 시스템", "오류 표시 없음", St.Ok)
                                          : new Row("운영체제", "파일 시스템", string.Join(", ", dirty) + " 오류 표시됨 — chkdsk로 검사 필요 (다음 부팅 때 자동 검사될 수 있음)", St.Bad));
            }
            catch { }
            return rows;
        }

        // --- OS 점검: 프로그램 충돌 (Application Error / Hang) ---
        static List<Row> OsApplicationEvents()
        {
            return new List<Row>
            {
                GroupedEvents("운영체제", "프로그램 충돌", "Application", FAppCrash, e => FirstText(e, 0), "프로그램이 비정상 종료되거나 응답이 멈춘 기록", 10)
            };
        }

        // --- OS 점검: 서비스 오류 ---
        static List<Row> OsServiceEvents()
        {
            return new List<Row>
            {
                GroupedEvents("운영체제", "서비스 오류", "System", FService, e => FirstText(e, 0), "Windows 서비스가 시작되지 않거나 비정상 종료된 기록", 5)
            };
        }

        // --- OS 점검: 블루스크린 덤프 ---
        static List<Row> OsDumpHealth()
        {
            var rows = new List<Row>();
            try
            {
                DirectoryInfo dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump"));
                // Sorted newest first, so dumps[0] is the latest file both for the summary and for
                // the 30-day test.
                List<FileInfo> dumps = dir.Exists ? dir.GetFiles("*.dmp").OrderByDescending(f => f.LastWriteTime).ToList() : new List<FileInfo>();
                if (dumps.Count == 0)
                {
                    rows.Add(new Row("운영체제", "블루스크린 덤프", "없음", St.Ok));
                }
                else
                {
                    // A dump written within the last 30 days gives a Warn, and older dumps give
                    // Info. Details list every file with its time and size.
                    rows.Add(new Row("운영체제", "블루스크린 덤프", dumps.Count + "개 · 최근 " + dumps[0].LastWriteTime.ToString("yyyy-MM-dd HH:mm"), (DateTime.Now - dumps[0].LastWriteTime).TotalDays <= 30 ? St.Warn : St.Info)
                    {
                        Details = "블루스크린 덤프 파일 (" + dir.FullName + ")\r\nWinDbg·BlueScreenView 같은 도구로 열면 원인 드라이버를 확인할 수 있습니다.\r\n\r\n" +
                            string.Join("\r\n", dumps.Select(f => f.LastWriteTime.ToString("yyyy-MM-dd HH:mm") + "  " + f.Name + "  (" + Size(f.Length) + ")"))
                    });
                }
            }
            catch { }
            return rows;
        }

        // --- 헬퍼 ---
        static DateTime? LastUpdateDate()
        {
            try
            {
                DateTime? best = null;
                // Scans every hotfix record and keeps the latest date it can parse.
                foreach (ManagementObject hf in Wmi("SELECT InstalledOn FROM Win32_QuickFixEngineering"))
                {
                    string s = Str(hf, "InstalledOn");
                    DateTime d;
                    // The invariant culture is tried first, then the current culture. A value
                    // neither can parse is skipped, and an empty or failed query returns null.
                    if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) || DateTime.TryParse(s, out d))
                    {
                        if (best == null || d > best.Value) best = d;
                    }
                }
                return best;
            }
            catch { return null; }
        }

        static bool RegKeyExists(string path)
        {
            // Opens under HKLM in the default view. Any exception, such as access denied, counts
            // as "absent".
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(path)) return k != null; }
            catch { return false; }
        }

        // 이벤트 속성에서 빈 값·%% 코드·숫자만인 값을 건너뛰고 첫 문자열을 꺼낸다 — 프로그램 이름 등
        internal static string FirstText(EventRecord e, int start)
        {
            try
            {
                // Starts at property index start and skips values that are not strings, that are
                // blank, that start with "%%", or that are all digits. With the values "", "%%1",
                // "42", "app.exe" the result is "app.exe".
                foreach (object v in e.Properties.Skip(start).Select(p => p.Value))
                {
                    string s = v as string;
                    if (string.IsNullOrWhiteSpace(s) || s.StartsWith("%%") || s.All(char.IsDigit)) continue;
                    return s.Trim();
                }
            }
            catch { }
            // Returned when no property qualifies or the properties cannot be read, so every
            // record still gets a grouping key.
            return "(알 수 없음)";
        }

        // --- 이벤트 로그: 이벤트 종류별 집계 ---
        static Row GroupedEvents(string g, string item, string log, string filter, Func<EventRecord, string> keyOf,
                                 string meaning, int warnAt)
        {
            var groups = new Dictionary<string, int>();
            var samples = new Dictionary<string, StringBuilder>();
            int total = 0;
            DateTime? newest = null;

            // ReverseDirection returns the newest record first. The first record read sets newest,
            // and the first samples kept for each key are the latest ones.
            var q = new EventLogQuery(log, PathType.LogName, "*[System[" + filter + " and " + Last30Days + "]]") { ReverseDirection = true };
            using (var reader = new EventLogReader(q))
            {
                EventRecord e;
                // Reading stops after 9999 records, so total never goes past that count.
                // Exceptions from the reader are not caught here, so the RunOsChecks wrapper
                // reports them.
                while (total < 9999 && (e = reader.ReadEvent()) != null)
                {
                    using (e)
                    {
                        total++;
                        if (newest == null) newest = e.TimeCreated;
                        string key = keyOf(e);
                        int n;
                        // TryGetValue leaves n at 0 for a new key, so n is the count before this
                        // record.
                        groups.TryGetValue(key, out n);
                        groups[key] = n + 1;

                        StringBuilder sb;
                        if (!samples.TryGetValue(key, out sb)) samples[key] = sb = new StringBuilder();
                        // Because n is the previous count, each key keeps at most five sample
                        // records in its details.
                        if (n < 5) AppendEvent(sb, e, Describe(e));
                    }
                }
            }

            if (total == 0) return new Row(g, item, "없음", St.Ok);

            // Ranked by count in descending order. Keys with equal counts keep their first-seen
            // order, which is newest first because of the reverse read.
            var ranked = groups.OrderByDescending(kv => kv.Value).ToList();
            // The summary names the top three keys and adds a trailing marker when more exist. For
            // 12 records split 7, 3, 1, 1 it lists the 7, 3 and 1 entries and appends the "and
            // others" marker.
            string value = total + "건 · 최근 " + newest.Value.ToString("yyyy-MM-dd HH:mm")
                         + " · " + string.Join(", ", ranked.Take(3).Select(kv => kv.Key + " " + kv.Value + "건")) + (ranked.Count > 3 ? " 외" : "");
            var details = new StringBuilder();
            details.AppendLine(item + " — " + meaning);
            details.AppendLine("최근 30일 " + total + "건 (항목마다 최근 5건까지 표시, 최신순)");
            foreach (var kv in ranked)
            {
                details.AppendLine();
                details.AppendLine("■ " + kv.Key + " — " + kv.Value + "건");
                details.Append(samples[kv.Key]);
            }
            // At or above warnAt the row is Warn, otherwise Info. Any record at all keeps it from
            // being Ok.
            return new Row(g, item, value, total >= warnAt ? St.Warn : St.Info) { Details = details.ToString() };
        }

        static List<Row> Cpu()
        {
            var rows = new List<Row>();
            // Each processor object adds its own set of rows, so a system with two sockets shows
            // two models, core counts and clocks.
            List<ManagementObject> procs = Wmi("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, LoadPercentage FROM Win32_Processor");
            foreach (ManagementObject p in procs)
            {
                rows.Add(new Row("CPU", "모델", Str(p, "Name"), St.Info));
                rows.Add(new Row("CPU", "코어 / 스레드", Num(p, "NumberOfCores") + "코어 / " + Num(p, "NumberOfLogicalProcessors") + "스레드", St.Info));
                // MaxClockSpeed is in MHz. 3600 prints as "3.60 GHz".
                rows.Add(new Row("CPU", "기본 클럭", (Num(p, "MaxClockSpeed") / 1000.0).ToString("0.00") + " GHz", St.Info));
                long load = Num(p, "LoadPercentage");
                // A missing load reads as -1 and is skipped. 90% or more gives a Warn.
                if (load >= 0) rows.Add(new Row("CPU", "현재 사용률", load + "%", load >= 90 ? St.Warn : St.Ok));
            }
            Row micro = CpuInfo.MicrocodeRow("CPU");
            if (micro != null) rows.Add(micro);
            Row plan = CpuInfo.PowerPlanRow("CPU");
            if (plan != null) rows.Add(plan);
            string tempSrc;
            // Called after the per-processor rows, so one temperature row follows all processors.
            double temp = CpuTemp(out tempSrc);
            // A reason from the sensor module takes priority. Without one, the text explains how
            // an elevated CPU load test would enable direct readings.
            string reason = CpuTempSensor.Why != null
                ? "실제 CPU 온도 측정 불가: " + CpuTempSensor.Why
                : "CPU 부하 테스트를 관리자 권한으로 하면 LibreHardwareMonitor·PawnIO 드라이버를 자동으로 받아 실제 CPU 온도를 읽음";
            // No reading gives an Info row. An ACPI reading is labelled as board-level and may
            // differ from the core temperature. A direct or WMI-monitor reading names its source.
            // Both readings go through TempStatus.
            if (double.IsNaN(temp))
                rows.Add(new Row("CPU", "온도", "측정 불가 — " + reason, St.Info));
            else if (tempSrc == AcpiSource)
                rows.Add(new Row("CPU", "온도 (메인보드 ACPI 센서)", temp.ToString("0") + " °C — 실제 CPU 코어 온도와 다를 수 있음 (" + reason + ")", TempStatus(temp)));
            else
                rows.Add(new Row("CPU", "CPU 온도", temp.ToString("0") + " °C (" + tempSrc + ")", TempStatus(temp)));
            return rows;
        }

        static List<Row> Memory()
        {
            var rows = new List<Row>();
            // First throws on an empty result, and the exception reaches Safe. Both values are in
            // KiB, so they are multiplied by 1024 to get bytes.
            ManagementObject os = Wmi("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem").First();
            double total = Num(os, "TotalVisibleMemorySize") * 1024.0;
            double free = Num(os, "FreePhysicalMemory") * 1024.0;

            List<ManagementObject> modules = Wmi("SELECT DeviceLocator, Capacity, Manufacturer, PartNumber, Speed, ConfiguredClockSpeed FROM Win32_PhysicalMemory");
            // Missing capacities read as -1 and are clamped to 0. When the total of installed
            // modules is 0, the visible memory total is shown in its place.
            double installed = modules.Sum(m => (double)Math.Max(0, Num(m, "Capacity")));
            rows.Add(new Row("메모리", "설치 용량", Size(installed > 0 ? installed : total) + " (Windows 사용 가능 " + Size(total) + ")", St.Info));

            // For example, 16 GiB total with 4 GiB free gives 75%, which is Ok. 85% or more is
            // Warn, and 95% or more is Bad.
            int pct = (int)Math.Round((total - free) * 100.0 / total);
            rows.Add(new Row("메모리", "현재 사용량", string.Format("{0}% ({1} / {2})", pct, Size(total - free), Size(total)),
                pct >= 95 ? St.Bad : pct >= 85 ? St.Warn : St.Ok));

            ManagementObject arr = Wmi("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray").FirstOrDefault();
            long slots = arr == null ? -1 : Num(arr, "MemoryDevices");
            // The slot row appears only when the array reports a positive slot count.
            if (slots > 0) rows.Add(new Row("메모리", "슬롯", modules.Count + " / " + slots + " 사용", St.Info));

            // 속도가 다른 모듈이 섞여 있으면 경고
            var speeds = new HashSet<long>();
            foreach (ManagementObject mm in modules)
            {
                // The configured clock is preferred, and the rated Speed is used when it is
                // missing or zero. Only positive values go into the speed set.
                long s = Num(mm, "ConfiguredClockSpeed");
                if (s <= 0) s = Num(mm, "Speed");
                if (s > 0) speeds.Add(s);
                string mod = Size(Num(mm, "Capacity")) + "  " + Str(mm, "Manufacturer") + " " + Str(mm, "PartNumber") + (s > 0 ? "  " + s + " MHz" : "");
                rows.Add(new Row("메모리", "  " + Str(mm, "DeviceLocator"), mod, St.Info));
            }
            // More than one distinct positive speed among the modules gives a Warn. Modules with
            // no speed value do not take part.
            if (speeds.Count > 1)
                rows.Add(new Row("메모리", "속도 차이", "모듈마다 속도가 다름 — 가장 느린 속도로 맞춰 동작", St.Warn));
            return rows;
        }

        static List<Row> Gpu()
        {
            var rows = new List<Row>();
            // Three lookup sources keyed by adapter name are gathered once: registry data per
            // DriverDesc, snapshots from nvidia-smi, and KMT snapshots. Each video controller then
            // draws from them.
            Dictionary<string, GpuReg> reg = GpuRegistry();
            List<GpuSensors.Snapshot> nvidiaSnaps = GpuSensors.Nvidia();
            List<GpuSensors.Snapshot> kmtSnaps = GpuSensors.Kmt();
            foreach (ManagementObject v in Wmi("SELECT Name, DriverVersion, DriverDate, ConfigManagerErrorCode, AdapterRAM, PNPDeviceID, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController"))
            {
                string name = Str(v, "Name");
                string pnpId = Str(v, "PNPDeviceID");
                long err = Num(v, "ConfigManagerErrorCode");
                bool basic = name.IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("기본 디스플레이", StringComparison.OrdinalIgnoreCase) >= 0;
                // A positive ConfigManagerErrorCode is Bad. A basic-display driver is a Warn. A
                // missing code reads as -1 and counts as no error.
                St st = err > 0 ? St.Bad : basic ? St.Warn : St.Ok;
                string state = err > 0 ? "장치 오류 (코드 " + err + ")" : basic ? "기본 드라이버 사용 중 — 그래픽 드라이버 설치 필요" : "정상 작동";
                rows.Add(new Row("그래픽카드", name, state, st));
                // gr stays null when the registry has no entry under exactly this name, and every
                // later use checks for null.
                GpuReg gr; reg.TryGetValue(name, out gr);
                // The vendor label comes from the VEN_ id in the PNP device ID. Unknown vendors
                // leave it empty and add nothing to the meta list.
                string vendor = pnpId.Contains("VEN_10DE") ? "NVIDIA" : pnpId.Contains("VEN_1002") ? "AMD" : pnpId.Contains("VEN_8086") ? "Intel" : "";
                // Captures the four-hex-digit vendor and device IDs, which are shown as
                // "VVVV:DDDD".
                Match ids = Regex.Match(pnpId, "VEN_([0-9A-F]{4})&DEV_([0-9A-F]{4})");
                var meta = new List<string>();
                if (vendor.Length > 0) meta.Add(vendor);
                // The registry chip type is added only when it adds information, meaning it is
                // present and differs from the adapter name.
                if (gr != null && !string.IsNullOrEmpty(gr.Chip) && gr.Chip != name) meta.Add(gr.Chip);
                if (ids.Success) meta.Add("장치 ID " + ids.Groups[1].Value + ":" + ids.Groups[2].Value);
                if (meta.Count > 0) rows.Add(new Row("그래픽카드", "  제조사 / 칩", string.Join(" · ", meta), St.Info));
                // Snapshots are matched by exact name, and the nvidia-smi list is searched before
                // the KMT list.
                GpuSensors.Snapshot snap = nvidiaSnaps.FirstOrDefault(x => x.Name == name) ?? kmtSnaps.FirstOrDefault(x => x.Name == name);
                // Only an nvidia-smi snapshot is trusted for VBIOS, memory use, PCIe generation
                // and BAR1. KMT snapshots contribute only their sensor rows and memory clock.
                bool real = snap != null && snap.Source == "nvidia-smi";
                if (real && !string.IsNullOrEmpty(snap.VBios)) rows.Add(new Row("그래픽카드", "  VBIOS", snap.VBios, St.Info));
                else if (gr != null && !string.IsNullOrEmpty(gr.Bios)) rows.Add(new Row("그래픽카드", "  VBIOS", gr.Bios, St.Info));
                // 레지스트리의 전용 메모리 값을 먼저 쓰고, 없으면 WMI AdapterRAM
                long memBytes = gr != null && gr.Memory > 0 ? gr.Memory : Num(v, "AdapterRAM");
                string vram = memBytes > 0 ? Size(memBytes) : "";
                // A live total and used amount from nvidia-smi replace the static size. The values
                // are in MiB, so they are multiplied by MiB before Size.
                if (real && snap.MemUsedMB >= 0 && snap.MemTotalMB > 0) vram = Size(snap.MemTotalMB * MiB) + " (사용 중 " + Size(snap.MemUsedMB * MiB) + ")";
                if (snap != null && snap.MemClockMaxMHz > 0)
                    vram += " · 메모리 클럭 최대 " + snap.MemClockMaxMHz.ToString("N0") + " MHz";
                if (vram.Length > 0) rows.Add(new Row("그래픽카드", "  전용 메모리", vram, St.Info));

                string drvDate = "";
                string raw = Str(v, "DriverDate");
                // Only a raw date of at least eight characters is converted. A conversion failure
                // leaves the driver row without a date. The age note is skipped for the basic
                // display driver.
                if (raw.Length >= 8)
                {
                    try { DateTime d = ManagementDateTimeConverter.ToDateTime(raw); drvDate = " (" + d.ToString("yyyy-MM-dd") + ")" + (basic ? "" : GpuJudge.DriverAgeNote(d, DateTime.Now) ?? ""); }
                    catch { }
                }
                rows.Add(new Row("그래픽카드", "  드라이버", Str(v, "DriverVersion") + drvDate, St.Info));

                long hres = Num(v, "CurrentHorizontalResolution");
                long vres = Num(v, "CurrentVerticalResolution");
                long hz = Num(v, "CurrentRefreshRate");
                // The resolution row needs a positive horizontal value. The refresh rate is
                // appended only when positive.
                if (hres > 0) rows.Add(new Row("그래픽카드", "  해상도", hres + " × " + vres + (hz > 0 ? " @ " + hz + " Hz" : ""), St.Info));

                // The board ceiling is the smaller of the host and GPU maximum generations, or the
                // host maximum when the GPU's own is unknown. Without a trusted snapshot it is -1,
                // which disables the board-limit path in LinkJudge.
                int pcieMax = real && snap.PcieGenHostMax > 0
                    ? (snap.PcieGenMax > 0 ? Math.Min(snap.PcieGenHostMax, snap.PcieGenMax) : snap.PcieGenHostMax)
                    : -1;
                // PciLink returns null for devices that are not PCI or have an unknown width, and
                // then no bus row is added.
                Row bus = PciLink("그래픽카드", pnpId, pcieMax, real ? snap.PcieGen : -1, real ? snap.PcieWidth : -1);
                if (bus != null)
                {
                    if (real && snap.PcieGen > 0)
                    {
                        // The live generation and width are appended to the value text. The row
                        // status from LinkJudge has already taken them into account.
                        bus.Value += " · 실시간 Gen" + snap.PcieGen + " x" + snap.PcieWidth + " (쉴 때는 절전으로 낮아지는 게 정상)";
                    }
                    rows.Add(bus);
                }

                // KMT and nvidia-smi snapshots both add sensor rows through the shared helper.
                if (snap != null) rows.AddRange(GpuSensorRows("그래픽카드", snap));

                // Resizable BAR — BAR1 이 VRAM 전체를 덮으면 켜진 것
                if (real && snap.Bar1MB > 0 && snap.MemTotalMB > 0)
                {
                    // BAR1 at least as large as total VRAM means on. With 8192 MB of VRAM, a BAR1
                    // of 256 MB shows off and a BAR1 of 8192 MB shows on.
                    bool on = snap.Bar1MB >= snap.MemTotalMB;
                    rows.Add(new Row("그래픽카드", "  Resizable BAR", on ? "켜짐 (BAR1 " + Size(snap.Bar1MB * MiB) + ")" : "꺼짐 (BAR1 " + snap.Bar1MB + " MB) — 켜면 일부 게임 성능이 좋아질 수 있음: BIOS에서 Above 4G Decoding·Re-Size BAR 켜기", St.Info));
                }
            }
            return rows;
        }

        // NVML/KMT 스냅샷 → 온도·전력·사용률·클럭·P-state·팬 행 (GPU·안정성 화면이 공유)
        public static List<Row> GpuSensorRows(string g, GpuSensors.Snapshot s)
        {
            var rows = new List<Row>();
            // Each reading is optional. NaN or negative fields are left out, so a sparse snapshot
            // simply gives fewer rows.
            if (!double.IsNaN(s.TempC))
                rows.Add(new Row(g, "  온도", s.TempC.ToString("0") + " °C (" + s.Source + ")", GpuSensors.TempStatus(s.TempC)));
            var pwr = new List<string>();
            // Measured watts are preferred, with the limit appended when known. Only when watts
            // are missing is the percent-of-max value used.
            if (!double.IsNaN(s.PowerW)) pwr.Add(s.PowerW.ToString("0") + " W" + (!double.IsNaN(s.PowerLimitW) ? " / 한도 " + s.PowerLimitW.ToString("0") + " W" : ""));
            else if (!double.IsNaN(s.PowerPct)) pwr.Add("최대의 " + s.PowerPct.ToString("0") + "%");
            if (s.Util >= 0) pwr.Add("사용률 " + s.Util + "%");
            // A fan percent of 0, or an unknown percent together with 0 RPM, is shown as stopped.
            // Otherwise the percent is preferred over RPM.
            if (s.FanPct == 0 || (s.FanPct < 0 && s.FanRpm == 0)) pwr.Add("팬 정지 (저온 무소음 모드)");
            else if (s.FanPct > 0) pwr.Add("팬 " + s.FanPct + "%");
            else if (s.FanRpm > 0) pwr.Add("팬 " + s.FanRpm.ToString("N0") + " RPM");
            if (pwr.Count > 0) rows.Add(new Row(g, "  전력 / 사용률 / 팬", string.Join(" · ", pwr), St.Info));
            // The clock row needs a current core clock above zero. The other three clocks are
            // printed as given, and the P-state is appended when present.
            if (s.ClockGr > 0)
                rows.Add(new Row(g, "  클럭 (현재 / 최대)", "코어 " + s.ClockGr.ToString("N0") + " / " + s.ClockGrMax.ToString("N0") + " MHz · 메모리 "
                    + s.ClockMem.ToString("N0") + " / " + s.ClockMemMax.ToString("N0") + " MHz"
                    + (s.PState != null ? " · 상태 " + s.PState : ""), St.Info));
            return rows;
        }

        // PCIe 연결 상태 판정 (순수 함수) — 속도(Gen)는 절전 때 내려가는 게 정상이지만 폭(x16→x4 등)은 정상 동작에서 바뀌지 않고 부팅 때 정해진다.
        // boardGen 은 nvidia-smi 의 PCIeLinkGenMax (GPU↔CPU 경로의 최대). 지원 구간 밖이면 장착 불량·슬롯 문제를 의심할 수 있어 경고한다.
        // liveGen·liveWidth 는 실시간 값.
        internal static St LinkJudge(long cs, long cw, long ms, long mw, long ps, long pw, int boardGen, int liveGen, int liveWidth, out string note)
        {
            // cs and cw are the speed and width Windows recorded, ms and mw are the card's
            // maximums, and ps and pw are the parent slot's maximums (0 or less when unknown). The
            // width ceiling is the smaller of card and slot.
            long wMax = pw > 0 ? Math.Min(mw, pw) : mw;
            long sMax = ps > 0 ? Math.Min(ms, ps) : ms;
            // The board generation from nvidia-smi is used only when the slot speed is unknown and
            // the card's maximum is known. It then caps the speed ceiling.
            bool boardLimit = ps <= 0 && boardGen > 0 && ms > 0;
            if (boardLimit) sMax = Math.Min(ms, boardGen);
            // The higher of the recorded and live values is used, so a stale low Windows record
            // does not hide a link the live value shows at full width.
            long curGen = Math.Max(cs, liveGen);
            long curWidth = Math.Max(cw, liveWidth);
            bool liveWins = liveWidth > cw;
            St st = St.Ok;
            // The default note is the "connected at full speed and width" text. It switches to the
            // board-limit text when the board caps below the card and the link reaches that cap.
            note = boardLimit && boardGen < ms && curGen >= sMax
                ? "정상 — 메인보드가 " + Gen(boardGen) + "까지만 지원해 그래픽카드 최대보다 낮은 것"
                : "정상 — 최대 속도·폭으로 연결됨";
            // When the live width exceeds the recorded width and meets the ceiling, the note
            // explains why Windows still shows the older width.
            if (liveWins && curWidth >= wMax) note += " (Windows 기록 x" + cw + "는 재장착 전 값 — 빠른 시작으로 켜면 갱신되지 않음, 다시 시작하면 맞춰짐)";
            // The width check comes before speed and gives the only Warn here. For cw 4, mw 16, pw
            // 16 the ceiling is 16, so the link is reported as narrow.
            if (curWidth < wMax)
            {
                // 연결 폭이 최대보다 좁은 건 메인보드·슬롯·케이블 문제일 수 있음
                st = St.Warn;
                note = "연결 폭이 x" + wMax + "가 아닌 x" + curWidth + "로 좁음 — 그래픽카드가 덜 꽂혔거나 슬롯·라이저 케이블 문제일 수 있음"
                     + (pw > 0 ? "" : " (메인보드 슬롯 자체가 x" + curWidth + "로 배선된 경우는 정상)");
            }
            else if (curGen > 0 && curGen < sMax)
            {
                // 속도는 절전으로 낮아질 수 있으니 원인 단정 없이 안내
                st = St.Info;
                note = "폭은 정상, 지금 속도 " + Gen(curGen) + "는 최대 " + Gen(sMax) + "보다 낮음 — 쉴 때는 절전으로 속도가 낮아지는 게 정상이라 이것만으로는 문제 아님. 부하 중 속도는 그래픽카드 테스트의 「부하 중 PCIe 연결」에서 확인"
                     + (boardLimit ? "" : " (메인보드·CPU가 " + Gen(curGen) + "까지만 지원해도 정상)");
            }
            return st;
        }

        // GPU 의 PCIe 연결 (Windows 가 기록한 장착 시점 속도·폭 + 메인보드 지원 최대)
        static Row PciLink(string g, string pnpId, int boardGen = -1, int liveGen = -1, int liveWidth = -1)
        {
            // Only device IDs starting with PCI\ can carry link properties. For others no row is
            // produced.
            if (!pnpId.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)) return null;
            var props = DeviceProps(pnpId, "DEVPKEY_PciDevice_CurrentLinkSpeed", "DEVPKEY_PciDevice_CurrentLinkWidth",
                                    "DEVPKEY_PciDevice_MaxLinkSpeed", "DEVPKEY_PciDevice_MaxLinkWidth", "DEVPKEY_Device_Parent");
            long cs = PropNum(props, "DEVPKEY_PciDevice_CurrentLinkSpeed");
            long cw = PropNum(props, "DEVPKEY_PciDevice_CurrentLinkWidth");
            long ms = PropNum(props, "DEVPKEY_PciDevice_MaxLinkSpeed");
            long mw = PropNum(props, "DEVPKEY_PciDevice_MaxLinkWidth");
            // Both widths must be known. Without them the link cannot be judged and null is
            // returned.
            if (cw <= 0 || mw <= 0) return null;
            long ps = -1, pw = -1;
            object parent;
            // The parent device's maximum link is taken as the slot's limit. When the parent
            // cannot be read, ps and pw stay -1.
            if (props.TryGetValue("DEVPKEY_Device_Parent", out parent))
            {
                var pp = DeviceProps(parent.ToString(), "DEVPKEY_PciDevice_MaxLinkSpeed", "DEVPKEY_PciDevice_MaxLinkWidth");
                ps = PropNum(pp, "DEVPKEY_PciDevice_MaxLinkSpeed");
                pw = PropNum(pp, "DEVPKEY_PciDevice_MaxLinkWidth");
            }
            // Must use the same rule as LinkJudge so the "board max" part of the value text and
            // the judgement note agree.
            bool boardLimit = ps <= 0 && boardGen > 0 && ms > 0;
            string value = "PCIe " + Gen(cs) + " x" + cw + " · 그래픽카드 최대 " + Gen(ms) + " x" + mw
                         + (pw > 0 ? " · 슬롯 최대 " + Gen(ps) + " x" + pw : "")
                         + (boardLimit ? " · 메인보드 최대 " + Gen(boardGen) : "");
            string note;
            St st = LinkJudge(cs, cw, ms, mw, ps, pw, boardGen, liveGen, liveWidth, out note);
            return new Row(g, "  버스 인터페이스", value + " · " + note, st)
            {
                Details = "그래픽카드 PCIe 연결 상태\r\n\r\n"
                    + "현재 연결: " + Gen(cs) + " x" + cw + "\r\n"
                    + "그래픽카드 최대: " + Gen(ms) + " x" + mw + "\r\n"
                    + "슬롯 최대: " + (pw > 0 ? Gen(ps) + " x" + pw : "알 수 없음 (CPU 직결 슬롯은 보통 표시되지 않음)") + "\r\n"
                    + (boardLimit ? "메인보드 최대: " + Gen(boardGen) + " (nvidia-smi — 이 구성에서 가능한 최대)\r\n" : "")
                    + (liveGen > 0 ? "실시간 속도: Gen" + liveGen + (liveWidth > 0 ? " x" + liveWidth : "") + " (쉴 때는 절전으로 낮아짐)\r\n" : "")
                    + "\r\n판정: " + note + "\r\n"
                    + "\r\n참고\r\n"
                    + "· 폭(x16, x8 등)은 부팅 때 정해지며, 최대보다 좁으면 대부분 장착 불량·슬롯 이물질·라이저 케이블 문제입니다.\r\n"
                    + "· Windows가 기록한 값은 빠른 시작(종료 후 켜기)에서는 새로 읽지 않습니다 — 재장착 뒤에는 「다시 시작」으로 켜야 맞춰집니다. 실시간 값이 있으면 그 값도 함께 봅니다.\r\n"
                    + "· 메인보드의 두 번째 x16 모양 슬롯은 실제로는 x4로 연결되는 경우가 많습니다 — 첫 번째(CPU 쪽) 슬롯에 꽂혀 있는지 확인하세요.\r\n"
                    + "· 속도(Gen)는 메인보드·CPU 세대 중 낮은 쪽으로 맞춰집니다. 예: Gen4 그래픽카드를 Gen3 메인보드에 꽂으면 Gen3이 정상입니다.\r\n"
                    + "· 속도(Gen)는 쉴 때 절전으로 낮아졌다가 부하가 걸리면 올라갑니다 — 그래서 기본 점검에서는 속도를 참고로만 보고, 그래픽카드 테스트의 「부하 중 PCIe 연결」로 판정합니다."
            };
        }

        static string Gen(long speed)
        {
            // Generations 1 to 6 are printed with their transfer rate. Higher numbers print as
            // plain "GenN", and 0 or below prints "unknown".
            switch (speed) { case 1: return "Gen1 (2.5 GT/s)"; case 2: return "Gen2 (5 GT/s)"; case 3: return "Gen3 (8 GT/s)"; case 4: return "Gen4 (16 GT/s)"; case 5: return "Gen5 (32 GT/s)"; case 6: return "Gen6 (64 GT/s)"; }
            return speed <= 0 ? "알 수 없음" : "Gen" + speed;
        }

        static Dictionary<string, object> DeviceProps(string instanceId, params string[] keys)
        {
            var result = new Dictionary<string, object>();
            try
            {
                // Backslashes and single quotes are escaped so the instance ID fits inside a WQL
                // string literal.
                List<ManagementObject> found = Wmi(@"SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID='" + instanceId.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
                if (found.Count == 0) return result;
                using (ManagementObject pnp = found[0])
                {
                    // Calls GetDeviceProperties on the PnP entity with the requested key names and
                    // reads back an array of property objects.
                    ManagementBaseObject args = pnp.GetMethodParameters("GetDeviceProperties");
                    args["devicePropertyKeys"] = keys;
                    ManagementBaseObject outArgs = pnp.InvokeMethod("GetDeviceProperties", args, null);
                    ManagementBaseObject[] props = outArgs["deviceProperties"] as ManagementBaseObject[];
                    if (props != null)
                        foreach (ManagementBaseObject p in props)
                        {
                            string key = p["KeyName"] as string;
                            object data = null;
                            try { data = p["Data"]; } catch { }
                            // Only keys with a name and non-null Data are kept. Any failure leaves
                            // the dictionary empty or partial, so PropNum returns -1 for whatever
                            // is missing.
                            if (key != null && data != null) result[key] = data;
                        }
                }
            }
            catch { }
            return result;
        }

        static long PropNum(Dictionary<string, object> p, string key)
        {
            object v;
            // -1 means absent or not convertible, the same convention Num uses for WMI values.
            if (!p.TryGetValue(key, out v)) return -1;
            try { return Convert.ToInt64(v); } catch { return -1; }
        }

        public static long GpuDedicatedBytes(string name)
        {
            try
            {
                GpuReg g;
                // Returns 0 for a null name, an unknown name, or a registry failure, so callers
                // test for > 0. Each call reads the registry again.
                return name != null && GpuRegistry().TryGetValue(name, out g) ? g.Memory : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Memory is in bytes, 0 when unknown. Bios and Chip may be null.
        /// </summary>
        class GpuReg { public long Memory; public string Bios; public string Chip; }

        static string RegText(object v)
        {
            // Strings and UTF-16 byte arrays are both trimmed of NUL and space characters, and any
            // other value type gives null.
            if (v is string) return ((string)v).Trim(new char[] { '\0', ' ' });
            if (v is byte[]) return Encoding.Unicode.GetString((byte[])v).Trim(new char[] { '\0', ' ' });
            return null;
        }

        // 그래픽 어댑터 레지스트리 — DriverDesc 이름별 메모리·VBIOS·칩
        static Dictionary<string, GpuReg> GpuRegistry()
        {
            // Name lookups ignore case, so a WMI name that differs from DriverDesc only in case
            // still finds its entry.
            var map = new Dictionary<string, GpuReg>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (cls == null) return map;
                    // Each numbered subkey of the class key is one adapter instance. A subkey that
                    // cannot be opened, or has no DriverDesc, is skipped.
                    foreach (string sub in cls.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey k = cls.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                string name = k.GetValue("DriverDesc") as string;
                                if (name == null) continue;
                                // The 64-bit size value is preferred, and the 32-bit one is read
                                // only when it is absent.
                                object mem = k.GetValue("HardwareInformation.qwMemorySize") ?? k.GetValue("HardwareInformation.MemorySize");
                                long bytes = 0;
                                // A DWORD arrives as a signed int and is reinterpreted as
                                // unsigned, so -2147483648 becomes 2147483648 bytes (2 GiB). A
                                // binary value uses its first four bytes as an unsigned integer.
                                if (mem is long) bytes = (long)mem;
                                else if (mem is int) bytes = (uint)(int)mem;
                                else if (mem is byte[] && ((byte[])mem).Length >= 4) bytes = BitConverter.ToUInt32((byte[])mem, 0);
                                // 같은 DriverDesc 가 여러 개면 먼저 나온 항목을 쓴다
                                if (map.ContainsKey(name)) continue;
                                string bios = RegText(k.GetValue("HardwareInformation.BiosString"));
                                if (bios != null && bios.StartsWith("Version")) bios = bios.Substring(7); // "Version 95.03.A3.00.9C" → 95.03.A3.00.9C
                                map[name] = new GpuReg { Memory = bytes, Bios = bios,
                                                         Chip = RegText(k.GetValue("HardwareInformation.ChipType")) };
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return map;
        }

        // 저장장치를 PhysicalDrive 기준으로 조회 — 온도·수명·불량 섹터까지 (Windows 10/11)
        static List<Row> Storage()
        {
            var rows = new List<Row>();
            List<ManagementObject> disks = null;
            // disks stays null when the storage namespace cannot be queried. Storage then falls
            // back to the basic disk class and produces no per-disk detail rows.
            try { disks = Wmi(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_PhysicalDisk"); }
            catch { }

            // 드라이브 문자 → 디스크 이름 (드라이브별 용량 행에 덧붙임)
            var diskNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (disks == null)
            {
                // 상세 정보 WMI를 쓸 수 없으면 기본 정보만
                foreach (ManagementObject d in Wmi("SELECT Model, Size, Status FROM Win32_DiskDrive"))
                {
                    string st = Str(d, "Status");
                    // Only a status of exactly "OK" is Ok, and every other text is a Warn.
                    rows.Add(new Row("저장장치", Str(d, "Model"), Size(Num(d, "Size")) + " · 상태 " + st, st == "OK" ? St.Ok : St.Warn));
                }
            }
            else
            {
                // 디스크 번호 → 드라이브 문자 (마운트된 것만)
                var letters = DiskLetters();
                foreach (ManagementObject d in disks)
                {
                    List<string> ls;
                    // Fills the letter-to-name map used by the drive capacity rows at the end of
                    // this method.
                    if (letters.TryGetValue(Str(d, "DeviceId"), out ls))
                        foreach (string l in ls) diskNames[l] = Str(d, "FriendlyName");
                }

                // 복구 카운터는 MSFT_StorageReliabilityCounter의 디스크 번호 기준으로 디스크에 연결한다.
                var counters = new Dictionary<string, ManagementBaseObject>();
                try
                {
                    // Counters are keyed by their DeviceId. If several counters share one, the
                    // last one read is kept.
                    foreach (ManagementObject c in Wmi(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_StorageReliabilityCounter"))
                        counters[Str(c, "DeviceId")] = c;
                }
                catch { }

                // 디스크마다 최근 30일 Windows 디스크 오류 건수
                var diskErrors = DiskErrorCounts();
                // Sorted as strings, so disk "10" sorts before disk "2".
                foreach (ManagementObject d in disks.OrderBy(x => Str(x, "DeviceId")))
                {
                    long mediaType = Num(d, "MediaType");
                    long bus = Num(d, "BusType");
                    long healthStatus = Num(d, "HealthStatus");
                    // MediaType 4 is shown as SSD and 3 as HDD, and any other value as a generic
                    // disk.
                    string kind = mediaType == 4 ? "SSD" : mediaType == 3 ? "HDD" : "디스크";
                    string kindText = kind + " · " + BusName(bus) + " · " + Size(Num(d, "Size"));
                    ManagementBaseObject rel = null;
                    // When the bulk counter list has no entry for this disk, the related counter
                    // object is looked up directly. Failures leave rel null.
                    if (!counters.TryGetValue(Str(d, "DeviceId"), out rel))
                    {
                        // 목록에 없으면 디스크의 관련 항목으로 다시 찾는다
                        try { rel = d.GetRelated("MSFT_StorageReliabilityCounter").Cast<ManagementBaseObject>().FirstOrDefault(); } catch { }
                    }
                    int ioErrors; diskErrors.TryGetValue(Str(d, "DeviceId"), out ioErrors);
                    // Built from health status, media type and the event-log count. The
                    // reliability fields are filled only when a counter exists, so they otherwise
                    // keep their defaults in the signals object.
                    var sig = new DiskSignals
                    {
                        IsSsd = mediaType == 4,
                        Health = healthStatus,
                        IoErrors = ioErrors
                    };
                    if (rel != null)
                    {
                        sig.Wear = Num(rel, "Wear");
                        sig.UncorrRead = Num(rel, "ReadErrorsUncorrected");
                        sig.UncorrWrite = Num(rel, "WriteErrorsUncorrected");
                        sig.TempC = Num(rel, "Temperature");
                    }
                    DiskVerdict jud = EvaluateDisk(sig);
                    // A healthy disk just shows the word for normal. Any other status shows the
                    // verdict's full conclusion.
                    string conclusion = jud.Status == St.Ok ? "정상" : jud.Conclusion;
                    string lettersText = LettersText(letters, Str(d, "DeviceId"));
                    rows.Add(new Row("저장장치", "디스크 " + Str(d, "DeviceId") + " · " + Str(d, "FriendlyName")
                        + (lettersText != null ? " (" + lettersText + ")" : ""), kindText + " · " + conclusion + (lettersText == null ? " · 마운트 안 됨" : ""), jud.Status));
                    // An unmounted disk gets an extra row, with its partition sizes when they can
                    // be read.
                    if (lettersText == null)
                    {
                        // 문자가 없어도 파티션이 있을 수 있다
                        string part = PartitionText(Str(d, "DeviceId"));
                        rows.Add(new Row("저장장치", "  연결 상태", "드라이브 문자 없음 — 마운트 안 됨" + (part != null ? " · " + part : "") + " (저장장치 테스트로 검사 가능)", St.Info));
                    }
                    // The suitability and reason rows appear only for Warn or Bad disks. Healthy
                    // disks show just the summary row and their counters.
                    if (jud.Status != St.Ok)
                    {
                        rows.Add(new Row("저장장치", "  권장 용도", jud.Suitability, jud.SuitStatus));
                        if (jud.Reasons.Count > 0) rows.Add(new Row("저장장치", "  판정 근거", string.Join(", ", jud.Reasons) + (ioErrors > 0 ? " · '최근 30일 오류 기록'과 저장장치 테스트로 확인 권장" : ""), jud.Status));
                    }
                    // Without a counter, no temperature, wear, error or hour rows can follow. The
                    // admin hint is shown only when the process is not elevated.
                    if (rel == null)
                    {
                        if (!IsAdmin) rows.Add(new Row("저장장치", "  상세 상태", "관리자 권한으로 실행하면 온도·수명을 확인할 수 있음", St.Info));
                        continue;
                    }
                    long temp = Num(rel, "Temperature");
                    // 60 and 70 °C are the same Warn and Bad thresholds that EvaluateDisk applies.
                    if (temp > 0) rows.Add(new Row("저장장치", "  온도", temp + " °C", temp < 60 ? St.Ok : temp < 70 ? St.Warn : St.Bad));
                    long wear = Num(rel, "Wear");
                    // Wear is shown only for SSDs with a positive value. Below 80% is Ok, below
                    // 95% is Warn, and above that is Bad.
                    if (mediaType == 4 && wear > 0) rows.Add(new Row("저장장치", "  수명 사용량", wear + "%", wear < 80 ? St.Ok : wear < 95 ? St.Warn : St.Bad));
                    long readErr = Num(rel, "ReadErrorsUncorrected");
                    // Shown even at 0 as an explicit Ok. Any uncorrected read error makes the row
                    // Bad.
                    if (readErr >= 0) rows.Add(new Row("저장장치", "  복구 불가 읽기 오류", readErr + "건", readErr == 0 ? St.Ok : St.Bad));
                    long hours = Num(rel, "PowerOnHours");
                    // Integer division by 24 happens before dividing by 365.0, so 17520 hours
                    // gives 730 days and prints "2.0" years.
                    if (hours > 0) rows.Add(new Row("저장장치", "  사용 시간", hours.ToString("N0") + "시간 (약 " + (hours / 24 / 365.0).ToString("0.0") + "년)", St.Info));
                }
            }

            // 드라이브별 용량
            foreach (DriveInfo di in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady))
            {
                // Free space as a percentage of total. Below 5% is Bad and below 10% is Warn.
                double free = di.TotalFreeSpace * 100.0 / di.TotalSize;
                string dl = di.Name.TrimEnd('\\');
                string driveLabel = dl + (di.VolumeLabel.Length > 0 ? " " + di.VolumeLabel : "");
                // The map key is the drive name without its trailing backslash ("C:"), matching
                // the format DiskLetters produces.
                string detail; diskNames.TryGetValue(dl, out detail);
                rows.Add(new Row("저장장치", "드라이브 " + driveLabel, string.Format("여유 {0} / {1} ({2:0}%) · {3}{4}",
                    Size(di.TotalFreeSpace), Size(di.TotalSize), free, di.DriveFormat, detail != null ? " · " + detail : ""),
                    free < 5 ? St.Bad : free < 10 ? St.Warn : St.Ok));
            }
            return rows;
        }

        // 파티션 개수와 크기 — 문자가 없어도 파티션이 있는지
        static string PartitionText(string diskId)
        {
            try
            {
                int number;
                // A non-numeric disk ID cannot be used in the WQL number filter, so null is
                // returned and the caller adds no partition text.
                if (!int.TryParse(diskId, out number)) return null;
                List<ManagementObject> ps = Wmi(@"root\Microsoft\Windows\Storage", "SELECT Size, PartitionNumber FROM MSFT_Partition WHERE DiskNumber=" + number)
                    .OrderBy(p => Num(p, "PartitionNumber")).ToList();
                if (ps.Count == 0) return null;
                // For example, two partitions print as "2 partitions (100 MB, 465.6 GB)" in the
                // row's own wording, ordered by partition number.
                return "파티션 " + ps.Count + "개 (" + string.Join(", ", ps.Select(p => Size(Num(p, "Size")))) + ")";
            }
            catch { return null; }
        }

        // --- 테스트 대상 고르기/쓰기용 마운트 ---

        // 물리 디스크 목록 — 테스트 대상 고르기용
        public static List<DiskTarget> DiskTargets()
        {
            var list = new List<DiskTarget>();
            List<ManagementObject> disks;
            try { disks = Wmi(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_PhysicalDisk"); }
            catch { return list; }
            // Only partitions with a letter appear in this map, so an unmounted disk has an empty
            // Letters list.
            var letters = DiskLetters();                             // 디스크 번호 → 문자들 (마운트된 것만)
            var freeMap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                // Free space is recorded only for fixed, ready drives. A drive that throws while
                // being queried is skipped.
                try { if (d.DriveType == DriveType.Fixed && d.IsReady) freeMap[d.Name.TrimEnd('\\')] = d.AvailableFreeSpace; }
                catch { }
            }
            foreach (ManagementObject d in disks)
            {
                int num;
                // Disks whose DeviceId is not a plain number are left out, because callers address
                // targets by number.
                if (!int.TryParse(Str(d, "DeviceId"), out num)) continue;
                long mt = Num(d, "MediaType");
                var t = new DiskTarget
                {
                    Number = num,
                    Name = Str(d, "FriendlyName"),
                    Kind = mt == 4 ? "SSD" : mt == 3 ? "HDD" : "디스크",
                    Size = Num(d, "Size"),
                    Sector = (int)Num(d, "LogicalSectorSize")
                };
                // Sector size falls back to 512 bytes when it is missing or zero.
                if (t.Sector <= 0) t.Sector = 512;
                List<string> ls;
                if (letters.TryGetValue(num.ToString(), out ls)) t.Letters.AddRange(ls);
                // 볼륨 루트 = 여유 공간이 가장 큰 드라이브
                string cand = null;
                long best = -1;
                // The letter with the most free space becomes VolumeRoot. With D: at 10 GB and E:
                // at 50 GB free, VolumeRoot is "E:\". A disk with no known free space gets no
                // VolumeRoot.
                foreach (string l in t.Letters)
                { long fr; if (freeMap.TryGetValue(l, out fr) && fr > best) { best = fr; cand = l; } }
                if (cand != null) t.VolumeRoot = cand + @"\";
                list.Add(t);
            }
            // Sorted by number, unlike Storage, which sorts DeviceId as text.
            return list.OrderBy(x => x.Number).ToList();
        }

        // 쓰기(임시 마운트)를 허용하는 파일시스템
        static readonly string[] WritableFs = { "NTFS", "FAT", "FAT32", "EXFAT", "REFS" };

        static bool IsWritableFs(string fs)
        {
            // Case-insensitive, because the name is upper-cased before the lookup. An empty or
            // null name is never writable.
            return !string.IsNullOrEmpty(fs) && WritableFs.Contains(fs.ToUpperInvariant());
        }

        // MSFT_Partition.DriveLetter — 문자열 또는 숫자(문자 코드)로 올 수 있다
        static char PartLetter(ManagementBaseObject p)
        {
            try
            {
                // DriveLetter may arrive as a string or as a character code. A null value, an
                // empty string or a code of 0 all mean "no letter", shown as '\0'.
                object v = p["DriveLetter"];
                if (v == null) return '\0';
                if (v is string) { string s = (string)v; return s.Length > 0 ? s[0] : '\0'; }
                ushort raw = Convert.ToUInt16(v);
                return raw == 0 ? '\0' : (char)raw;
            }
            catch { return '\0'; }
        }

        // 디스크에서 문자가 없는 쓰기 가능한 볼륨을 임시 드라이브 문자로 붙인다.
        public static TempMount TryTempMount(int diskNumber)
        {
            // Refused without elevation, with an explanatory Error instead of an exception.
            if (!IsAdmin) return new TempMount { Error = "임시 마운트에는 관리자 권한이 필요함" };
            List<ManagementObject> parts;
            try { parts = Wmi(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_Partition WHERE DiskNumber=" + diskNumber); }
            catch (Exception e) { return new TempMount { Error = "파티션 정보를 읽지 못함: " + e.Message }; }

            // The largest partition is tried first, so the first one that mounts and qualifies is
            // the biggest candidate.
            foreach (ManagementObject p in parts.OrderByDescending(x => Num(x, "Size")))
            {
                // Partitions that already have a letter are never touched, and neither are
                // read-only ones. An unreadable read-only flag is not treated as read-only.
                if (PartLetter(p) != 0) continue;                        // 이미 문자가 있으면 건드리지 않음
                try { if (Convert.ToBoolean(p["IsReadOnly"])) continue; } catch { }
                // Partitions smaller than 256 MiB are skipped. The same size is later required as
                // free space.
                if (Num(p, "Size") < 256L * 1024 * 1024) continue;       // 256MB 이상만
                char assigned;
                try
                {
                    // Asks the storage provider to pick and assign a free drive letter. A non-zero
                    // ReturnValue moves on to the next partition.
                    ManagementBaseObject a = p.GetMethodParameters("AddAccessPath");
                    a["AssignDriveLetter"] = true;
                    ManagementBaseObject r = p.InvokeMethod("AddAccessPath", a, null);
                    if (Convert.ToUInt32(r["ReturnValue"]) != 0) continue;
                    // Get reloads the object so that PartLetter sees the newly assigned letter.
                    // Anything below 'A' means nothing was assigned.
                    p.Get();                                             // DriveLetter 재읽기
                    assigned = PartLetter(p);
                    if (assigned < 'A') continue;
                }
                catch { continue; }

                string letter = assigned.ToString(CultureInfo.InvariantCulture), root = letter + @":\";
                bool ok = false;
                string fs = "";
                long free = 0, total = 0;
                // Polls up to ten times, 200 ms apart, which is about two seconds, until the new
                // volume reports ready. The loop stops at the first ready state even when the file
                // system turns out to be unsuitable.
                for (int i = 0; i < 10 && !ok; i++)
                {
                    try
                    {
                        var d = new DriveInfo(letter);
                        if (d.IsReady)
                        {
                            fs = d.DriveFormat;
                            if (IsWritableFs(fs))
                            {
                                free = d.AvailableFreeSpace;
                                total = d.TotalSize;
                                // Success needs both a writable file system and at least 256 MiB
                                // free.
                                ok = free >= 256L * 1024 * 1024;
                            }
                            break;                                       // 볼륨이 준비되면 대기 끝
                        }
                    }
                    catch { }
                    Thread.Sleep(200);
                }
                if (ok)
                {
                    // The result is bound to the partition and its root, and no cleanup happens
                    // here on success.
                    var tm = new TempMount { Root = root, Fs = fs, Free = free, Total = total };
                    tm.Bind(p, root);
                    return tm;
                }
                // 이 볼륨은 실패 — 문자를 떼고 다음 볼륨으로 넘어간다.
                try
                {
                    // On failure the assigned letter is removed again before the next partition is
                    // tried, so a rejected volume is left without a letter as before.
                    ManagementBaseObject a = p.GetMethodParameters("RemoveAccessPath");
                    a["AccessPath"] = root;
                    p.InvokeMethod("RemoveAccessPath", a, null);
                }
                catch { }
            }
            // Reached when no partition qualified, including when there are no partitions at all.
            return new TempMount { Error = "쓰기 가능한 Windows 파일시스템(NTFS/FAT 등) 파티션을 찾지 못함" };
        }

        // 디스크 번호 → 드라이브 문자 목록 (문자순). 마운트되지 않은 것은 빠진다.
        static Dictionary<string, List<string>> DiskLetters()
        {
            var map = new Dictionary<string, List<string>>();
            try
            {
                foreach (ManagementObject p in Wmi(@"root\Microsoft\Windows\Storage", "SELECT DiskNumber, DriveLetter FROM MSFT_Partition"))
                {
                    // Num reads a numeric character code. A string-typed letter cannot be
                    // converted to a number and reads as -1, and like 0 it is below 'A' and
                    // skipped.
                    long letter = Num(p, "DriveLetter");
                    if (letter < 'A') continue;
                    string key = Num(p, "DiskNumber").ToString();
                    List<string> ls;
                    if (!map.TryGetValue(key, out ls)) map[key] = ls = new List<string>();
                    // The code is cast back to a character, so 67 becomes "C:".
                    ls.Add((char)letter + ":");
                }
            }
            catch { }
            // Each disk's letters are sorted ordinally, so "C:" comes before "D:".
            foreach (var ls in map.Values) ls.Sort(StringComparer.Ordinal);
            return map;
        }

        static string LettersText(Dictionary<string, List<string>> map, string disk)
        {
            List<string> ls;
            // Null, not "", means no mounted letters. Storage relies on this to choose between the
            // letter suffix and the unmounted rows.
            return map.TryGetValue(disk, out ls) && ls.Count > 0 ? string.Join(", ", ls) : null;
        }

        static string BusName(long bus)
        {
            // Maps the storage BusType codes the code recognises to short labels. Every other code
            // prints as "other".
            switch (bus)
            {
                case 17: return "NVMe";
                case 11: return "SATA";
                case 3: return "ATA";
                case 7: return "USB";
                case 8: return "RAID";
                case 10: return "SAS";
                case 12: return "SD";
                case 1: return "SCSI";
                default: return "기타";
            }
        }

        static List<Row> Network()
        {
            var rows = new List<Row>();
            List<NetworkInterface> all = NetworkInterface.GetAllNetworkInterfaces().ToList();
            // Loopback and tunnel interfaces are excluded. Adapters that have an IPv4 gateway are
            // listed first.
            var active = all
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .OrderByDescending(n => Gateway(n) != null).ToList();                // 인터넷이 되는 쪽 먼저

            if (active.Count == 0)
            {
                // With no active adapter the section stops at one Bad row, with no pings, DNS test
                // or event rows.
                rows.Add(new Row("네트워크", "네트워크 연결", "연결된 어댑터 없음 — 랜선·Wi-Fi 확인", St.Bad));
                return rows;
            }

            foreach (NetworkInterface n in active)
            {
                bool wifi = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                bool eth = n.NetworkInterfaceType == NetworkInterfaceType.Ethernet;
                // Speed is in bits per second, so 1,000,000,000 becomes 1000 Mbps. Unknown speeds
                // come out as 0 or below.
                long mbps = n.Speed / 1000000;
                string kind = wifi ? "Wi-Fi" : eth ? "유선" : n.NetworkInterfaceType.ToString();

                // A virtual-looking adapter gets one Info row and none of the IP, DNS, signal or
                // error rows.
                if (IsVirtual(n))
                {
                    rows.Add(new Row("네트워크", n.Name, "가상 어댑터 · " + n.Description, St.Info));
                    continue;
                }

                St stEth = St.Ok;
                string speedNote = "";
                // Only wired links at 100 Mbps or less are flagged. Wi-Fi and unknown speeds are
                // not.
                if (eth && mbps > 0 && mbps <= 100)
                {
                    stEth = St.Warn;
                    speedNote = " — 기가비트 미만: 랜선·공유기 포트 확인";
                }
                rows.Add(new Row("네트워크", n.Name, kind + " · 연결 속도 " + SpeedText(mbps) + " · " + n.Description + speedNote, stEth));

                IPInterfaceProperties ip = n.GetIPProperties();
                // Only IPv4 unicast addresses are listed. An address in 169.254.x.x counts as a
                // failed DHCP lease and makes the row Bad.
                List<string> v4 = ip.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToList();
                bool dhcp = false;
                try { dhcp = ip.GetIPv4Properties().IsDhcpEnabled; } catch { }
                bool missingIp = v4.Any(a => a.StartsWith("169.254.")); // APIPA = DHCP 실패
                rows.Add(new Row("네트워크", "  IP 주소", (v4.Count > 0 ? string.Join(", ", v4) : "없음") + (dhcp ? " (자동)" : " (수동)") + (missingIp ? " — 주소를 받지 못함: 공유기·DHCP 확인" : ""), missingIp ? St.Bad : St.Info));

                IPAddress gw = Gateway(n);
                if (gw != null) rows.Add(new Row("네트워크", "  게이트웨이", gw.ToString(), St.Info));
                List<string> dns = ip.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList();
                if (dns.Count > 0) rows.Add(new Row("네트워크", "  DNS 서버", string.Join(", ", dns), St.Info));

                if (wifi)
                {
                    string ssid;
                    // Called separately for each Wi-Fi adapter, and a -1 result adds no signal
                    // row. 60% or more is Ok, 40% or more is Warn, anything lower is Bad.
                    int sig = WifiSignal(out ssid);
                    if (sig >= 0) rows.Add(new Row("네트워크", "  Wi-Fi 신호", sig + "%" + (ssid != null ? " · " + ssid : ""), sig >= 60 ? St.Ok : sig >= 40 ? St.Warn : St.Bad));
                }

                try
                {
                    IPv4InterfaceStatistics s = n.GetIPv4Statistics();
                    // Incoming and outgoing error counters are summed since boot. More than 100
                    // errors gives Warn, any smaller positive count gives Info.
                    long err = s.IncomingPacketsWithErrors + s.OutgoingPacketsWithErrors;
                    if (err > 0) rows.Add(new Row("네트워크", "  패킷 오류", err.ToString("N0") + "건 (부팅 후 누적) — 랜선·드라이버 확인", err > 100 ? St.Warn : St.Info));
                }
                catch { }
            }

            // The first gateway among the active adapters, gateway-first order included, is the
            // target of the router ping.
            IPAddress gateway = active.Select(Gateway).FirstOrDefault(g => g != null);
            rows.Add(gateway == null
                ? new Row("네트워크", "공유기 응답", "기본 게이트웨이 없음 — 인터넷에 연결할 수 없음", St.Bad)
                : PingRow("네트워크", "공유기 응답 (" + gateway + ")", gateway.ToString(), 10));
            rows.Add(PingRow("네트워크", "인터넷 응답 (" + InternetHost + ")", InternetHost, 100));

            var dnsSw = Stopwatch.StartNew();
            // The time covers the whole lookup. Over 1000 ms gives Warn, and an exception gives
            // Bad with its message.
            try { Dns.GetHostAddresses("www.google.com"); var ms = dnsSw.ElapsedMilliseconds; rows.Add(new Row("네트워크", "DNS 조회", "정상 (" + ms + " ms)", ms > 1000 ? St.Warn : St.Ok)); }
            catch (Exception e) { rows.Add(new Row("네트워크", "DNS 조회", "실패 — DNS 서버 설정 확인 (" + e.Message + ")", St.Bad)); }

            try
            {
                // Succeeds only when the body, trimmed, equals the expected text exactly. Any
                // other body suggests a sign-in page, and a timeout or error is Bad.
                var req = (HttpWebRequest)WebRequest.Create("http://www.msftconnecttest.com/connecttest.txt");
                req.Timeout = 5000;                                   // "Microsoft Connect Test" 본문 확인
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                {
                    bool ok = r.ReadToEnd().Trim() == "Microsoft Connect Test";
                    rows.Add(ok ? new Row("네트워크", "인터넷 접속", "정상", St.Ok)
                                : new Row("네트워크", "인터넷 접속", "응답이 다름 — 로그인이 필요한 Wi-Fi(호텔·카페 등)일 수 있음", St.Warn));
                }
            }
            catch (Exception e) { rows.Add(new Row("네트워크", "인터넷 접속", "실패 — " + e.Message, St.Bad)); }

            // Each source has its own Warn threshold. Reaching it in any one source makes the
            // combined row Warn.
            rows.Add(MultiLogEvents("네트워크", "연결 끊김·이상 기록 (30일)", new[]
            {
                new EventSource("Microsoft-Windows-NetworkProfile/Operational", "EventID=10001", "네트워크 연결 끊김", 10,
                    "Windows가 네트워크 연결이 끊긴 것으로 기록 (절전 모드 진입 때도 기록될 수 있음)"),
                new EventSource("Microsoft-Windows-WLAN-AutoConfig/Operational", "EventID=8003", "Wi-Fi 연결 끊김", 10,
                    "Wi-Fi 연결이 끊긴 기록 — 내용의 '이유'로 원인을 알 수 있음"),
                new EventSource("System", "Provider[@Name='Microsoft-Windows-NDIS'] and (EventID=10317 or EventID=10400 or EventID=10402)", "랜카드 재설정·응답 없음", 1,
                    "랜카드(또는 드라이버)가 응답하지 않아 Windows가 재설정한 기록 — 드라이버 업데이트 권장"),
                new EventSource("System", "Provider[@Name='Tcpip'] and EventID=4199", "IP 주소 충돌", 1,
                    "같은 네트워크의 다른 기기가 같은 IP 주소를 사용 — 수동 IP 설정 확인"),
                new EventSource("System", "Provider[@Name='Microsoft-Windows-Dhcp-Client'] and (EventID=1001 or EventID=1003)", "IP 주소 받기 실패 (DHCP)", 1,
                    "공유기에서 IP 주소를 받지 못한 기록 — 공유기·랜선 확인"),
                new EventSource("System", "Provider[@Name='e1dexpress' or @Name='e1iexpress' or @Name='e1rexpress' or @Name='e1cexpress' or @Name='e2fexpress'] and EventID=27", "랜선 연결 끊김 (인텔 랜카드)", 5,
                    "랜카드가 링크가 끊겼다고 보고 — 랜선·공유기 포트 확인")
            }));
            // DNS time-outs use a threshold of 20 records before the row turns Warn.
            rows.Add(MultiLogEvents("네트워크", "DNS 응답 지연 (30일)", new[]
            {
                new EventSource("System", "Provider[@Name='Microsoft-Windows-DNS-Client'] and EventID=1014", "DNS 응답 시간 초과", 20,
                    "도메인 이름 조회가 시간 초과된 기록 — 잦으면 DNS 서버 변경(예: 1.1.1.1, 8.8.8.8) 고려")
            }));
            return rows;
        }

        class EventSource
        {
            /// <summary>
            /// Log is the log name, Filter an XPath predicate in the same bare form as the F
            /// constants, Label the short summary name, and Meaning the one-line explanation in the
            /// details.
            /// </summary>
            public string Log, Filter, Label, Meaning;
            public int WarnAt;
            public EventSource(string log, string filter, string label, int warnAt, string meaning)
            { Log = log; Filter = filter; Label = label; WarnAt = warnAt; Meaning = meaning; }
        }

        // 여러 로그에서 모은 기록 — 종류마다 건수·시각을 보여 준다 (최근 30일)
        static Row MultiLogEvents(string g, string item, EventSource[] sources)
        {
            int total = 0;
            DateTime? newest = null;
            St worst = St.Ok;
            var parts = new List<string>();
            var sb = new StringBuilder();
            foreach (EventSource src in sources)
            {
                int n = 0;
                var body = new StringBuilder();
                try
                {
                    // Each source is queried in its own log. A missing log, or any other error,
                    // skips that source.
                    var q = new EventLogQuery(src.Log, PathType.LogName, "*[System[" + src.Filter + " and " + Last30Days + "]]") { ReverseDirection = true };
                    using (var reader = new EventLogReader(q))
                    {
                        EventRecord e;
                        while (n < 9999 && (e = reader.ReadEvent()) != null)
                        {
                            using (e)
                            {
                                n++;
                                // Each source is read newest first, but the sources interleave in
                                // time, so the newest time is the maximum across all of them.
                                if (e.TimeCreated != null && (newest == null || e.TimeCreated.Value > newest.Value)) newest = e.TimeCreated;
                                // Up to ten records per source go into details, while counting
                                // continues up to 9999.
                                if (n <= 10) AppendEvent(body, e, Describe(e));
                            }
                        }
                    }
                }
                catch (EventLogNotFoundException) { continue; }          // 로그 자체가 없음 = 기록 없음
                catch { continue; }
                if (n == 0) continue;
                total += n;
                parts.Add(src.Label + " " + n + "건");
                // The row becomes Warn when any source reaches its own threshold. Records below
                // every threshold give Info, and no records at all give Ok.
                if (n >= src.WarnAt && worst < St.Warn) worst = St.Warn;
                sb.AppendLine();
                sb.AppendLine("■ " + src.Label + " — " + n + "건" + (n > 10 ? " (최근 10건 표시)" : ""));
                sb.AppendLine("  " + src.Meaning);
                sb.Append(body);
            }
            if (total == 0) return new Row(g, item, "없음", St.Ok);
            return new Row(g, item, total + "건 · 최근 " + newest.Value.ToString("yyyy-MM-dd HH:mm") + " · " + string.Join(", ", parts),
                           worst == St.Ok ? St.Info : worst)
            {
                Details = item + " — 최근 30일 " + total + "건 (종류별, 최신순)" + Environment.NewLine + sb
            };
        }

        // 켜져 있는 어댑터 중 첫 기본 게이트웨이 (IPv4)
        public static IPAddress DefaultGateway()
        {
            // Unlike Network, tunnels are not excluded and there is no gateway-first ordering, so
            // the result follows the enumeration order.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(Gateway).FirstOrDefault(gw => gw != null);
        }

        static IPAddress Gateway(NetworkInterface n)
        {
            try
            {
                // Returns the first IPv4 gateway that is not the unspecified address. Adapters
                // with only IPv6 gateways give null.
                return n.GetIPProperties().GatewayAddresses.Select(g => g.Address)
                        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            }
            catch { return null; }
        }

        static bool IsVirtual(NetworkInterface n)
        {
            // Case-insensitive substring match on the description and name together, so any
            // adapter whose text contains one of the keys is treated as virtual.
            string d = (n.Description + " " + n.Name);
            string[] keys = { "Virtual", "VMware", "Hyper-V", "vEthernet", "VirtualBox", "TAP-", "WireGuard", "Bluetooth", "Npcap", "Loopback" };
            return keys.Any(k => d.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        static string SpeedText(long mbps)
        {
            // Below 1000 it prints Mbps. From 1000 up it prints Gbps with one optional decimal, so
            // 2500 prints "2.5 Gbps".
            if (mbps <= 0) return "알 수 없음";
            if (mbps < 1000) return mbps + " Mbps";
            return (mbps / 1000.0).ToString("0.#") + " Gbps";
        }

        // 인터넷 응답을 확인할 주소 — PCCHECK_INTERNET_HOST 로 바꿀 수 있다(기본 8.8.8.8).
        internal static string InternetHost { get { return Environment.GetEnvironmentVariable("PCCHECK_INTERNET_HOST") ?? "8.8.8.8"; } }

        static Row PingRow(string g, string item, string host, int slowMs)
        {
            var times = new List<long>();
            using (var ping = new Ping())
            {
                // Four attempts with a 1000 ms timeout each. Only successful replies add a
                // round-trip time.
                for (int i = 0; i < 4; i++)
                {
                    try
                    {
                        PingReply r = ping.Send(host, 1000);
                        if (r.Status == IPStatus.Success) times.Add(r.RoundtripTime);
                    }
                    catch { }
                }
            }
            if (times.Count == 0) return new Row(g, item, "응답 없음 (4회 모두 실패)", St.Bad);
            // Each missing reply counts as 25% loss. With replies of 12, 15 and 30 ms the text
            // shows an average of 19 ms, a maximum of 30 ms and 25% loss, and the row is Warn
            // because of the loss.
            int lost = (4 - times.Count) * 25;
            // When every reply reports 0 ms, the text says "under 1 ms" instead of printing
            // averages.
            string value = times.Max() == 0 ? "1 ms 미만 · 손실 " + lost + "%" : string.Format("평균 {0:0} ms · 최대 {1} ms · 손실 {2}%", times.Average(), times.Max(), lost);
            return new Row(g, item, value, lost > 0 || times.Average() > slowMs ? St.Warn : St.Ok);
        }

        static int WifiSignal(out string ssid)
        {
            ssid = null;
            try
            {
                // Runs netsh from the path Secure.Tool gives, without a window, and decodes its
                // output in the console's OEM code page.
                var psi = new ProcessStartInfo(Secure.Tool("netsh.exe"), "wlan show interfaces")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
                };
                string text;
                using (Process p = Process.Start(psi))
                {
                    // The whole output is read before waiting, so the child process cannot block
                    // on a full output pipe.
                    text = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(3000);
                }
                // Anchored at the start of a line after optional spaces, so "BSSID" lines do not
                // match as the SSID.
                Match s = Regex.Match(text, @"^\s*SSID\s*:\s*(.+?)\s*$", RegexOptions.Multiline);
                if (s.Success) ssid = s.Groups[1].Value;
                // Accepts either the English or the Korean signal label and returns the first
                // percentage found. No match gives -1.
                Match m = Regex.Match(text, @"(Signal|신호)\s*:\s*(\d+)\s*%");
                return m.Success ? int.Parse(m.Groups[2].Value) : -1;
            }
            catch { return -1; }
        }

        // 이벤트 설명에서 디스크 번호 찾기
        static readonly Regex DiskNumRx = new Regex(@"Harddisk(\d+)|(\d+) 디스크|[Dd]isk (\d+)");

        internal static string DiskNumberOf(string desc)
        {
            // Tries three description patterns and returns the digits of whichever group matched.
            // "\Device\Harddisk2\DR2" gives "2", and a description with no number gives "?".
            Match m = DiskNumRx.Match(desc ?? "");
            return m.Success ? m.Groups.Cast<Group>().Skip(1).First(x => x.Success).Value : "?";
        }

        // 최근 30일 오류 기록
        static List<Row> Events()
        {
            var rows = new List<Row>();
            // Each AddEvent call passes its own Warn and Bad counts. WHEA warns at 1 and is Bad at
            // 10, while unexpected power loss warns at 3.
            AddEvent(rows, "최근 30일 오류 기록", "하드웨어 오류 (WHEA)",
                "CPU·메모리·PCIe·저장장치 등 하드웨어가 보고한 오류", FWhea, 1, 10);
            AddEvent(rows, "최근 30일 오류 기록", "그래픽 드라이버 응답 없음",
                "그래픽 드라이버가 멈춰 Windows가 다시 시작한 기록(TDR) — 화면 멈춤·깜빡임의 원인", FTdr, 1, 5);
            AddEvent(rows, "최근 30일 오류 기록", "그래픽 드라이버 오류",
                "NVIDIA·AMD·인텔 그래픽 드라이버가 보고한 오류", FGpuDriver, 1, 10);
            AddEvent(rows, "최근 30일 오류 기록", "블루스크린", "시스템이 오류로 멈춘 기록", FBlueScreen, 1, 3);
            AddEvent(rows, "최근 30일 오류 기록", "비정상 종료", "전원이 갑자기 꺼지거나 강제 종료된 기록", FPowerLoss, 3, 10);
            // Disk errors come last and are split per disk by DiskEvents rather than counted as
            // one total.
            DiskEvents(rows, "최근 30일 오류 기록");
            return rows;
        }

        // 한 디스크의 최근 30일 Windows 디스크 오류 — 저장장치 테스트 결과 행
        public static Row DiskErrorRow(int number)
        {
            int n = 0;
            DateTime? newest = null;
            var sb = new StringBuilder();
            try
            {
                // Read newest first, so the first matching record sets newest.
                var q = new EventLogQuery("System", PathType.LogName, "*[System[" + FDisk + " and " + Last30Days + "]]") { ReverseDirection = true };
                using (var reader = new EventLogReader(q))
                {
                    EventRecord e;
                    while (n < 9999 && (e = reader.ReadEvent()) != null)
                    {
                        using (e)
                        {
                            string desc = Describe(e) ?? "";
                            // Records for other disks are skipped before counting, so n and the
                            // 30-record detail limit only see this disk.
                            if (DiskNumberOf(desc) != number.ToString()) continue;
                            n++;
                            if (newest == null) newest = e.TimeCreated;
                            if (n <= 30) AppendEvent(sb, e, desc);
                        }
                    }
                }
            }
            catch { }
            // A failed query is swallowed and ends up as the "none in 30 days" Ok row.
            string item = "Windows 디스크 오류 기록 — 디스크 " + number;
            if (n == 0) return new Row("테스트 결과", item, "최근 30일 없음", St.Ok);
            // Ten or more records for this disk is Bad, and fewer is Warn.
            return new Row("테스트 결과", item, n + "건 · 최근 " + newest.Value.ToString("yyyy-MM-dd HH:mm") + " — Windows가 이 디스크에서 I/O 오류를 기록함 (실제 불량 신호)",
                           n >= 10 ? St.Bad : St.Warn)
            {
                Details = "디스크 " + number + " — Windows 'disk' 오류 기록 (최근 30일 " + n + "건, 최근 30건 표시)" + Environment.NewLine + Environment.NewLine + sb
            };
        }

        // 디스크 번호로 SMART·신뢰성 카운터 값을 채운다
        public static void FillDiskSmart(DiskSignals s, int number)
        {
            try
            {
                ManagementObject disk = null;
                // Scans all physical disks and stops at the one whose DeviceId text equals the
                // number.
                foreach (ManagementObject d in Wmi(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_PhysicalDisk"))
                {
                    if (Str(d, "DeviceId") == number.ToString()) { disk = d; break; }
                }
                // When the disk is not found, s is left untouched. Only media type, health and the
                // reliability fields are written, so the surface, random and I/O error fields stay
                // as the caller set them.
                if (disk == null) return;
                s.IsSsd = Num(disk, "MediaType") == 4;
                s.Health = Num(disk, "HealthStatus");
                ManagementBaseObject rel = null;
                try { rel = disk.GetRelated("MSFT_StorageReliabilityCounter").Cast<ManagementBaseObject>().FirstOrDefault(); } catch { }
                if (rel != null)
                {
                    s.Wear = Num(rel, "Wear");
                    s.UncorrRead = Num(rel, "ReadErrorsUncorrected");
                    s.UncorrWrite = Num(rel, "WriteErrorsUncorrected");
                    s.TempC = Num(rel, "Temperature");
                }
            }
            catch { }
        }

        // 디스크 신호 → 판정·권장 용도
        public static DiskVerdict EvaluateDisk(DiskSignals s)
        {
            var v = new DiskVerdict();
            St st = St.Ok;
            // flag raises st to the given level only when it ranks higher, and records the reason.
            // Several findings of the same level add several reasons but one status.
            Action<St, string> flag = (lvl, why) =>
            {
                if (lvl > st) st = lvl;
                if (why != null) v.Reasons.Add(why);
            };

            // HealthStatus 1 adds a Warn and 2 adds a Bad. Other values add nothing.
            if (s.Health == 1) flag(St.Warn, "SMART 건강 주의");
            if (s.Health == 2) flag(St.Bad, "SMART 건강 불량");
            if (s.UncorrRead > 0) flag(St.Bad, "복구 불가 읽기 오류 " + s.UncorrRead + "건");
            if (s.UncorrWrite > 0) flag(St.Bad, "복구 불가 쓰기 오류 " + s.UncorrWrite + "건");
            // Wear counts only for SSDs: 95% or more is Bad and 80% or more is Warn.
            if (s.IsSsd && s.Wear >= 95) flag(St.Bad, "수명 소진 " + s.Wear + "%");
            else if (s.IsSsd && s.Wear >= 80) flag(St.Warn, "수명 사용량 " + s.Wear + "%");
            // The same 60 and 70 °C limits as the temperature row in Storage.
            if (s.TempC >= 70) flag(St.Bad, "온도 " + s.TempC + "°C");
            else if (s.TempC >= 60) flag(St.Warn, "온도 " + s.TempC + "°C");
            // Ten or more Windows I/O errors in 30 days is Bad, and one to nine is Warn.
            if (s.IoErrors >= 10) flag(St.Bad, "Windows I/O 오류 " + s.IoErrors + "건(최근 30일)");
            else if (s.IoErrors >= 1) flag(St.Warn, "Windows I/O 오류 " + s.IoErrors + "건(최근 30일)");

            // Surface-scan signals count only when the scan ran, so the default values of an
            // untested disk cannot trigger findings.
            if (s.HasSurface)
            {
                if (s.ReadFails > 0) flag(St.Bad, "읽기 실패(배드섹터) " + s.ReadFails + "곳");
                if (s.MaxLatMs >= 3000) flag(St.Bad, "읽기 지연 최대 " + s.MaxLatMs.ToString("0") + "ms");
                else if (s.MaxLatMs >= 1000) flag(St.Warn, "읽기 지연 최대 " + s.MaxLatMs.ToString("0") + "ms");
                // Slow blocks relative to good blocks. 30 of 1000 gives 0.03, a Warn, and 200 of
                // 1000 gives 0.2, a Bad. With no good blocks the ratio is 0.
                double slowRatio = s.OkBlocks > 0 ? (double)s.SlowBlocks / s.OkBlocks : 0;
                if (slowRatio >= 0.2) flag(St.Bad, "느린 구간 많음(" + s.SlowBlocks + "/" + s.OkBlocks + ")");
                else if (slowRatio >= 0.03) flag(St.Warn, "느린 구간 " + s.SlowBlocks + "/" + s.OkBlocks);
                if (!double.IsNaN(s.MinMBs) && s.MinMBs < 5) flag(St.Warn, "최저 읽기 속도 " + s.MinMBs.ToString("0.0") + " MB/s");
            }

            if (s.HasRandom)
            {
                if (s.RndFails > 0) flag(St.Bad, "임의 읽기 실패 " + s.RndFails + "곳");
                // Random-read latency limits depend on media: 300 and 800 ms for an SSD, 1500 and
                // 3000 ms otherwise. A NaN maximum adds no finding.
                double badMs = s.IsSsd ? 800 : 3000;
                double warnMs = s.IsSsd ? 300 : 1500;
                if (!double.IsNaN(s.RndMaxMs) && s.RndMaxMs >= badMs) flag(St.Bad, "임의 읽기 지연 최대 " + s.RndMaxMs.ToString("0") + "ms");
                else if (!double.IsNaN(s.RndMaxMs) && s.RndMaxMs >= warnMs) flag(St.Warn, "임의 읽기 지연 최대 " + s.RndMaxMs.ToString("0") + "ms");
            }

            v.Status = st;
            v.Conclusion = st == St.Bad ? "불량 — 즉시 백업 후 교체 권장"
                         : st == St.Warn ? "주의 — 상태 악화·불안정 신호, 백업 권장"
                         : "정상 — 이상 신호 없음";
            // Suitability needs a surface or random test. Without one, a healthy disk only gets an
            // Info advice to run the test.
            bool tested = s.HasSurface || s.HasRandom;
            // Fast random reads mean no failures and a maximum below the media's Warn limit. Only
            // then does a tested, healthy disk count as fit for the OS.
            bool fastRandom = s.HasRandom && !double.IsNaN(s.RndMaxMs) && s.RndFails == 0 && s.RndMaxMs < (s.IsSsd ? 300 : 1500);
            if (st == St.Bad)
            {
                v.SuitStatus = St.Bad;
                v.Suitability = "사용 부적합 — OS·데이터 모두 위험, 교체하세요";
            }
            else if (st == St.Warn)
            {
                v.SuitStatus = St.Warn;
                v.Suitability = "OS·부팅 디스크로 부적합 — 중요 용도로 쓰지 말고 교체를 준비하세요";
            }
            else if (tested && fastRandom)
            {
                v.SuitStatus = St.Ok;
                v.Suitability = "OS·부팅 디스크로 적합";
            }
            else if (tested)
            {
                v.SuitStatus = St.Ok;
                v.Suitability = "데이터 저장용으로 적합 (OS로는 체감이 느릴 수 있음)";
            }
            else
            {
                v.SuitStatus = St.Info;
                v.Suitability = "SMART상 이상 없음 — OS 적합성은 저장장치 테스트로 확인 권장";
            }
            return v;
        }

        // 디스크 번호 → 최근 30일 Windows 디스크 오류 건수
        public static Dictionary<string, int> DiskErrorCounts()
        {
            var counts = new Dictionary<string, int>();
            try
            {
                // Read in the default order, without ReverseDirection, because only totals are
                // needed, and capped at 20000 records.
                var q = new EventLogQuery("System", PathType.LogName, "*[System[" + FDisk + " and " + Last30Days + "]]");
                using (var reader = new EventLogReader(q))
                {
                    EventRecord e;
                    int read = 0;
                    while (read < 20000 && (e = reader.ReadEvent()) != null)
                    {
                        using (e)
                        {
                            read++;
                            // A description that cannot be formatted is null and counts under "?".
                            // Keys otherwise match the DeviceId strings used by Storage.
                            string k = DiskNumberOf(Describe(e));
                            int c;
                            counts.TryGetValue(k, out c);
                            counts[k] = c + 1;
                        }
                    }
                }
            }
            catch { }
            return counts;
        }

        // 디스크 오류 행 — 디스크마다 건수와 최근 기록
        static void DiskEvents(List<Row> rows, string g)
        {
            // Keyed by DeviceId. The query is wrapped, so a missing storage namespace leaves names
            // empty, which changes how counts are treated below.
            var names = new Dictionary<string, string>();    // 디스크 번호 → 이름 (드라이브 문자)
            try
            {
                foreach (ManagementObject pd in Wmi(@"root\Microsoft\Windows\Storage", "SELECT DeviceId, FriendlyName FROM MSFT_PhysicalDisk"))
                    names[Str(pd, "DeviceId")] = Str(pd, "FriendlyName");
            }
            catch { }
            var letters = DiskLetters();
            // The keys are copied first because the loop rewrites values in the same dictionary,
            // appending the drive letters to each name.
            foreach (string k in names.Keys.ToList())
            {
                string l = LettersText(letters, k);
                if (l != null) names[k] = names[k] + " (" + l + ")";
            }

            var counts = new Dictionary<string, int>();      // 디스크 번호 → 건수
            var snippets = new Dictionary<string, StringBuilder>();   // 디스크 번호 → 최근 기록

            int n = 0;
            DateTime? newest = null;
            // Not wrapped in try. Reader errors reach Safe and turn the whole step into one
            // failure row.
            var q = new EventLogQuery("System", PathType.LogName,
                "*[System[" + FDisk + " and " + Last30Days + "]]") { ReverseDirection = true };
            using (var reader = new EventLogReader(q))
            {
                EventRecord e;
                while (n < 9999 && (e = reader.ReadEvent()) != null)
                {
                    using (e)
                    {
                        n++;
                        if (e.TimeCreated != null && (newest == null || e.TimeCreated.Value > newest.Value)) newest = e.TimeCreated;
                        string desc = Describe(e);
                        string k = DiskNumberOf(desc);
                        int c; counts.TryGetValue(k, out c); counts[k] = c + 1;
                        StringBuilder sb;
                        if (!snippets.TryGetValue(k, out sb)) snippets[k] = sb = new StringBuilder();
                        // c + 1 is this record's position for its disk, so each disk keeps its
                        // newest 15 records in the details.
                        if (c + 1 <= 15) AppendEvent(sb, e, desc);    // 디스크마다 최신 15건만 상세에
                    }
                }
            }
            if (n == 0)
            {
                rows.Add(new Row(g, "디스크 오류", "없음", St.Ok));
                return;
            }

            // 지금 연결된 디스크만 — 연결되지 않은 번호(외장 등)는 건수에서 뺌
            int connected = names.Count == 0 ? n : counts.Where(p => names.ContainsKey(p.Key)).Sum(p => p.Value);
            string value = n + "건 · 최근 " + newest.Value.ToString("yyyy-MM-dd HH:mm") + " · "
                         + string.Join(", ", counts.OrderByDescending(p => p.Value)
                .Select(p => (names.ContainsKey(p.Key) ? names[p.Key] : "디스크 " + p.Key + (names.Count > 0 ? "(현재 연결 안 됨)" : "")) + " " + p.Value + "건"));
            // Errors only on disks not connected now still give a Warn, with a note pointing at
            // external devices.
            if (connected == 0) value += " — 지금 연결된 디스크는 오류 없음 (외장 장치 점검 권장)";
            var body = new StringBuilder();
            body.AppendLine("디스크 오류 — 최근 30일 " + n + "건 (디스크마다 최근 15건까지 표시, 최신순)");
            // Connected disks are listed first, then by count within each group.
            foreach (var kv in counts.OrderByDescending(p => names.ContainsKey(p.Key)).ThenByDescending(p => p.Value))
            {
                string nm = names.ContainsKey(kv.Key) ? names[kv.Key] + " (디스크 " + kv.Key + ")"
                          : "디스크 " + kv.Key + (names.Count > 0 ? " — 현재 연결 안 됨 (외장 장치 등)" : "");
                body.AppendLine();
                body.AppendLine("■ " + nm + " — " + kv.Value + "건");
                body.Append(snippets[kv.Key]);
            }
            // Ten or more records on connected disks is Bad, anything less is Warn, because this
            // point is only reached when at least one record exists.
            rows.Add(new Row(g, "디스크 오류", value, connected >= 10 ? St.Bad : St.Warn)
            {
                Details = body.ToString()
            });
        }

        static void AddEvent(List<Row> rows, string g, string item, string meaning, string filter, int warnAt, int badAt)
        {
            int n = 0;
            DateTime? newest = null;
            var sb = new StringBuilder();
            // Always queries the System log. The record cap and the DetailLimit cut work as in the
            // other readers.
            var q = new EventLogQuery("System", PathType.LogName, "*[System[" + filter + " and " + Last30Days + "]]") { ReverseDirection = true };
            using (var reader = new EventLogReader(q))
            {
                EventRecord e;
                while (n < 9999 && (e = reader.ReadEvent()) != null)
                {
                    using (e)
                    {
                        n++;
                        if (e.TimeCreated != null && (newest == null || e.TimeCreated.Value > newest.Value)) newest = e.TimeCreated;
                        if (n <= DetailLimit) AppendEvent(sb, e, Describe(e));
                    }
                }
            }
            // With no records the value is just "none". Otherwise it is the count, the newest time
            // and the meaning.
            string value = n == 0 ? "없음" : (n + "건 · 최근 " + newest.Value.ToString("yyyy-MM-dd HH:mm") + " · " + meaning);
            // Bad is checked before Warn. For power loss with limits 3 and 10, five records give a
            // Warn.
            var row = new Row(g, item, value, n >= badAt ? St.Bad : n >= warnAt ? St.Warn : St.Ok);
            if (n > 0) row.Details = DetailHeader(item, meaning, n) + sb;
            rows.Add(row);
        }

        // 이벤트 설명문 (읽을 수 없으면 null)
        public static string Describe(EventRecord e)
        {
            // Formatting can fail, for example when provider metadata is missing. Callers get null
            // and handle it as empty text.
            try { return e.FormatDescription(); }
            catch { return null; }
        }

        static string DetailHeader(string item, string meaning, int count)
        {
            // With 73 records and the limit of 50, the header says the newest 50 of 73 are shown.
            return item + " — " + meaning + Environment.NewLine + "최근 30일 " + count + "건"
                 + (count > DetailLimit ? " 중 최근 " + DetailLimit + "건" : "") + " (최신순)" + Environment.NewLine;
        }

        public static void AppendEvent(StringBuilder sb, EventRecord e, string desc)
        {
            // Each record starts with a blank line and a separator, then time, provider, ID and
            // level, so concatenated samples stay readable in the details.
            sb.AppendLine();
            sb.AppendLine("──────────────────────────────────────────");
            sb.AppendLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} · {1} · 이벤트 ID {2} · {3}", e.TimeCreated, e.ProviderName, e.Id, LevelText(e.Level)));
            // A hint line is added only for the provider and ID pairs that Explain knows.
            string why = Explain(e.ProviderName, e.Id);
            if (why != null) sb.AppendLine("▶ " + why);
            sb.AppendLine(string.IsNullOrWhiteSpace(desc) ? "(내용 없음)" : desc.Trim());
            // Only WHEA-Logger records get the extra decoded block, and only when DecodeWhea finds
            // a CPER buffer.
            if (e.ProviderName == "Microsoft-Windows-WHEA-Logger")
            {
                string detail = DecodeWhea(e);
                if (detail != null) { sb.AppendLine(); sb.AppendLine("[오류 데이터 해석]"); sb.Append(detail); }
            }
        }

        // WHEA-Logger 이벤트의 바이너리(CPER 패킷) — 어떤 하드웨어 보고인지, 들어 있는 식별 문자열 추출
        // CPER(Common Platform Error Record) — UEFI 2.x
        static string DecodeWhea(EventRecord e)
        {
            byte[] data = null;
            try
            {
                // Picks the first binary property that is at least 128 bytes long and starts with
                // the ASCII signature "CPER". Without one, no decoded block is added.
                data = e.Properties.Select(p => p.Value).OfType<byte[]>().FirstOrDefault(x => x.Length >= 128 && x[0] == 'C' && x[1] == 'P' && x[2] == 'E' && x[3] == 'R');
            }
            catch { }
            if (data == null) return null;
            var sb = new StringBuilder();
            // Severity is the 32-bit value at offset 12. Values past the name table print as plain
            // numbers.
            uint severity = BitConverter.ToUInt32(data, 12);
            string[] sevNames = { "복구 가능한 오류", "치명적 오류", "수정된 오류 (자동 복구됨)", "정보" };
            sb.AppendLine("심각도: " + (severity < sevNames.Length ? sevNames[severity] : severity.ToString()));
            // The 16 bytes from offset 80 form a GUID that is looked up in NotifyNames, with a
            // fallback label for unknown ones.
            var notifyType = new Guid(data.Skip(80).Take(16).ToArray());
            sb.AppendLine("보고 경로: " + GuidName(notifyType, NotifyNames, "기타"));
            // The section count is the 16-bit value at offset 10. Descriptors are 72 bytes each
            // and start at offset 128.
            int secCount = BitConverter.ToUInt16(data, 10);
            bool storport = false;
            // The loop ends early when the next descriptor would run past the buffer, so a
            // truncated record yields only its complete sections.
            for (int i = 0; i < secCount && 128 + 72 * (i + 1) <= data.Length; i++)
            {
                int h = 128 + 72 * i;
                int off = (int)BitConverter.ToUInt32(data, h), len = (int)BitConverter.ToUInt32(data, h + 4);
                var secType = new Guid(data.Skip(h + 16).Take(16).ToArray());
                // Sections with an offset of zero or beyond the buffer are skipped, and the length
                // is clamped so the copy stays inside the data.
                if (off <= 0 || off >= data.Length) continue;
                len = Math.Min(len, data.Length - off);
                var payload = data.Skip(off).Take(len).ToArray();
                var strings = ReadableStrings(payload);
                // A section containing the string "STORPORT" sets a flag that adds a
                // storage-driver hint after all sections.
                if (strings.Any(x => x.Equals("STORPORT", StringComparison.OrdinalIgnoreCase))) storport = true;
                sb.AppendLine("오류 종류: " + GuidName(secType, SectionNames, "드라이버 데이터"));
                if (strings.Count > 0) sb.AppendLine("포함된 정보: " + string.Join(", ", strings));
            }
            if (storport) sb.AppendLine("→ 저장장치 드라이버(storport)가 보고한 오류입니다. 위에 나온 장치(디스크)와 케이블·포트를 점검하세요.");
            return sb.ToString();
        }

        // CPER 알림 종류
        static readonly Dictionary<Guid, string> NotifyNames = new Dictionary<Guid, string>
        {
            { new Guid("0033F803-2E70-4E88-992C-6F26DAF3DB7A"), "장치 드라이버가 보고" },
            { new Guid("E8F56FFE-919C-4CC5-BA88-65ABE14913BB"), "CPU 머신 체크 (MCE)" },
            { new Guid("2DCE8BB1-BDD7-450E-B9AD-9CF4EBD4F890"), "수정된 머신 체크 (CMC)" },
            { new Guid("4E292F96-D843-4A55-A8C2-D481F27EBEEE"), "수정된 플랫폼 오류 (CPE)" },
            { new Guid("CF93C01F-1A16-4DFC-B8BC-9C4DAF67C104"), "PCI Express" },
            { new Guid("5BAD89FF-B7E6-42C9-814A-CF2485D6E98A"), "NMI" },
            { new Guid("3D61A466-AB40-409A-A698-F362D464B38F"), "이전 부팅 중 발생한 오류" },
            { new Guid("667DD791-C6B3-4C27-8A6B-0F8E722DEB41"), "INIT" }
        };

        // CPER 섹션 종류
        static readonly Dictionary<Guid, string> SectionNames = new Dictionary<Guid, string>
        {
            { new Guid("9876CCAD-47B4-4BDB-B65E-16F193C4F3DB"), "프로세서" },
            { new Guid("DC3EA0B0-A144-4797-B95B-53FA242B6E1D"), "x86/x64 프로세서" },
            { new Guid("8A1E1D01-42F9-4557-9C33-565E5CCE1D23"), "CPU 머신 체크 (MCA)" },
            { new Guid("A5BC1114-6F64-4EDE-B863-3E83ED7C83B1"), "메모리" },
            { new Guid("D995E954-BBC1-430F-AD91-B44DCB3C6F35"), "PCI Express" },
            { new Guid("C5753963-3B84-4095-BF78-EDDAD3F9C9DD"), "PCI 버스" },
            { new Guid("EB5E4685-CA66-4769-B6A2-26068B001326"), "PCI 장치" },
            { new Guid("81212A96-09ED-4996-9471-8D729C8E69ED"), "펌웨어" },
            { new Guid("E71254E9-C1B9-4940-AB76-909703A4320F"), "WHEA 오류 패킷" }
        };

        static string GuidName(Guid g, Dictionary<Guid, string> names, string fallback)
        {
            // Returns fallback for any GUID not in the table.
            string v; return names.TryGetValue(g, out v) ? v : fallback;
        }

        static List<string> ReadableStrings(byte[] data)
        {
            var found = new List<string>();
            // A kept string must start with a letter or digit and use only letters, digits,
            // spaces, dots, underscores and hyphens.
            var rx = new Regex(@"^[A-Za-z0-9][A-Za-z0-9 ._\-]{2,}$");
            // ASCII + Unicode 양쪽으로 시도 (PCIe 장치 구조체는 UTF-16)
            string[] texts = { Encoding.GetEncoding(28591).GetString(data), Encoding.Unicode.GetString(data, 0, data.Length & ~1), data.Length > 1 ? Encoding.Unicode.GetString(data, 1, (data.Length - 1) & ~1) : "" };
            foreach (string t in texts)
                foreach (Match m in Regex.Matches(t, @"[\x20-\x7E]{4,}"))
                {
                    string s = m.Value.Trim();
                    // Runs of four or more printable characters are trimmed and kept only when
                    // they also have three or more letters. "STORPORT" passes and "1234" fails.
                    // Duplicates keep their first position.
                    if (rx.IsMatch(s) && s.Count(char.IsLetter) >= 3 && !found.Contains(s)) found.Add(s);
                }
            return found;
        }

        static string LevelText(byte? level)
        {
            // A null level is treated as 0 and, like every unknown value, prints as "other".
            switch (level ?? 0) { case 1: return "위험"; case 2: return "오류"; case 3: return "경고"; case 4: return "정보"; default: return "기타"; }
        }

        static string Explain(string provider, int id)
        {
            // The key is "provider:id". An unknown pair returns null, and AppendEvent then writes
            // no hint line.
            switch (provider + ":" + id)
            {
                case "disk:7": return "디스크에서 불량 블록이 발견됨 — 백업 후 디스크 교체를 고려하세요.";
                case "disk:11": return "디스크 컨트롤러 오류 — 케이블·포트·전원 연결을 확인하세요.";
                case "disk:51": return "읽기/쓰기(페이징) 중 디스크 오류 — 케이블 불량이나 디스크 이상일 수 있습니다.";
                case "disk:153": return "읽기/쓰기를 다시 시도함 — 재시도에 성공했다면 데이터는 안전하지만, 자주 생기면 디스크·케이블 점검이 필요합니다.";
                case "Microsoft-Windows-Kernel-Power:41": return "정상 종료 과정 없이 다시 시작됨 — 정전, 전원 버튼 강제 종료, 과열, 파워 불량 등이 원인입니다.";
                case "Microsoft-Windows-WER-SystemErrorReporting:1001":
                case "BugCheck:1001": return "블루스크린 발생 — 아래 오류 코드(BugCheck 코드)로 원인을 찾을 수 있습니다.";
                case "Application Error:1000": return "프로그램이 오류로 강제 종료됨 — 같은 프로그램이 반복되면 재설치·업데이트를 권장합니다.";
                case "Application Hang:1002": return "프로그램이 응답 없음 상태로 종료됨.";
                case "Service Control Manager:7000": return "서비스를 시작하지 못함.";
                case "Service Control Manager:7001": return "의존하는 다른 서비스가 실패해서 시작하지 못함.";
                case "Service Control Manager:7009":
                case "Service Control Manager:7011": return "서비스 응답 시간 초과.";
                case "Service Control Manager:7022": return "서비스가 시작 중 멈춤.";
                case "Service Control Manager:7023":
                case "Service Control Manager:7024": return "서비스가 오류와 함께 종료됨.";
                case "Service Control Manager:7026": return "부팅 때 드라이버를 불러오지 못함 — 제거된 장치의 드라이버라면 무시해도 됩니다.";
                case "Service Control Manager:7031":
                case "Service Control Manager:7034": return "서비스가 예기치 않게 종료됨.";
                case "Microsoft-Windows-WHEA-Logger:1": return "하드웨어 오류 보고 — 아래 [오류 데이터 해석]에서 어떤 장치인지 확인하세요.";
                case "Microsoft-Windows-WHEA-Logger:17": return "PCIe 장치에서 수정 가능한 오류 — 대부분 무해하지만 자주 생기면 그래픽카드·NVMe 장착 상태를 확인하세요.";
                case "Microsoft-Windows-WHEA-Logger:18": return "치명적인 하드웨어 오류 — 시스템이 멈추거나 재부팅됐을 가능성이 큽니다.";
                case "Microsoft-Windows-WHEA-Logger:19": return "CPU 등에서 수정된 하드웨어 오류 — 자주 생기면 오버클럭·전압 설정을 확인하세요.";
                case "Microsoft-Windows-WHEA-Logger:47": return "메모리에서 수정된 오류 — 자주 생기면 메모리 테스트를 권장합니다.";
                case "Display:4101": return "그래픽 드라이버가 응답하지 않아 Windows가 다시 시작함 — 자주 생기면 드라이버 재설치, 그래픽카드 과열·전원·오버클럭을 확인하세요.";
                case "nvlddmkm:13":
                case "nvlddmkm:14":
                case "nvlddmkm:153": return "NVIDIA 드라이버 오류(Xid) — 드라이버를 다시 설치해도 반복되면 그래픽카드·전원 공급을 점검하세요.";
                default: return null;
            }
        }
    }
}
