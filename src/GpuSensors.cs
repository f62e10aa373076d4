/*
 * Reads GPU sensor values in two ways: it runs nvidia-smi and parses its text or CSV output, and
 * it queries Windows D3D KMT adapter data through gdi32 P/Invoke. Both paths fill Snapshot objects
 * that carry the adapter name. Read prefers the nvidia-smi entry and uses the KMT entry only when
 * no NVIDIA card matches the name. Values that are not reported keep the Snapshot defaults of NaN
 * or -1. Exceptions are swallowed and turned into NaN or a possibly partial list. The static
 * throttleField flag is shared by all calls, so once nvidia-smi rejects the throttle field, later
 * queries leave it out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace PcCheck
{
    // Læser GPU-sensorer uden tredjepartssoftware. To spor: (1) nvidia-smi – alle NVIDIA-kort,
    // bl.a. kloktilslag (clocks_throttle_reasons), PCIe-link, hukommelse og BAR1.
    // (2) D3D KMT via gdi32: temperatur, effekt og ventilator fra Windows' egne adapterdata.
    internal static class GpuSensors
    {
        // ===================== Temperaturklasser =====================
        // Slowdown-temperatur fra nvidia-smi -q -d TEMPERATURE ("GPU Slowdown Temp"); ellers NaN.
        public static double NvidiaSlowdownTemp()
        {
            // Returns NaN when no nvidia-smi executable is found. Regex.Match takes only the first
            // "GPU Slowdown Temp" line, so with several cards only the first card's value is
            // returned.
            string smi = NvidiaSmiPath(); if (smi == null) return double.NaN;
            try {
                string txt = RunTool(smi, "-q -d TEMPERATURE", 5000);
                var m = Regex.Match(txt, @"GPU Slowdown Temp\s*:\s*(\d+)\s*C");
                // For example, "GPU Slowdown Temp : 93 C" yields 93.0. A timeout makes RunTool
                // return "", so the match fails and NaN is returned.
                return m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : double.NaN;
            } catch { return double.NaN; }
        }
        /// <summary>
        /// The bands are half-open: 82.9 is Ok, 83 is Warn and 90 is Bad. Any comparison with NaN
        /// is false, so a NaN input falls through to St.Bad.
        /// </summary>
        public static St TempStatus(double c)
        {
            if (c < 83) return St.Ok;       // under 83 °C
            if (c < 90) return St.Warn;     // 83–90 °C
            return St.Bad;                  // 90 °C og derover
        }

        // ===================== Samlet resultatobjekt =====================
        public class Snapshot
        {
            /// <summary>
            /// Doubles default to NaN and integers to -1, meaning "not reported". Consumers must
            /// test for these sentinels rather than for zero.
            /// </summary>
            public string Name;
            public string Source;               // "nvidia-smi" | "Windows"
            public double TempC = double.NaN;
            public double PowerW = double.NaN;       // faktisk watt
            public double PowerLimitW = double.NaN;  // max watt (TBP)
            /// <summary>
            /// Only the KMT path sets this field. The nvidia-smi path reports PowerW and
            /// PowerLimitW instead.
            /// </summary>
            public double PowerPct = double.NaN;     // % af max
            public long   ClockGr = -1;          // aktuel core (MHz)
            public long   ClockGrMax = -1;       // max core (MHz)
            public long   ClockMem = -1;         // aktuel hukommelsesklokke (MHz)
            public long   ClockMemMax = -1;      // max hukommelsesklokke (MHz)
            /// <summary>
            /// Both paths fill this field: nvidia-smi copies clocks.max.mem into it, and KMT
            /// derives it from the perf buffer.
            /// </summary>
            public long   MemClockMaxMHz = -1;   // max hukommelsesklokke (MHz), også fra Windows
            public int    Util = -1;             // GPU-udnyttelse %
            /// <summary>
            /// Only nvidia-smi sets FanPct. The KMT path writes its fan value to FanRpm instead.
            /// </summary>
            public int    FanPct = -1;           // ventilator % af max hastighed
            public int    PcieGen = -1, PcieGenMax = -1, PcieWidth = -1, PcieWidthMax = -1; // slidser
            public int    PcieGenHostMax = -1;   // værtens maks. understøttede PCIe-gen
            public string VBios; public string PState;
            /// <summary>
            /// Parsed from hex text by Hex. It stays -1 when the field was not queried or could not
            /// be parsed.
            /// </summary>
            public long   Throttle = -1;         // clocks_throttle_reasons.active (hex)
            public long   FanRpm = -1;
            public long   MemTotalMB = -1;
            public long   MemUsedMB = -1;
            public long   Bar1MB = -1;
        }

        // ===================== KMT core =====================
        const int KMTQAITYPE_ADAPTERREGISTRYINFO = 8;
        /// <summary>
        /// These values are passed to KMT as the query type and buffer sizes. The perf reads go up
        /// to offset 56 plus 4 bytes, so PerfDataSize must stay at least 60.
        /// </summary>
        const int KMTQAITYPE_ADAPTERPERFDATA = 62;
        const int RegistryInfoSize = 2080;
        const int PerfDataSize = 64;

        public static Snapshot Read(string name)
        {
            // The name match is exact and case-sensitive. Calling Nvidia(false) skips the extra
            // MEMORY and hostmax runs of nvidia-smi.
            var snap = Nvidia(false).FirstOrDefault(x => x.Name == name); // BAR1 kun i det store spor
            // Falls back to the KMT adapters and returns null when neither source has a matching
            // name.
            return snap ?? Kmt().FirstOrDefault(x => x.Name == name);
        }

        static string NvidiaSmiPath()
        {
            // The candidates are checked in order. The first path that exists wins, and null is
            // returned when none exists.
            string[] p = {
                Secure.Tool("nvidia-smi.exe"),
                Path.Combine(Secure.ProgramFiles, @"NVIDIA Corporation\NVSMI\nvidia-smi.exe")
            };
            return p.FirstOrDefault(File.Exists);
        }

        static string RunTool(string path, string args, int timeoutMs)
        {
            // The shell is disabled so that stdout can be redirected. The output is decoded as
            // UTF-8.
            var psi = new ProcessStartInfo(path, args) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var p = Process.Start(psi))
            {
                // The read starts before WaitForExit so the pipe keeps draining, and a tool with
                // large output does not stall on a full buffer.
                var readTask = p.StandardOutput.ReadToEndAsync();
                // On timeout the process is killed, with kill errors ignored, and "" is returned.
                // Callers treat "" as no data.
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return ""; }
                return readTask.Result;
            }
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same on every locale. Any non-numeric field
        /// yields NaN.
        /// </summary>
        static double D(string s) { double v; return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN; }
        /// <summary>
        /// Math.Round rounds midpoints to even: "74.6" gives 75 and "1410.5" gives 1410. NaN maps
        /// to -1.
        /// </summary>
        static int I(string s) { double v = D(s); return double.IsNaN(v) ? -1 : (int) Math.Round(v); }
        /// <summary>
        /// The parameterless overload runs the full query, including BAR1 and the host PCIe gen.
        /// </summary>
        public static List<Snapshot> Nvidia()         => Nvidia(true);

        static long Hex(string s)
        {
            // A null input becomes "". TryParse then fails on it, so the result is -1.
            s = (s ?? "").Trim();
            // For example, "0x00000004" becomes "00000004", which parses to 4. HexNumber does not
            // accept the prefix itself.
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            long v; return long.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) ? v : -1;
        }

        // ===================== nvidia-smi (alle kort; kloktilslag KUN her) =====================
        // BAR1 (ReBAR) og værtens PCIe-gen kræver ekstra kald, derfor kun i det store spor.
        public static List<Snapshot> Nvidia(bool withBar1)
        {
            var list = new List<Snapshot>();
            string smi = NvidiaSmiPath(); if (smi == null) return list;
            try
            {
                // There are at most two attempts. The second runs only when the first returned no
                // rows while the throttle field was included.
                for (int attempt = 0; attempt < 2 && list.Count == 0; attempt++)
                {
                    bool withThrottle = throttleField;
                    // The field order must match the f[] indices below. The throttle field is
                    // appended last, as index 18.
                    string queryFields = "name,temperature.gpu,power.draw,power.limit,clocks.gr,clocks.max.gr,clocks.mem,clocks.max.mem,utilization.gpu,fan.speed,pcie.link.gen.current,pcie.link.gen.max,pcie.link.width.current,pcie.link.width.max,memory.total,memory.used,vbios_version,pstate" + (withThrottle ? ",clocks_throttle_reasons.active" : "");
                    string txt = RunTool(smi, "--query-gpu=" + queryFields + " --format=csv,noheader,nounits", 5000);
                    // nvidia-smi writes one CSV line per GPU.
                    foreach (var line in txt.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Values are trimmed because nvidia-smi puts a space after each comma.
                        var f = line.Split(',').Select(x => x.Trim()).ToArray();
                        // Lines with too few fields, such as an error message, are skipped. This
                        // can leave the list empty and trigger the retry.
                        if (f.Length < (withThrottle ? 19 : 18)) continue;
                        list.Add(new Snapshot {
                            Name = f[0], Source = "nvidia-smi",
                            TempC = D(f[1]), PowerW = D(f[2]), PowerLimitW = D(f[3]),
                            ClockGr = I(f[4]), ClockGrMax = I(f[5]), ClockMem = I(f[6]), ClockMemMax = I(f[7]),
                            MemClockMaxMHz = I(f[7]), Util = I(f[8]), FanPct = I(f[9]),
                            PcieGen = I(f[10]), PcieGenMax = I(f[11]), PcieWidth = I(f[12]), PcieWidthMax = I(f[13]),
                            MemTotalMB = I(f[14]), MemUsedMB = I(f[15]), VBios = f[16], PState = f[17],
                            Throttle = withThrottle ? Hex(f[18]) : -1
                        });
                    }
                    // The loop stops once rows were parsed, or when this attempt already ran
                    // without the throttle field.
                    if (list.Count > 0 || !withThrottle) break;
                    // Felt afvist: markér til session og prøv én gang til uden feltet.
                    throttleField = false;
                }
                if (withBar1 && list.Count > 0)
                {
                    // The BAR1 totals are matched in order of appearance and assigned to the list
                    // by index. Extra matches are ignored.
                    string q = RunTool(smi, "-q -d MEMORY", 5000);
                    var bm = Regex.Matches(q, @"BAR1 Memory Usage\s+Total\s*:\s*(\d+)\s*MiB");
                    // The regex captures only digits, so long.Parse receives a plain integer
                    // string.
                    for (int i = 0; i < bm.Count && i < list.Count; i++) list[i].Bar1MB = long.Parse(bm[i].Groups[1].Value);

                    string[] hostGenLines = RunTool(smi, "--query-gpu=pcie.link.gen.hostmax --format=csv,noheader,nounits", 5000).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    // The host gen values are applied only when the line count equals the GPU
                    // count. Otherwise PcieGenHostMax stays -1.
                    if (hostGenLines.Length == list.Count)
                    {
                        for (int i = 0; i < list.Count; i++) list[i].PcieGenHostMax = I(hostGenLines[i]);
                    }
                }
            }
            catch { }
            // Any exception is swallowed, and the rows parsed before it are still returned.
            return list;
        }

        /// <summary>
        /// The flag is static for the process lifetime and nothing sets it back to true.
        /// </summary>
        static bool throttleField = true;

        // ===================== D3D KMT (via gdi32) =====================
        [StructLayout(LayoutKind.Sequential)]
        struct EnumAdapters2 { public uint NumAdapters; public IntPtr pAdapters; }

        /// <summary>
        /// These structs are marshalled field by field, so their field order and sizes must match
        /// the native D3DKMT layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct AdapterInfo { public uint hAdapter; public uint LuidLow; public int LuidHigh; public uint NumOfSources; public int bPrecisePresentRegionsPreferred; }

        [StructLayout(LayoutKind.Sequential)]
        struct QueryAdapterInfo { public uint hAdapter; public int Type; public IntPtr pPrivateDriverData; public uint PrivateDriverDataSize; }

        [StructLayout(LayoutKind.Sequential)]
        struct CloseAdapter { public uint hAdapter; }

        /// <summary>
        /// Each call returns a status code, where zero means success.
        /// </summary>
        [DllImport("gdi32.dll")] static extern int D3DKMTEnumAdapters2(ref EnumAdapters2 e);
        [DllImport("gdi32.dll")] static extern int D3DKMTQueryAdapterInfo(ref QueryAdapterInfo q);
        [DllImport("gdi32.dll")] static extern int D3DKMTCloseAdapter(ref CloseAdapter c);

        public static List<Snapshot> Kmt()
        {
            var list = new List<Snapshot>();
            try
            {
                var enm = new EnumAdapters2();
                // The first call is made with a null pAdapters only to learn the adapter count.
                // With no adapters the method returns an empty list.
                if (D3DKMTEnumAdapters2(ref enm) != 0 || enm.NumAdapters == 0) return list;
                int aiSize = Marshal.SizeOf(typeof(AdapterInfo));
                // The array is sized as count times the marshalled AdapterInfo size.
                enm.pAdapters = Marshal.AllocHGlobal(aiSize * (int) enm.NumAdapters);
                IntPtr regBuf = Marshal.AllocHGlobal(RegistryInfoSize);
                IntPtr perfBuf = Marshal.AllocHGlobal(PerfDataSize);
                try
                {
                    // The second call fills the array. If it fails, the outer finally still frees
                    // all three buffers.
                    if (D3DKMTEnumAdapters2(ref enm) != 0) return list;
                    for (int i = 0; i < enm.NumAdapters; i++)
                    {
                        // Walks the unmanaged array one AdapterInfo stride at a time, using 64-bit
                        // pointer arithmetic.
                        var ai = (AdapterInfo) Marshal.PtrToStructure(new IntPtr(enm.pAdapters.ToInt64() + i * aiSize), typeof(AdapterInfo));
                        try
                        {
                            // Navn fra adapterens registreringsinfo
                            var q1 = new QueryAdapterInfo { hAdapter = ai.hAdapter, Type = KMTQAITYPE_ADAPTERREGISTRYINFO, pPrivateDriverData = regBuf, PrivateDriverDataSize = RegistryInfoSize };
                            // Adapters whose registry query fails are skipped, and the inner
                            // finally still closes their handle.
                            if (D3DKMTQueryAdapterInfo(ref q1) != 0) continue;
                            // The name is read as a null-terminated UTF-16 string from the start
                            // of the buffer.
                            string name = Marshal.PtrToStringUni(regBuf);

                            // The perf buffer is reused across adapters. Zeroing it keeps bytes
                            // from the previous adapter out of this one's readings.
                            for (int j = 0; j < PerfDataSize; j++) Marshal.WriteByte(perfBuf, j, 0);
                            var q2 = new QueryAdapterInfo {
                                hAdapter = ai.hAdapter, Type = KMTQAITYPE_ADAPTERPERFDATA,
                                pPrivateDriverData = perfBuf, PrivateDriverDataSize = PerfDataSize
                            };
                            var s = new Snapshot { Name = name, Source = "Windows" };
                            // If the perf query fails, the snapshot is still added with only Name
                            // and Source set.
                            if (D3DKMTQueryAdapterInfo(ref q2) == 0)
                            {
                                long memClock = Marshal.ReadInt64(perfBuf, 16);
                                int  fan     = Marshal.ReadInt32(perfBuf, 48);
                                int  power   = Marshal.ReadInt32(perfBuf, 52);
                                int  temp    = Marshal.ReadInt32(perfBuf, 56);

                                // Integer division truncates: 10501000000 gives 10501.
                                if (memClock > 0) s.MemClockMaxMHz = memClock / 1000000;
                                // Temperature and power are in tenths, so 655 gives 65.5 °C and
                                // 875 gives 87.5 %.
                                if (temp > 0)     s.TempC     = temp / 10.0;
                                if (power > 0)    s.PowerPct  = power / 10.0;
                                // A value of zero or below leaves the field at its sentinel.
                                if (fan > 0)      s.FanRpm    = fan;
                            }
                            list.Add(s);
                        }
                        finally
                        {
                            // Runs for every adapter, including ones skipped by continue.
                            var c = new CloseAdapter { hAdapter = ai.hAdapter };
                            D3DKMTCloseAdapter(ref c);
                        }
                    }
                }
                finally
                {
                    // Runs on the early return as well as on normal completion.
                    Marshal.FreeHGlobal(enm.pAdapters);
                    Marshal.FreeHGlobal(regBuf);
                    Marshal.FreeHGlobal(perfBuf);
                }
            }
            catch { }
            // Exceptions are swallowed, so a partially filled list may be returned.
            return list;
        }
    }
}
