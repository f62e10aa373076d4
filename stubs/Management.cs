// Stand-in for System.Management (Windows' WMI client), compiled in only off Windows, where Mono's
// throws NotImplementedException. It plays the WMI service of the stand-in machine: the program's
// WQL is evaluated over the instances in $PCC_MACHINE/wmi.json (namespace → class → instances),
// Win32_Process lists this machine's running processes (/proc), and the few methods the program
// invokes are carried out on those instances.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementScope
    {
        internal readonly string Path;
        public ManagementScope(string path) { Path = path; }
    }

    public class ObjectQuery
    {
        internal readonly string Text;
        public ObjectQuery(string query) { Text = query; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string scope, query;
        public ManagementObjectSearcher(string query) : this(@"root\cimv2", query) { }
        public ManagementObjectSearcher(string scope, string query) { this.scope = scope; this.query = query; }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope.Path, query.Text) { }
        public ManagementObjectCollection Get() { return new ManagementObjectCollection(WmiMachine.Query(scope, query)); }
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // As in WMI, a property the object does not have (or that the query did not select) is an
        // error, while a property without a value reads as null.
        public object this[string name]
        {
            get
            {
                object v;
                if (!Props.TryGetValue(name, out v)) throw new ManagementException("Not found");
                return v;
            }
            // Setting any name adds it, whereas WMI rejects a property that the class or method
            // does not declare.
            set { Props[name] = value; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal WmiMachine.Instance Source;   // null for a live Win32_Process

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            // A live Win32_Process gives an empty list here. Other objects follow only their
            // __related entries, whereas WMI follows association classes.
            return new ManagementObjectCollection(Source == null ? new List<ManagementObject>() : Source.Machine.Related(Source, relatedClass));
        }

        // Re-reads every property from the machine.
        public void Get()
        {
            // Does nothing for a live Win32_Process, whereas WMI re-reads the process's current
            // values.
            if (Source != null) Props = Source.Machine.Copy(Source, null).Props;
        }

        /// <summary>
        /// The method name is ignored and the object starts empty, whereas WMI returns the method's
        /// declared in-parameters and throws for an unknown method.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName) { return new ManagementBaseObject(); }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            // Live processes have no methods here, so Terminate or GetOwner, which WMI carries
            // out, throw. The options argument is ignored.
            if (Source == null) throw new ManagementException("Invalid method");
            return Source.Machine.Invoke(Source, methodName, inParameters ?? new ManagementBaseObject());
        }
    }

    public static class ManagementDateTimeConverter
    {
        // DMTF datetime "yyyyMMddHHmmss.ffffff+UUU" (UUU: minutes east of UTC) → local time.
        public static DateTime ToDateTime(string dmtf)
        {
            DateTime t = DateTime.ParseExact(dmtf.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            int us;
            if (int.TryParse(dmtf.Substring(15, 6), out us)) t = t.AddTicks(us * 10L);
            int offset = int.Parse(dmtf.Substring(22), CultureInfo.InvariantCulture) * (dmtf[21] == '-' ? -1 : 1);
            return DateTime.SpecifyKind(t.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }

    // The stand-in machine's WMI: its data file, the WQL evaluator and the invoked methods.
    // Method effects (drive letters) last while the program runs, until the file changes.
    internal class WmiMachine
    {
        internal class Instance
        {
            public WmiMachine Machine;
            public string Ns, Class;
            public Dictionary<string, object> Props;
        }

        static readonly object Gate = new object();
        static readonly Dictionary<string, KeyValuePair<DateTime, WmiMachine>> Loaded = new Dictionary<string, KeyValuePair<DateTime, WmiMachine>>();

        // namespace → class → instances; names compare without case as in WMI
        readonly Dictionary<string, Dictionary<string, List<Instance>>> spaces = new Dictionary<string, Dictionary<string, List<Instance>>>(StringComparer.OrdinalIgnoreCase);

        static WmiMachine Current()
        {
            string dir = Environment.GetEnvironmentVariable("PCC_MACHINE");
            if (string.IsNullOrEmpty(dir)) throw new ManagementException("WMI stand-in: PCC_MACHINE is not set");
            string file = Path.GetFullPath(Path.Combine(dir, "wmi.json"));
            if (!File.Exists(file)) throw new ManagementException("WMI stand-in: no " + file);
            lock (Gate)
            {
                DateTime stamp = File.GetLastWriteTimeUtc(file);
                KeyValuePair<DateTime, WmiMachine> m;
                if (!Loaded.TryGetValue(file, out m) || m.Key != stamp)
                    Loaded[file] = m = new KeyValuePair<DateTime, WmiMachine>(stamp, new WmiMachine(File.ReadAllText(file)));
                return m.Value;
            }
        }

        // {"char16": ["Class.Prop", ...], "namespaces": {ns: {class: [{prop: value, ...}, ...]}}}
        // JSON has no char, so char16 properties are written as one-letter strings ("" = no letter).
        WmiMachine(string json)
        {
            var root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
            object c16;
            var chars = new HashSet<string>(root.TryGetValue("char16", out c16) ? ((object[])c16).Cast<string>() : new string[0], StringComparer.OrdinalIgnoreCase);
            foreach (var ns in (Dictionary<string, object>)root["namespaces"])
            {
                var classes = spaces[ns.Key] = new Dictionary<string, List<Instance>>(StringComparer.OrdinalIgnoreCase);
                foreach (var cls in (Dictionary<string, object>)ns.Value)
                    classes[cls.Key] = ((object[])cls.Value).Select(o =>
                    {
                        var props = new Dictionary<string, object>((Dictionary<string, object>)o, StringComparer.OrdinalIgnoreCase);
                        foreach (string p in props.Keys.ToList())
                            if (chars.Contains(cls.Key + "." + p) && props[p] is string)
                                props[p] = ((string)props[p]).Length > 0 ? ((string)props[p])[0] : '\0';
                        return new Instance { Machine = this, Ns = ns.Key, Class = cls.Key, Props = props };
                    }).ToList();
            }
        }

        internal static List<ManagementObject> Query(string scope, string wql)
        {
            // A remote machine name in the scope is dropped, so the query runs on the data in
            // PCC_MACHINE's wmi.json, whereas WMI connects to that machine.
            string ns = Regex.Replace(scope, @"^\\\\[^\\]+\\", "");     // \\.\root\x → root\x
            Select q = Select.Parse(wql);
            if (ns.Equals(@"root\cimv2", StringComparison.OrdinalIgnoreCase) && q.Class.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase))
                return Processes().Where(q.Matches).Select(p => new ManagementObject { Props = q.Project(p) }).ToList();
            WmiMachine m = Current();
            lock (Gate)
                return m.Instances(ns, q.Class).Where(i => q.Matches(i.Props)).Select(i => m.Copy(i, q)).ToList();
        }

        List<Instance> Instances(string ns, string cls)
        {
            Dictionary<string, List<Instance>> classes;
            if (!spaces.TryGetValue(ns, out classes)) throw new ManagementException("Invalid namespace");
            List<Instance> list;
            if (!classes.TryGetValue(cls, out list)) throw new ManagementException("Invalid class");
            return list;
        }

        internal ManagementObject Copy(Instance i, Select q)
        {
            return new ManagementObject { Source = i, Props = q == null ? Select.Visible(i.Props) : q.Project(i.Props) };
        }

        // "__related": {"Class": {"Prop": value, ...}} names the related instances by their values.
        internal List<ManagementObject> Related(Instance i, string cls)
        {
            lock (Gate)
            {
                object rel, keys;
                var result = new List<ManagementObject>();
                if (i.Props.TryGetValue("__related", out rel) && ((Dictionary<string, object>)rel).TryGetValue(cls, out keys))
                    foreach (Instance r in Instances(i.Ns, cls))
                        if (((Dictionary<string, object>)keys).All(k => r.Props.ContainsKey(k.Key) && Select.Same(r.Props[k.Key], k.Value)))
                            result.Add(Copy(r, null));
                return result;
            }
        }

        internal ManagementBaseObject Invoke(Instance i, string method, ManagementBaseObject args)
        {
            lock (Gate)
            {
                var outArgs = new ManagementBaseObject();
                string call = i.Class + "." + method;
                if (call.Equals("Win32_PnPEntity.GetDeviceProperties", StringComparison.OrdinalIgnoreCase))
                {
                    // "__deviceProperties": {"DEVPKEY_...": data} — the requested keys the device has.
                    object all;
                    var have = i.Props.TryGetValue("__deviceProperties", out all) ? (Dictionary<string, object>)all : new Dictionary<string, object>();
                    var keys = args.Props.ContainsKey("devicePropertyKeys") ? (string[])args["devicePropertyKeys"] : have.Keys.ToArray();
                    outArgs["deviceProperties"] = keys.Where(have.ContainsKey).Select(k =>
                    {
                        var p = new ManagementBaseObject();
                        p["KeyName"] = k;
                        p["Data"] = have[k];
                        return p;
                    }).ToArray();
                    outArgs["ReturnValue"] = 0u;
                }
                else if (call.Equals("MSFT_Partition.AddAccessPath", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the form the program uses: the next free drive letter.
                    uint rv = 1;                                          // Not Supported
                    if (args.Props.ContainsKey("AssignDriveLetter") && Convert.ToBoolean(args["AssignDriveLetter"]))
                    {
                        var used = new HashSet<char>(Instances(i.Ns, i.Class).Select(p => p.Props.ContainsKey("DriveLetter") ? Convert.ToChar(p.Props["DriveLetter"]) : '\0'));
                        char free = "CDEFGHIJKLMNOPQRSTUVWXYZ".FirstOrDefault(c => !used.Contains(c));
                        rv = 2;                                           // Unspecified error: no free letter
                        if (free != '\0') { i.Props["DriveLetter"] = free; rv = 0; }
                    }
                    outArgs["ReturnValue"] = rv;
                }
                else if (call.Equals("MSFT_Partition.RemoveAccessPath", StringComparison.OrdinalIgnoreCase))
                {
                    string path = args.Props.ContainsKey("AccessPath") ? Convert.ToString(args["AccessPath"]) : "";
                    bool mine = i.Props.ContainsKey("DriveLetter") && path.Length >= 2 && path[1] == ':'
                        && char.ToUpperInvariant(path[0]) == char.ToUpperInvariant(Convert.ToChar(i.Props["DriveLetter"]));
                    if (mine) i.Props["DriveLetter"] = '\0';
                    outArgs["ReturnValue"] = mine ? 0u : 42002u;          // access path not found
                }
                else throw new ManagementException("Invalid method");
                return outArgs;
            }
        }

        // --- Win32_Process from /proc ---

        [DllImport("libc", SetLastError = true)]
        static extern long readlink(string path, byte[] buf, long size);

        static string Link(string path)
        {
            var buf = new byte[4096];
            long n = readlink(path, buf, buf.Length);
            return n > 0 ? Encoding.UTF8.GetString(buf, 0, (int)n) : null;
        }

        static string Quote(string a) { return a.Length == 0 || a.Contains(" ") ? "\"" + a + "\"" : a; }

        // Processes run for another stand-in machine (another PCC_MACHINE) are on that machine, not this one.
        static IEnumerable<Dictionary<string, object>> Processes()
        {
            string machine = "PCC_MACHINE=" + Environment.GetEnvironmentVariable("PCC_MACHINE");
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), out pid)) continue;
                string[] argv;
                string exe, name;
                try
                {
                    exe = Link(dir + "/exe");                             // null for kernel threads
                    string other = exe == null ? null : File.ReadAllText(dir + "/environ").Split('\0').FirstOrDefault(v => v.StartsWith("PCC_MACHINE=", StringComparison.Ordinal));
                    if ((other ?? "PCC_MACHINE=") != machine) continue;
                    argv = File.ReadAllText(dir + "/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                    name = exe != null ? Path.GetFileName(exe) : File.ReadAllText(dir + "/comm").Trim();
                }
                catch { continue; }                                       // exited meanwhile
                // A mono process is shown as Windows shows a .NET program: named after its .exe.
                int asm = name.StartsWith("mono", StringComparison.Ordinal)
                    ? Array.FindIndex(argv, a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) : -1;
                if (asm >= 0)
                {
                    exe = Path.Combine(Link(dir + "/cwd") ?? "/", argv[asm]);
                    name = Path.GetFileName(exe);
                    argv = new[] { exe }.Concat(argv.Skip(asm + 1)).ToArray();
                }
                else if (argv.Length > 0 && exe != null) argv[0] = exe;
                // Only these five properties exist on a live process. Any other Win32_Process
                // property reads as null when selected by name and throws after SELECT *.
                // SessionId is always 0 here, whereas Windows reports each process's own session.
                yield return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Name", name }, { "ProcessId", pid }, { "ExecutablePath", exe },
                    { "CommandLine", argv.Length > 0 ? string.Join(" ", argv.Select(Quote)) : null },
                    { "SessionId", 0u },                                  // as Mono's Process.SessionId
                };
            }
        }

        // --- WQL: SELECT * | a, b FROM Class [WHERE cond [AND cond]...];
        //     cond: Prop = literal | Prop LIKE 'pattern' | Prop IS NOT NULL ---
        internal class Select
        {
            public string Class;
            List<string> props;                                         // null for *
            readonly List<Func<Dictionary<string, object>, bool>> conds = new List<Func<Dictionary<string, object>, bool>>();

            static readonly Regex Token = new Regex(@"\G\s*('(?:[^'\\]|\\.)*'|-?\d+|\w+|\*|,|=)\s*");

            public static Select Parse(string wql)
            {
                var t = new List<string>();
                int at = 0;
                for (Match m = Token.Match(wql); m.Success && m.Length > 0; m = Token.Match(wql, at)) { t.Add(m.Groups[1].Value); at += m.Length; }
                if (at != wql.Length) throw new ManagementException("Invalid query");
                int k = 0;
                Func<string, bool> word = w => k < t.Count && t[k].Equals(w, StringComparison.OrdinalIgnoreCase) && ++k > 0;
                Func<string> next = () => { if (k >= t.Count) throw new ManagementException("Invalid query"); return t[k++]; };
                var q = new Select();
                // Only SELECT ... FROM ... WHERE with AND is parsed. OR, NOT, <, <>, double-quoted
                // strings and ASSOCIATORS OF, all of which WQL accepts, throw Invalid query here.
                if (!word("SELECT")) throw new ManagementException("Invalid query");
                if (!word("*"))
                {
                    q.props = new List<string> { next() };
                    while (word(",")) q.props.Add(next());
                }
                if (!word("FROM")) throw new ManagementException("Invalid query");
                q.Class = next();
                if (word("WHERE"))
                    do
                    {
                        string prop = next();
                        if (word("="))
                        {
                            object lit = Literal(next());
                            q.conds.Add(p => p.ContainsKey(prop) && Same(p[prop], lit));
                        }
                        else if (word("LIKE"))
                        {
                            object pat = Literal(next());
                            // WQL LIKE also takes [ ] character sets, which this pattern matches
                            // as literal brackets.
                            var rx = new Regex("^" + Regex.Escape((string)pat).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                            q.conds.Add(p => p.ContainsKey(prop) && p[prop] != null && rx.IsMatch(p[prop].ToString()));
                        }
                        else if (word("IS") && word("NOT") && word("NULL"))
                            q.conds.Add(p => p.ContainsKey(prop) && p[prop] != null);
                        else throw new ManagementException("Invalid query");
                    } while (word("AND"));
                if (k != t.Count) throw new ManagementException("Invalid query");
                return q;
            }

            static object Literal(string tok)
            {
                if (tok.StartsWith("'")) return Regex.Replace(tok.Substring(1, tok.Length - 2), @"\\(.)", "$1");
                long n;
                if (long.TryParse(tok, out n)) return n;
                throw new ManagementException("Invalid query");
            }

            // WQL compares strings without case, and numbers by value.
            internal static bool Same(object v, object lit)
            {
                if (v == null || lit == null) return false;
                if (lit is long || lit is int)
                {
                    try { return Convert.ToInt64(v) == Convert.ToInt64(lit); } catch { return false; }
                }
                return string.Equals(v.ToString(), lit.ToString(), StringComparison.OrdinalIgnoreCase);
            }

            public bool Matches(Dictionary<string, object> p) { return conds.All(c => c(p)); }

            // Selected properties only; one the instance has no value for reads as null.
            public Dictionary<string, object> Project(Dictionary<string, object> p)
            {
                if (props == null) return Visible(p);
                var r = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // A selected name that the instance lacks reads as null, whereas WMI rejects a
                // query that selects a property the class does not define.
                foreach (string n in props) { object v; p.TryGetValue(n, out v); r[n] = v; }
                return r;
            }

            // The stand-in's own entries ("__related", "__deviceProperties") are not WMI properties.
            internal static Dictionary<string, object> Visible(Dictionary<string, object> p)
            {
                var r = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // WMI objects also carry system properties such as __CLASS and __PATH. Here every
                // __ entry is removed, so reading one throws.
                foreach (var kv in p) if (!kv.Key.StartsWith("__")) r[kv.Key] = kv.Value;
                return r;
            }
        }
    }
}
