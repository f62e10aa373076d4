using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace PcCheck
{
    /// <summary>
    /// CPU 점검·부하 테스트가 쓰는 CPU 정보: 이름, 마이크로코드, 전원 관리 옵션, 테스트 전 CPU 사용.
    /// 못 읽으면 행 없이(null) 넘어간다 — 예외를 밖으로 내지 않는다.
    /// </summary>
    internal static class CpuInfo
    {
        const string CpuKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        // 프로세서 전원 관리 → 최대 프로세서 상태 (PROCTHROTTLEMAX)
        const string MaxState = "bc5038f7-23e0-4960-96da-33abaf5935ec";

        /// <summary>CPU 이름 (레지스트리 ProcessorNameString). 모르면 null</summary>
        internal static string Name()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(CpuKey))
                    return k == null ? null : (k.GetValue("ProcessorNameString") as string ?? "").Trim();
            }
            catch { return null; }
        }

        internal static Row MicrocodeRow(string g)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(CpuKey))
                    return k == null ? null : MicrocodeRow(g, k.GetValue("ProcessorNameString") as string, k.GetValue("Identifier") as string, k.GetValue("Update Revision") as byte[]);
            }
            catch { return null; }
        }

        /// <param name="update">레지스트리 "Update Revision" (8바이트): 인텔은 위 4바이트, AMD는 아래 4바이트가 적재된 버전</param>
        internal static Row MicrocodeRow(string g, string name, string identifier, byte[] update)
        {
            uint rev = 0;
            if (update != null && update.Length >= 8)
            {
                rev = BitConverter.ToUInt32(update, 4);
                if (rev == 0) rev = BitConverter.ToUInt32(update, 0);
            }
            return CpuJudge.Microcode(g, (name ?? "").Trim(), identifier, rev);
        }

        internal static Row PowerPlanRow(string g)
        {
            try
            {
                ManagementObject plan = Checks.Wmi(@"root\cimv2\power", "SELECT InstanceID, ElementName, IsActive FROM Win32_PowerPlan")
                    .FirstOrDefault(p => Checks.Str(p, "IsActive") == "True");
                if (plan == null) return null;
                // InstanceID: "Microsoft:PowerPlan\{381b4222-f694-41f0-9685-ff5bb260df2e}"
                Match m = Regex.Match(Checks.Str(plan, "InstanceID"), @"\{([0-9a-fA-F-]{36})\}");
                if (!m.Success) return null;
                string id = m.Groups[1].Value;
                int ac = -1, dc = -1;
                // 설정 값의 InstanceID: "Microsoft:PowerSettingDataIndex\{계획}\AC\{설정}"
                foreach (ManagementObject s in Checks.Wmi(@"root\cimv2\power", "SELECT InstanceID, SettingIndexValue FROM Win32_PowerSettingDataIndex WHERE InstanceID LIKE '%" + MaxState + "%'"))
                {
                    string sid = Checks.Str(s, "InstanceID");
                    if (sid.IndexOf(id, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (sid.IndexOf(@"\AC\", StringComparison.OrdinalIgnoreCase) >= 0) ac = (int)Checks.Num(s, "SettingIndexValue");
                    else if (sid.IndexOf(@"\DC\", StringComparison.OrdinalIgnoreCase) >= 0) dc = (int)Checks.Num(s, "SettingIndexValue");
                }
                bool battery = false;
                try { battery = Checks.Wmi("SELECT DeviceID FROM Win32_Battery").Count > 0; } catch { }
                return CpuJudge.PowerPlan(g, new Guid(id), Checks.Str(plan, "ElementName"), ac, dc, battery);
            }
            catch { return null; }
        }

        /// <summary>
        /// 1초 동안 다른 프로세스들이 쓴 CPU % (모든 논리 CPU를 100%로)와 많이 쓴 프로그램 3개. 못 재면 NaN.
        /// </summary>
        internal static double Busy(out List<KeyValuePair<string, double>> top)
        {
            top = new List<KeyValuePair<string, double>>();
            try
            {
                int me = Process.GetCurrentProcess().Id;
                Func<Dictionary<int, KeyValuePair<string, TimeSpan>>> snap = () =>
                {
                    var d = new Dictionary<int, KeyValuePair<string, TimeSpan>>();
                    foreach (Process p in Process.GetProcesses())
                        using (p)
                        {
                            // Pid 0 is Windows' Idle process, whose time is the idle time itself.
                            // Processes this user may not read are skipped.
                            try { if (p.Id != 0 && p.Id != me) d[p.Id] = new KeyValuePair<string, TimeSpan>(p.ProcessName, p.TotalProcessorTime); }
                            catch { }
                        }
                    return d;
                };
                var before = snap();
                var sw = Stopwatch.StartNew();
                Thread.Sleep(1000);
                var after = snap();
                double all = sw.Elapsed.TotalMilliseconds * Environment.ProcessorCount;
                var used = after.Where(kv => before.ContainsKey(kv.Key))
                    .Select(kv => new KeyValuePair<string, double>(kv.Value.Key, (kv.Value.Value - before[kv.Key].Value).TotalMilliseconds * 100 / all))
                    .ToList();
                top = used.GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(gr => new KeyValuePair<string, double>(gr.Key, gr.Sum(x => x.Value)))
                    .Where(x => x.Value > 0).OrderByDescending(x => x.Value).Take(3).ToList();
                return Math.Min(100, used.Sum(x => x.Value));
            }
            catch { return double.NaN; }
        }
    }
}
