using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Management;

namespace PcCheck {
    // ================================================================
    //  GpuInfo — GPU-Busy ueber die GPU-Engine-Leistungsindikatoren
    // ================================================================
    internal static class GpuInfo {
        /// <summary>"GPU Busy": Summe Utilization aller G3D/Compute-Engines OHNE Eigen-Prozess
        /// (Hintergrund-Apps wie Browser/Download belasten die Grafikkarte auch, zaehlt also mit).
        /// Aus denselben Daten: Top-Verursacher.</summary>
        public static double Busy(out List<KeyValuePair<string, double>> top) {
            top = new List<KeyValuePair<string, double>>();
            try {
                // The first query only primes the formatted counters and its result is ignored.
                // The one-second wait gives the second query an interval to report over.
                Checks.Wmi("SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine");
                System.Threading.Thread.Sleep(1000);
                int myPid = Process.GetCurrentProcess().Id;
                var pidBusy = new Dictionary<int, double>();
                foreach (ManagementObject o in Checks.Wmi(
                    "SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine")) {
                    string nm = Checks.Str(o, "Name");
                    if (nm.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) < 0 &&
                        nm.IndexOf("engtype_Compute", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Match mp = Regex.Match(nm, @"^pid_(\d+)_");
                    if (!mp.Success) continue;
                    // The own process is left out so the measurement does not count its own load.
                    int pid; if (!int.TryParse(mp.Groups[1].Value, out pid) || pid == myPid) continue;
                    long u = Checks.Num(o, "UtilizationPercentage");
                    if (u <= 0) continue;
                    // One process can use several engines, so its sum may pass 100; it is capped
                    // at 100 later.
                    pidBusy[pid] = (pidBusy.ContainsKey(pid) ? pidBusy[pid] : 0) + u;
                }
                Func<int, string> procName = pid => {
                    try { using (Process p = Process.GetProcessById(pid)) return p.ProcessName; }
                    catch { return "pid " + pid; }
                };
                // Processes with the same name, compared without case, are merged. A process that
                // has already exited shows as "pid N".
                top = pidBusy.GroupBy(kv => procName(kv.Key), StringComparer.OrdinalIgnoreCase)
                    .Select(gr => new KeyValuePair<string, double>(gr.Key, Math.Min(100, gr.Sum(kv => kv.Value))))
                    .OrderByDescending(x => x.Value).Take(3).ToList();
                // Any failure returns NaN with top left empty. No busy engine gives 0.
                return Math.Min(100, pidBusy.Values.Sum());
            } catch { return double.NaN; }
        }
    }

    // ================================================================
    //  GpuSample — ein Messpunkt der GPU-Leistungs-Messung:
    //  Takt/Temperatur/Leistung/Auslastung/Lueftung je Zeitpunkt
    // ================================================================
    internal class GpuSample {
        public double Sec, Fps;
        /// <summary>
        /// NaN and -1 mark values that were not measured.
        /// </summary>
        public double ClockMHz = double.NaN, TempC = double.NaN, PowerW = double.NaN;
        public int Util = -1, FanPct = -1;
        public long FanRpm = -1, Throttle = -1;
        public int Phase;
    }
}
