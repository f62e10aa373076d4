// Stand-in for RustDesk (a host program, not rebuilt here), built with `mcs rustdesk.cs
// -out:rustdesk-setup.exe` into the committed rustdesk-setup.exe that the download-host
// stand-in serves (a managed .exe, so Mono starts it without an exec bit). It is both the
// installer (--silent-install copies it to %ProgramFiles%\RustDesk\rustdesk.exe) and rustdesk.exe,
// answering the calls Remote makes. State is kept where RustDesk's Windows service keeps it:
// %windir%\ServiceProfiles\LocalService\AppData\Roaming\RustDesk\config, RustDesk2.toml (options)
// and RustDesk.toml (id, a hash of the permanent password, the service state).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

static class RustDesk
{
    static string Get(string file, string key)
    {
        string pre = key + " = '";
        string l = File.ReadAllLines(file).FirstOrDefault(x => x.StartsWith(pre));
        return l == null ? null : l.Substring(pre.Length).TrimEnd('\'');
    }
    static void Set(string file, string key, string value)
    {
        var lines = File.ReadAllLines(file).Where(x => !x.StartsWith(key + " = ")).ToList();
        lines.Add(key + " = '" + value + "'");
        File.WriteAllLines(file, lines);
    }
    static int Main(string[] a)
    {
        string cfg = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "ServiceProfiles/LocalService/AppData/Roaming/RustDesk/config");
        Directory.CreateDirectory(cfg);
        string opts = Path.Combine(cfg, "RustDesk2.toml"), main = Path.Combine(cfg, "RustDesk.toml");
        if (!File.Exists(opts)) File.WriteAllText(opts, "rendezvous_server = ''\n\n[options]\n");
        if (!File.Exists(main)) File.WriteAllText(main, "id = '" + (100000000 + new Random().Next(900000000)) + "'\n");
        string cmd = a.Length > 0 ? a[0] : "";
        switch (cmd)
        {
            case "--silent-install":
                string dir = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "RustDesk");
                Directory.CreateDirectory(dir);
                File.Copy(typeof(RustDesk).Assembly.Location, Path.Combine(dir, "rustdesk.exe"), true);
                return 0;
            case "--install-service": Set(main, "service", "running"); return 0;
            case "--get-id": Console.WriteLine(Get(main, "id")); return 0;
            case "--password":
                if (a.Length < 2 || a[1] == "") { Console.Error.WriteLine("password missing"); return 1; }
                using (var sha = SHA256.Create())
                    Set(main, "password", string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(a[1])).Select(b => b.ToString("x2"))));
                return 0;
            case "--option":
                if (a.Length < 2) { Console.Error.WriteLine("option name missing"); return 1; }
                Set(opts, a[1], a.Length > 2 ? a[2] : "");
                return 0;
            case "": File.AppendAllText(Path.Combine(cfg, "launch.log"), "window opened\n"); return 0;
            default: Console.Error.WriteLine("unknown option " + cmd); return 1;
        }
    }
}
