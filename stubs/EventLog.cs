// 대체 구현(stand-in): Windows 이벤트 로그(System.Diagnostics.Eventing.Reader) — Mono 에는 없다.
// 로그는 대체 머신 폴더(환경 변수 PCC_MACHINE)의 파일이다: eventlog\<로그 이름>.xml
// (예: eventlog\System.xml, eventlog\Microsoft-Windows-NetworkProfile\Operational.xml).
// 파일 모양 (Windows 이벤트 XML 과 같은 이름, 파일 안의 순서가 기록 순서):
//   <Events>
//     <Event>
//       <System><Provider Name="disk"/><EventID>7</EventID><Level>2</Level><TimeCreated SystemTime="2026-12-01T09:00:00Z"/></System>
//       <EventData><Data>\Device\Harddisk1\DR1</Data><Data Type="Binary">43504552...</Data></EventData>
//       <RenderingInfo><Message>설명문</Message></RenderingInfo>
//     </Event>
//   </Events>
// SystemTime 은 UTC 시각 또는 지금 기준 XML 기간(-P3DT2H = 3일 2시간 전). Type="Binary" 인 Data 는 16진수 → byte[].
// 쿼리는 코드가 만드는 XPath 모양(*[System[...]] 안의 and/or/괄호, 요소[...], 요소·@속성 비교, timediff(@SystemTime))을 실제로 평가한다.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogNotFoundException : Exception
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query) { Path = path; PathType = pathType; Query = query; }
        public bool ReverseDirection { get; set; }
        internal string Path, Query;
        internal PathType PathType;
    }

    public class EventProperty
    {
        public object Value { get; internal set; }
    }

    public class EventRecord : IDisposable
    {
        readonly XElement ev;
        internal EventRecord(XElement e) { ev = e; }
        XElement Sys(string name) { return ev.Element("System").Element(name); }

        public int Id { get { return (int)Sys("EventID"); } }
        public byte? Level { get { XElement l = Sys("Level"); return l == null ? (byte?)null : (byte)(int)l; } }
        public string ProviderName { get { return (string)Sys("Provider").Attribute("Name"); } }
        // Windows 처럼 지역 시각
        public DateTime? TimeCreated { get { return EventLogFiles.Utc((string)Sys("TimeCreated").Attribute("SystemTime")).ToLocalTime(); } }
        public IList<EventProperty> Properties
        {
            get
            {
                return ev.Elements("EventData").Elements("Data").Select(d => new EventProperty
                {
                    Value = (string)d.Attribute("Type") == "Binary"
                        ? Enumerable.Range(0, d.Value.Length / 2).Select(i => Convert.ToByte(d.Value.Substring(i * 2, 2), 16)).ToArray()
                        : (object)d.Value
                }).ToList();
            }
        }
        // 설명문이 없으면 Windows 처럼 null (공급자 메시지를 찾지 못한 경우)
        public string FormatDescription() { return (string)ev.Elements("RenderingInfo").Elements("Message").FirstOrDefault(); }
        /// <summary>
        /// Nothing is released here, unlike the Windows record, which holds a native event handle.
        /// </summary>
        public void Dispose() { }
    }

    public class EventLogReader : IDisposable
    {
        readonly Queue<XElement> found;
        public EventLogReader(EventLogQuery q)
        {
            // A FilePath query reads a file in this XML form, whereas Windows opens an exported
            // .evtx log file.
            string file = q.PathType == PathType.FilePath ? q.Path : EventLogFiles.Of(q.Path);
            Func<XElement, bool> match = new EventFilter(q.Query).Match;
            var list = EventLogFiles.Load(file).Root.Elements("Event").Where(match).ToList();
            if (q.ReverseDirection) list.Reverse();
            found = new Queue<XElement>(list);
        }
        public EventRecord ReadEvent() { return found.Count > 0 ? new EventRecord(found.Dequeue()) : null; }
        public void Dispose() { }
    }

    public class EventLogSession
    {
        public static EventLogSession GlobalSession { get; } = new EventLogSession();

        public void ClearLog(string logName) { ClearLog(logName, null); }

        // 백업 파일은 이미 있으면 실패한다 (Windows 와 같음). 기록의 시각은 UTC 그대로 옮긴다.
        public void ClearLog(string logName, string backupPath)
        {
            string file = EventLogFiles.Of(logName);
            XDocument doc = EventLogFiles.Load(file);
            if (backupPath != null)
                using (var f = new FileStream(backupPath, FileMode.CreateNew)) doc.Save(f);
            new XDocument(new XElement("Events")).Save(file);
        }
    }

    static class EventLogFiles
    {
        internal static string Of(string logName)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("PCC_MACHINE") ?? "", "eventlog", logName + ".xml");
        }

        // 읽으면서 상대 시각을 UTC 시각으로 바꾼다 — 쿼리와 백업은 고정된 시각을 본다.
        internal static XDocument Load(string file)
        {
            if (!File.Exists(file)) throw new EventLogNotFoundException("지정한 채널을 찾을 수 없습니다: " + file);
            XDocument doc = XDocument.Load(file);
            foreach (XAttribute t in doc.Root.Elements("Event").Elements("System").Elements("TimeCreated").Attributes("SystemTime"))
                t.Value = Utc(t.Value).ToString("o", CultureInfo.InvariantCulture);
            return doc;
        }

        internal static DateTime Utc(string s)
        {
            return s.StartsWith("-P") || s.StartsWith("P") ? DateTime.UtcNow + XmlConvert.ToTimeSpan(s)
                : DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }

    // XPath 술어: *[식] — 식 := 항 (or 항)*, 항 := 원자 (and 원자)*,
    // 원자 := (식) | 요소[식] | 값 연산자 리터럴, 값 := 요소 | @속성 | timediff(@속성) (지금까지의 ms)
    class EventFilter
    {
        readonly List<string> t;
        int i;
        readonly Func<XElement, bool> f;

        public EventFilter(string query)
        {
            // Only the XPath grammar described above is accepted. A structured QueryList XML
            // query, or a function such as band() that Windows accepts, throws ArgumentException
            // here.
            t = Regex.Matches(query, @"<=|>=|!=|'[^']*'|[\w.\-]+|\S").Cast<Match>().Select(m => m.Value).ToList();
            Need("*");                      // 이벤트 요소 자신
            Need("["); f = Or(); Need("]");
            if (i != t.Count) throw Bad();
        }

        public bool Match(XElement e) { return f(e); }

        Exception Bad() { return new ArgumentException("지정한 쿼리가 잘못되었습니다: " + string.Join("", t)); }
        string Next() { if (i >= t.Count) throw Bad(); return t[i++]; }
        bool Eat(string s) { if (i < t.Count && t[i] == s) { i++; return true; } return false; }
        void Need(string s) { if (!Eat(s)) throw Bad(); }

        Func<XElement, bool> Or()
        {
            Func<XElement, bool> a = And();
            while (Eat("or")) { Func<XElement, bool> l = a, r = And(); a = x => l(x) || r(x); }
            return a;
        }

        Func<XElement, bool> And()
        {
            Func<XElement, bool> a = Atom();
            while (Eat("and")) { Func<XElement, bool> l = a, r = Atom(); a = x => l(x) && r(x); }
            return a;
        }

        Func<XElement, bool> Atom()
        {
            if (Eat("(")) { Func<XElement, bool> e = Or(); Need(")"); return e; }
            Func<XElement, string> v;
            if (Eat("timediff"))
            {
                Need("("); Need("@"); string a = Next(); Need(")");
                v = x => x.Attribute(a) == null ? null
                    : (DateTime.UtcNow - EventLogFiles.Utc((string)x.Attribute(a))).TotalMilliseconds.ToString(CultureInfo.InvariantCulture);
            }
            else if (Eat("@")) { string a = Next(); v = x => (string)x.Attribute(a); }
            else
            {
                string n = Next();
                if (Eat("[")) { Func<XElement, bool> p = Or(); Need("]"); return x => x.Elements(n).Any(p); }
                v = x => (string)x.Element(n);
            }
            string op = Next(), lit = Next();
            if (!Ops.Contains(op) || !lit.StartsWith("'") && !char.IsDigit(lit[0])) throw Bad();
            lit = lit.Trim('\'');
            return x => Holds(v(x), op, lit);
        }

        static readonly string[] Ops = { "=", "!=", "<", "<=", ">", ">=" };

        // 숫자끼리는 수, 시각끼리는 시각, 나머지는 글자로 비교한다.
        static bool Holds(string a, string op, string b)
        {
            if (a == null) return false;
            double x, y;
            DateTime dx, dy;
            var inv = CultureInfo.InvariantCulture;
            const DateTimeStyles utc = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            int c = double.TryParse(a, NumberStyles.Float, inv, out x) && double.TryParse(b, NumberStyles.Float, inv, out y) ? x.CompareTo(y)
                : DateTime.TryParse(a, inv, utc, out dx) && DateTime.TryParse(b, inv, utc, out dy) ? dx.CompareTo(dy)
                : string.CompareOrdinal(a, b);
            switch (op)
            {
                case "=": return c == 0;
                case "!=": return c != 0;
                case "<": return c < 0;
                case "<=": return c <= 0;
                case ">": return c > 0;
                default: return c >= 0;
            }
        }
    }
}
