using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Management;
using System.Net.NetworkInformation;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace PcCheck
{
    class Row
    {
        public string Group, Item, Value;
        public St Status;
        public string Details;
        public Row(string group, string item, string value, St status) { Group = group; Item = item; Value = value; Status = status; }
    }

    class DiskTarget
    {
        public int Number;
        public string Name = "", Kind = "디스크";
        public long Size;
        public int Sector = 512;
        public string VolumeRoot;
        public readonly List<string> Letters = new List<string>();
        public string Mount { get { return Letters.Count > 0 ? string.Join(", ", Letters) : "마운트 안 됨"; } }
        public string Display { get { return "디스크 " + Number + " · " + Name + " · " + Kind + " · " + Checks.Size(Size) + " · " + Mount; } }
    }

    class DiskSignals
    {
        public bool IsSsd, HasSurface;
        public int ReadFails, SlowBlocks, OkBlocks;
        public double MaxLatMs;
        public bool HasRandom;
        public int RndFails;
        // SMART / 장치 카운터 (-1 은 "알 수 없음")
        public long Health = -1, Wear = -1, UncorrRead = -1, UncorrWrite = -1, TempC = -1;
        public int IoErrors = -1;
        public double MinMBs = double.NaN;
        public double RndMaxMs = double.NaN, RndAvgMs = double.NaN;
    }

    class DiskVerdict
    {
        public St Status;
        public string Conclusion;
        public readonly List<string> Reasons = new List<string>();
        public St SuitStatus;
        public string Suitability;
    }

    class TempMount : IDisposable
    {
        ManagementObject part;
        string accessPath;
        public string Root, Fs;
        public long Free, Total;
        public string Error;
        public bool Ok { get { return Root != null; } }
        internal void Bind(ManagementObject p, string ap) { part = p; accessPath = ap; }
        /// <summary>
        /// Removes the temporary access path, ignoring errors. The fields are cleared so that a
        /// second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (part == null || accessPath == null) return;
            try
            {
                ManagementBaseObject inParams = part.GetMethodParameters("RemoveAccessPath");
                inParams["AccessPath"] = accessPath;
                part.InvokeMethod("RemoveAccessPath", inParams, null);
            }
            catch { }
            accessPath = null; part = null;
        }
    }

    static class ActiveNetworkIdentity
    {
        static readonly object Gate = new object();
        static Snapshot cached;
        static long capturedAt;
        static readonly Regex Virtual = new Regex("TAP-|Tunnel|VPN|Virtual|Hyper-V|vEthernet|VMware|VirtualBox|Bluetooth|Loopback|WireGuard|Wintun|WAN Miniport|ZeroTier|Tailscale|Npcap|Docker|WSL", RegexOptions.IgnoreCase);
        internal sealed class Adapter { public string Name, Description, Kind, Mac; public bool LocalAddress; }
        internal sealed class Candidate { public string Name, Description; public NetworkInterfaceType Type; public OperationalStatus Status; public byte[] Address; }
        internal sealed class Snapshot
        {
            public bool Success;
            public List<Adapter> Adapters = new List<Adapter>();
            public string Macs { get { return string.Join(",", Adapters.Select(a=>a.Mac).Distinct(StringComparer.Ordinal).OrderBy(m=>m,StringComparer.Ordinal).ToArray()); } }
        }
        internal static Snapshot Select(IEnumerable<Candidate> candidates)
        {
            var snapshot=new Snapshot{Success=true};
            foreach(var candidate in candidates)
            {
                if(candidate==null || candidate.Status!=OperationalStatus.Up) continue;
                bool wireless=candidate.Type==NetworkInterfaceType.Wireless80211;
                bool wired=candidate.Type==NetworkInterfaceType.Ethernet||candidate.Type==NetworkInterfaceType.GigabitEthernet||candidate.Type==NetworkInterfaceType.FastEthernetT||candidate.Type==NetworkInterfaceType.FastEthernetFx;
                if(!wireless&&!wired) continue;
                string name=candidate.Name??"";
                string description=candidate.Description??"";
                if(Virtual.IsMatch(name+" "+description)) continue;
                byte[] raw=candidate.Address;
                if(raw==null||raw.Length!=6) continue;
                // Skips all-zero addresses and multicast ones, which have the low bit of the first
                // byte set.
                if(raw.All(x=>x==0)||(raw[0]&1)!=0) continue;
                // LocalAddress marks a locally administered MAC, which has bit 0x02 of the first
                // byte set.
                snapshot.Adapters.Add(new Adapter{Name=name,Description=description,Kind=wireless?"wifi":"ethernet",Mac=BitConverter.ToString(raw).ToLowerInvariant(),LocalAddress=(raw[0]&2)!=0});
            }
            // Sorting before the dedupe and the cap keeps the result stable between calls. Only
            // one entry is kept per MAC+name pair, and at most 8 are kept.
            snapshot.Adapters=snapshot.Adapters.OrderBy(a=>a.Mac,StringComparer.Ordinal).ThenBy(a=>a.Name,StringComparer.Ordinal).GroupBy(a=>a.Mac+"\n"+a.Name,StringComparer.Ordinal).Select(g=>g.First()).Take(8).ToList();
            return snapshot;
        }
        internal static Snapshot Capture()
        {
            lock(Gate)
            {
                long now=Stopwatch.GetTimestamp();
                // Reuses the last snapshot for 5 seconds. Stopwatch ticks divided by Frequency
                // give seconds.
                if(cached!=null&&(now-capturedAt)/(double)Stopwatch.Frequency<5.0) return cached;
                try
                {
                    var candidates=new List<Candidate>();
                    bool adapterFailed=false;
                    foreach(NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        try
                        {
                            candidates.Add(new Candidate{Name=nic.Name,Description=nic.Description,Type=nic.NetworkInterfaceType,Status=nic.OperationalStatus,Address=nic.GetPhysicalAddress().GetAddressBytes()});
                        }
                        catch { adapterFailed=true; }
                    }
                    // If any adapter throws, the whole snapshot is left with Success false, so
                    // Json writes nothing rather than a partial adapter list.
                    cached=adapterFailed?new Snapshot():Select(candidates);
                }
                catch { cached=new Snapshot(); }
                // The timestamp is also set after a failure, so a failed capture is reused for the
                // same 5 seconds.
                capturedAt=now;
                return cached;
            }
        }
        internal static string Json(Snapshot snapshot)
        {
            if(!snapshot.Success)return "";
            var rows=snapshot.Adapters.Select(a=>new Dictionary<string,object>{{"name",a.Name},{"description",a.Description},{"kind",a.Kind},{"mac",a.Mac},{"local_address",a.LocalAddress}}).ToArray();
            var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();
            // Returns a fragment that starts with a comma, meant to be spliced into an existing
            // JSON object. It is an empty string when the capture failed.
            return ",\"active_macs\":"+serializer.Serialize(snapshot.Macs)+",\"active_adapters\":"+serializer.Serialize(rows);
        }
        public static string Json()
        {
            return Json(Capture());
        }
    }

    static class Groups
    {
        public const string Sys="시스템", Os="운영체제", Cpu="CPU", Mem="메모리", Gpu="그래픽카드", Disk="저장장치", Net="네트워크", Log="최근 30일 오류 기록", Test="테스트 결과";
        public static readonly string[] Order={Sys,Os,Cpu,Mem,Gpu,Disk,Net,Log,Test};
    }

    class Step
    {
        public string Group;
        public Func<List<Row>> Run;
        public Step(string group, Func<List<Row>> run) { Group=group; Run=run; }
    }
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Secure.Harden(Application.ExecutablePath);
            // OR adds TLS 1.2 and keeps the protocols that are already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Uploader.LoadConfig();
            if (!Handoff.Arrive(args, Updater.Current, Handoff.OpenTrusted)) return 0;

            if (Array.IndexOf(args,"/agent") >= 0) { if (Checks.IsAdmin) Environment.CurrentDirectory = Secure.SystemDir; Agent.RunBlocking(); return 0; }

            int s = Array.IndexOf(args,"/send");
            if (s >= 0)
            {
                var rows = new List<Row>();
                foreach (var st in Checks.Steps) rows.AddRange(Checks.Safe(st));
                string result;
                try { result = Uploader.Configured ? Uploader.Send(rows) : "NO_CONFIG"; }
                catch (Exception ex) { result = "ERROR: " + ex.Message; }
                // The result file is UTF-8 without a BOM. The exit code is 0 only when the
                // response contains "ok":true.
                if (s+1 < args.Length) { try { File.WriteAllText(args[s+1], result, new System.Text.UTF8Encoding(false)); } catch {} }
                return result.Contains("\"ok\":true") ? 0 : 1;
            }

            int r = Array.IndexOf(args,"/remote");
            if (r >= 0)
            {
                string result;
                try {
                    bool launch = Array.IndexOf(args,"/launch")>=0;
                    // /force skips the check for a registration on another server.
                    string other = Array.IndexOf(args,"/force")>=0 ? null : Remote.OtherServer();
                    if (other!=null) throw new Exception("이 PC의 RustDesk 가 다른 서버("+other+")에 등록되어 있어 바꾸지 않았습니다. 바꾸려면 /force");
                    result = Remote.Setup(null, launch);
                    if (Uploader.Configured) {
                        var rows=new List<Row>();
                        foreach (var st in Checks.Steps) rows.AddRange(Checks.Safe(st));
                        try { Uploader.Send(rows); result += " | sent"; }
                        catch (Exception ex) { result += " | send failed: " + ex.Message; }
                    }
                } catch (Exception ex) { result = "ERROR: " + ex.Message; }
                if (r+1 < args.Length) { try { File.WriteAllText(args[r+1], result, new System.Text.UTF8Encoding(false)); } catch {} }
                // Success is read from the result text, so changing the wording of Remote.Setup
                // changes the exit code.
                return (result.Contains("완료") || result.Contains("ID ")) ? 0 : 1;
            }

            int d = Array.IndexOf(args,"/diskscan");
            // Needs both a disk number and an output path. A number that cannot be parsed becomes
            // 0, and a disk that is not found is still tested under a placeholder name.
            if (d >= 0 && d+2 < args.Length)
            {
                int number; int.TryParse(args[d+1], out number);
                var target = Checks.DiskTargets().FirstOrDefault(x=>x.Number==number)
                          ?? new DiskTarget { Number=number, Name="(알 수 없음)" };
                var rows = Tests.Disk(target, null, System.Threading.CancellationToken.None);
                File.WriteAllText(args[d+2], Report.Build(rows), new System.Text.UTF8Encoding(true));
                return 0;
            }

            int rp = Array.IndexOf(args,"/report");
            if (rp >= 0 && rp+1 < args.Length)
            {
                var rows = new List<Row>();
                foreach (var st in Checks.Steps) rows.AddRange(Checks.Safe(st));
                if (args.Contains("/full"))
                {
                    rows.AddRange(Tests.Cpu(10, null, System.Threading.CancellationToken.None));
                    rows.AddRange(Tests.Gpu(15, null, System.Threading.CancellationToken.None));
                    rows.AddRange(Tests.Memory(null, System.Threading.CancellationToken.None));
                    // 검증 대상은 시스템 볼륨이 있는 디스크다. 볼륨 뒤의 디스크를
                    // 찾지 못하면 디스크 테스트를 하지 않는다.
                    string sysLetter = Path.GetPathRoot(Secure.SystemDir).TrimEnd('\\');
                    // For example, C:\Windows\system32 gives the root C:\ and then "C:", so
                    // Letters must hold entries in that form.
                    var target = Checks.DiskTargets().FirstOrDefault(x => x.Letters.Any(z => string.Equals(z, sysLetter, StringComparison.OrdinalIgnoreCase)));
                    if (target != null)
                        rows.AddRange(Tests.Disk(target, null, System.Threading.CancellationToken.None));
                    rows.AddRange(Tests.NetSpeed(null, System.Threading.CancellationToken.None));
                    rows.AddRange(Tests.NetStability(20, null, System.Threading.CancellationToken.None));
                }
                File.WriteAllText(args[rp+1], Report.Build(rows), new System.Text.UTF8Encoding(true));
                return 0;
            }

            bool launching = Array.IndexOf(args,"/autostart") >= 0;
            // An autostart launch exits when autorun is not wanted or another copy is already
            // running.
            if (launching && (!AutoRun.Wanted() || AutoRun.Running())) return 0;

            Updater.CleanupOld();
            // Old install files are cleaned up only by an elevated copy running from the install
            // directory, never under Windows PE.
            try { if (Checks.IsAdmin && !Checks.IsWindowsPE && string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(Path.Combine(Secure.InstallDir, "PCCheck.exe")), StringComparison.OrdinalIgnoreCase)) Installer.CleanupOld(Secure.InstallDir); }
            catch (Exception) { }
            Updater.Disabled = Array.IndexOf(args,"/noupdate") >= 0;
            // A child started with /updated skips the update check, so an update cannot relaunch
            // itself in a loop.
            if (Array.IndexOf(args,"/updated") < 0 && !Updater.Disabled)
            {
                try { if (Updater.CheckAndUpdate(args)) return 0; } catch { }
            }

            if (!Checks.IsAdmin)
            {
                try
                {
                    var list = new List<string>(args);
                    // The elevated copy gets /updated so it does not check for updates again,
                    // unless RetryElevated asks for a second check.
                    if (!list.Contains("/updated") && !Updater.RetryElevated) list.Add("/updated");
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath) { Arguments = string.Join(" ", list.Select(QuoteArg).ToArray()), Verb = "runas", UseShellExecute = true });
                    return 0;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }

            bool autostart = (Array.IndexOf(args,"/autostart") >= 0);
            bool trayPrompted = (Array.IndexOf(args,"/tray") >= 0);
            bool hidden = autostart || trayPrompted;
            bool updatedChild = (Array.IndexOf(args,"/updated") >= 0);

            // Wait times: 60 s while a handoff is pending, 20 s for a hidden updated child and 2 s
            // for a visible one, and otherwise no wait at all.
            bool gotSingle = AutoRun.TakeInstance(Handoff.Pending != null ? 60000 : updatedChild ? (hidden ? 20000 : 2000) : 0);
            // Only a visible, non-handoff launch may replace older instances, and then it waits up
            // to 10 s for the lock.
            if (!gotSingle && !hidden && Handoff.Pending == null && Updater.ReplaceOldInstances())
                gotSingle = AutoRun.TakeInstance(10000);
            if (!gotSingle)
            {
                // The losing copy asks the running one to show its window, unless it was meant to
                // stay hidden.
                if (!hidden && Handoff.Pending == null && Array.IndexOf(args, "/tray") < 0) AutoRun.SignalShow();
                return 0;
            }

            if (Checks.IsAdmin)
            {
                Environment.CurrentDirectory = Secure.SystemDir;
                // Migration runs on a background thread so it does not hold up the window and does
                // not keep the process alive.
                var migrate = new Thread(AutoRun.MigrateTask) { IsBackground = true, Name = "PCCheckAutoRunMigrate" };
                migrate.Start();
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The window starts in the tray for autostart, for /tray, or when Diskless.On is set.
            Application.Run(new MainForm(autostart || Array.IndexOf(args,"/tray")>=0 || Diskless.On));
            return 0;
        }

        /// <summary>
        /// Builds one argument in the quoting the Windows command-line parser expects. Backslashes
        /// count only when they come before a quote, so a run of n backslashes before '"' becomes
        /// 2n+1, and a run before the closing quote becomes 2n. For example, a\"b becomes "a\\\"b"
        /// and C:\x y\ becomes "C:\x y\\".
        /// </summary>
        internal static string QuoteArg(string arg)
        {
            // An empty argument is quoted as "" so it survives as its own argument instead of
            // vanishing.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { slashes++; continue; }
                if (c == '"') sb.Append('\\', slashes * 2 + 1).Append('"');
                else sb.Append('\\', slashes).Append(c);
                slashes = 0;
            }
            sb.Append('\\', slashes * 2).Append('"');
            return sb.ToString();
        }
    }
}
