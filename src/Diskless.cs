using System;
using System.Management;
using System.Text.RegularExpressions;

namespace PcCheck
{
    // Which machines are diskless (iSCSI or a virtual boot disk) and must never get a
    // persistent install:
    //
    //   Forced set     use it        (override from the settings file)
    //   WinPE / X:     not diskless
    //   otherwise      detect from the disk that holds the system drive
    internal static class Diskless
    {
        public static bool? Forced;  // override from the settings file; null = detect
        static bool done, on;
        static string why;
        /// <summary>
        /// A name matching VmRx is not counted, even though NameRx contains "virtual". "Msft
        /// Virtual Disk" matches both, so it does not count as diskless by name.
        /// </summary>
        static readonly Regex NameRx = new Regex("iscsi|ccboot|icafe|nxd|sanboot|vdisk|diskless|\\biet\\b|virtual", RegexOptions.IgnoreCase);
        static readonly Regex VmRx = new Regex("msft virtual|vmware|virtualbox|vbox|qemu|xen|hyper-v", RegexOptions.IgnoreCase);

        /// <summary>
        /// Detection runs once. Later reads return the cached result.
        /// </summary>
        public static bool On { get { Detect(); return on; } }
        public static string Why { get { Detect(); return why ?? ""; } }

        // Boot-disk evidence only, ignoring the override. A WMI failure reads as not diskless.
        static int hw = -1;
        public static bool HardwareOn
        {
            get
            {
                // Cached. WinPE or a PE RAM disk gives 0 without probing, and any exception also
                // gives 0.
                if (hw < 0)
                {
                    string w; bool r = false;
                    try { if (!Checks.IsWindowsPE && !Uploader.IsPeRamDisk()) r = Probe(out w); }
                    catch { }
                    hw = r ? 1 : 0;
                }
                return hw == 1;
            }
        }

        static void Detect()
        {
            if (done) return;
            // Double-checked: done is set last, so a reader that sees it also sees on and why.
            lock (NameRx)
            {
                if (done) return;
                try
                {
                    // The override wins even under WinPE.
                    if (Forced != null) { on = Forced.Value; why = "설정 파일 diskless=" + (on ? "1" : "0"); }
                    else if (!Checks.IsWindowsPE
                        && !string.Equals(Environment.GetEnvironmentVariable("SystemDrive"), "X:", StringComparison.OrdinalIgnoreCase))
                        on = Probe(out why);
                }
                catch { }
                // Set even after an exception, so a failed detection is not retried and reads as
                // not diskless.
                done = true;
            }
        }

        // The disk that hosts the system partition, judged by MSFT_Disk.BusType and its name.
        static bool Probe(out string reason)
        {
            reason = null;
            // "C:" becomes "C" to compare with the single-character DriveLetter.
            string sys = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd(':', '\\');
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            long diskNumber = -1;
            using (var parts = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DiskNumber, DriveLetter FROM MSFT_Partition")))
                foreach (ManagementObject o in parts.Get()) using (o)
                {
                    var dl = o["DriveLetter"];
                    if (dl != null && Convert.ToChar(dl).ToString().Equals(sys, StringComparison.OrdinalIgnoreCase))
                        diskNumber = Convert.ToInt64(o["DiskNumber"]);
                }
            // No partition carries the system drive letter, so the disk is not diskless.
            if (diskNumber < 0) return false;
            using (var disks = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT BusType, FriendlyName, Model FROM MSFT_Disk WHERE Number=" + diskNumber)))
                foreach (ManagementObject o in disks.Get()) using (o)
                {
                    long bus = o["BusType"] == null ? 0 : Convert.ToInt64(o["BusType"]);
                    string name = ((o["FriendlyName"] ?? "") + " " + (o["Model"] ?? "")).Trim();
                    // Bus type is checked before the name, so such a disk needs no name match.
                    if (bus == 9) { reason = "iSCSI 디스크 " + name; return true; }
                    if (NameRx.IsMatch(name) && !VmRx.IsMatch(name)) { reason = "가상 디스크 " + name; return true; }
                }
            return false;
        }
    }
}
