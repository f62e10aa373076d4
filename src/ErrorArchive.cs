/*
 * Counts error events in the Application and System logs by fixed rules, and clears those logs
 * while saving each one as an .evtx archive. Create clears the logs, counts the 30 days before
 * clearing from the fresh archive, and writes summary.json. List reads those summaries back. After
 * counts events since a clearing from later archives plus the live log, and Compare turns the two
 * counts into a verdict per rule. Count is the single query path for both archive files and live
 * logs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace PcCheck
{
    // 오류로그 "기록 초기화" — 비우기 전/후 이벤트 개수를 규칙별·키별로 센다.
    // 센 개수를 잃지 않도록 비울 때 evtx 파일을 원본 그대로 archive 에 보관한다.
    internal static class ErrorArchive
    {
        public const int Keep = 10;

        /// <summary>
        /// These are the logs Create clears, and each backup is named after its log with .evtx.
        /// Count looks for that same name through Rule.Log, so each Rule.Log must be one of these.
        /// </summary>
        public static readonly string[] Logs = { "Application", "System" };

        /// <summary>
        /// One counting rule: Filter selects events and KeyOf groups the matched ones. Digest.Find
        /// and Compare also use Name to pair before and after counts, so names must stay unique.
        /// </summary>
        public class Rule
        {
            public string Name;          // 사용자에게 보여줄 이름
            public string Log;           // 대상 로그(Application/System)
            public string Filter;        // XPath 안의 술어([System[...] 안에 들어간다)
            public Func<EventRecord, string> KeyOf; // 집계 키
            public Rule(string name, string log, string filter, Func<EventRecord, string> keyOf)
            { Name = name; Log = log; Filter = filter; KeyOf = keyOf; }
        }

        /// <summary>
        /// Picks the first 0x followed by eight hex digits out of a blue-screen description.
        /// </summary>
        static readonly Regex BugCheckRx = new Regex("0x[0-9a-fA-F]{8}");

        /// <summary>
        /// Each rule becomes one Item per Digest, in this order. In the blue-screen rule a null
        /// description counts as empty text and falls to 코드 미상, while a match such as 0xABCDEF12
        /// becomes 코드 0xabcdef12.
        /// </summary>
        public static readonly Rule[] Rules =
        {
            new Rule("하드웨어 오류 (WHEA)", "System",
                "Provider[@Name='Microsoft-Windows-WHEA-Logger']",
                e => "이벤트 ID " + e.Id),
            new Rule("그래픽 드라이버 응답 없음", "System",
                "Provider[@Name='Display'] and EventID=4101",
                e => "그래픽 드라이버 재시작(TDR)"),
            new Rule("그래픽 드라이버 오류", "System",
                "(Provider[@Name='nvlddmkm'] or Provider[@Name='amdkmdag'] or Provider[@Name='amdwddmg'] or Provider[@Name='igfx'] or Provider[@Name='igfxn'])"
                + " and (Level=1 or Level=2)",
                e => e.ProviderName),
            new Rule("블루스크린", "System",
                "Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting' or @Name='BugCheck'] and EventID=1001",
                e => { Match m = BugCheckRx.Match(Checks.Describe(e) ?? ""); if (!m.Success) return "코드 미상"; return "코드 " + m.Value.ToLowerInvariant(); }),
            new Rule("비정상 종료", "System",
                "Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41",
                e => "전원 끊김·강제 종료"),
            new Rule("디스크 오류", "System",
                "Provider[@Name='disk'] and (EventID=7 or EventID=11 or EventID=51 or EventID=153)",
                e => "디스크 " + Checks.DiskNumberOf(Checks.Describe(e))),
            new Rule("프로그램 충돌", "Application",
                "Provider[@Name='Application Error' or @Name='Application Hang'] and (EventID=1000 or EventID=1002)",
                e => Checks.FirstText(e, 0)),
            new Rule("서비스 오류", "System",
                "Provider[@Name='Service Control Manager'] and (EventID=7000 or EventID=7001 or EventID=7009 or EventID=7011 or EventID=7022 or EventID=7023 or EventID=7024 or EventID=7026 or EventID=7031 or EventID=7034)",
                e => Checks.FirstText(e, 0)),
        };

        // 보관 폴더들의 상위.
        public static string Root
        {
            // Each archive is a subfolder of this, named by Summary.Id, under the machine-wide
            // CommonApplicationData folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PCCheck", "logarchive"); }
        }

        /// <summary>
        /// Counts for one rule: Count is the total, Last is the newest TimeCreated seen, and ByKey
        /// splits Count by KeyOf key, so its values add up to Count.
        /// </summary>
        public class Item
        {
            public string Name;
            public int Count;
            public DateTime? Last;
            public Dictionary<string, int> ByKey = new Dictionary<string, int>();
        }

        /// <summary>
        /// Result of one Count call. Items holds one entry per Rule, and Error joins read failures
        /// while the counts gathered so far are kept.
        /// </summary>
        public class Digest
        {
            public DateTime From;
            public DateTime To;
            public List<Item> Items = new List<Item>();
            public string Error; // 일부 로그를 못 읽었을 때
            /// <summary>
            /// Derived from Items, so it is left out of the JSON.
            /// </summary>
            [ScriptIgnore] public int Total { get { return Items.Sum(i => i.Count); } }
            public Item Find(string name) { return Items.FirstOrDefault(i => i.Name == name); }
        }

        /// <summary>
        /// Stored as summary.json in its own folder. Before holds the 30 days counted from the
        /// archive right after clearing.
        /// </summary>
        public class Summary
        {
            public string Id;
            public DateTime ClearedAt;
            public string Version;
            public string Machine;
            public string Memo;
            public string ClearError;
            public Digest Before;
            /// <summary>
            /// Derived from Id. List resets Id from the folder name, so this path follows the
            /// folder that was read.
            /// </summary>
            [ScriptIgnore] public string Dir { get { return Path.Combine(Root, Id ?? ""); } }
        }

        // ================================================================
        // 집계 — evtx 파일이든 live 로그든 같은 쿼리를 쓴다
        // ================================================================

        // evtx 는 UTC 로 저장되므로 XPath 의 @SystemTime 비교도 UTC 로 한다.
        static string Utc(DateTime d) { return d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture); }
        /// <summary>
        /// JavaScriptSerializer gives DateTime values back as UTC after a round trip, so List and
        /// Normalize use this to return them to local time. Values already local or unspecified
        /// pass through unchanged.
        /// </summary>
        static DateTime Local(DateTime d) { return d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d; }

        /// <summary>
        /// Counts events from from (inclusive) to to (exclusive) for every rule. It reads Log.evtx
        /// from each given archive folder and, when live is true, the current log as well. Folders
        /// without that file are skipped quietly.
        /// </summary>
        public static Digest Count(DateTime from, DateTime to, IEnumerable<string> archiveDirs, bool live)
        {
            var dg = new Digest { From = from, To = to };
            var errs = new List<string>();
            // Both ends become UTC text with milliseconds to match how @SystemTime is stored, and
            // the upper bound is strict.
            string range = "TimeCreated[@SystemTime>='" + Utc(from) + "' and @SystemTime<'" + Utc(to) + "']";
            var dirs = (archiveDirs ?? Enumerable.Empty<string>()).ToList();

            foreach (Rule r in Rules)
            {
                // Created before any read, so a rule with no readable source still appears with
                // Count 0.
                var it = new Item { Name = r.Name };
                // 보관된 evtx 파일
                var sources = dirs.Select(dir => new KeyValuePair<string, PathType>(Path.Combine(dir, r.Log + ".evtx"), PathType.FilePath))
                    .Where(k => File.Exists(k.Key)).ToList();
                // live 이면 현재 로그도 같이 읽는다.
                if (live) sources.Add(new KeyValuePair<string, PathType>(r.Log, PathType.LogName));

                foreach (KeyValuePair<string, PathType> source in sources)
                {
                    try
                    {
                        // The rule's filter and the time range are combined inside one System[...]
                        // predicate.
                        var q = new EventLogQuery(source.Key, source.Value, "*[System[" + r.Filter + " and " + range + "]]");
                        using (var rd = new EventLogReader(q))
                        {
                            EventRecord e;
                            // The 99999 cap applies per rule across all sources, since it.Count
                            // carries over from one source to the next.
                            while (it.Count < 99999 && (e = rd.ReadEvent()) != null)
                            {
                                using (e)
                                {
                                    it.Count++;
                                    if (e.TimeCreated.HasValue && (!it.Last.HasValue || e.TimeCreated.Value > it.Last.Value))
                                        it.Last = e.TimeCreated;
                                    // A null key from KeyOf is counted under a fixed placeholder
                                    // rather than dropped.
                                    string key = r.KeyOf(e) ?? "(알 수 없음)";
                                    int n; it.ByKey.TryGetValue(key, out n); it.ByKey[key] = n + 1;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Archive failures are labelled with the archive folder name and file,
                        // such as <id>\System.evtx, and live failures with the log name. Identical
                        // messages, for example the same file failing for several rules, are kept
                        // once.
                        string label = source.Value == PathType.FilePath
                            ? Path.GetFileName(Path.GetDirectoryName(source.Key)) + "\\" + Path.GetFileName(source.Key)
                            : source.Key + " 로그";
                        string msg = label + ": " + ex.Message;
                        if (!errs.Contains(msg)) errs.Add(msg);
                    }
                }
                dg.Items.Add(it);
            }
            // Read failures do not throw; they are joined into Error and the partial counts are
            // returned.
            if (errs.Count > 0) dg.Error = string.Join("; ", errs);
            return dg;
        }

        // ================================================================
        // 보관 — 비우면서 evtx 원본을 그대로 떠 낸다(wevtutil cl 과 같은 clear+backup 경로)
        // ================================================================

        // wevtutil cl 과 같은 ClearLog API. ClearLog 로 로그를 비우면서 원본 .evtx 를 만든다.
        public static Summary Create(string memo, string version, out List<string> errors)
        {
            // Clearing errors go back through errors and are also stored in ClearError. A failed
            // log does not stop the other one.
            errors = new List<string>();
            // The folder id has one-second resolution, so two calls within the same second use the
            // same folder.
            string id = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string dir = Path.Combine(Root, id);
            Directory.CreateDirectory(dir);

            foreach (string log in Logs)
            {
                // ClearLog writes the log's events to the given .evtx path and empties the log.
                try { EventLogSession.GlobalSession.ClearLog(log, Path.Combine(dir, log + ".evtx")); }
                catch (Exception ex) { errors.Add(log + " 로그: " + ex.Message); }
            }

            // This instant is both ClearedAt and the base of the before window. Its end is now
            // plus one second, so events up to the clearing moment fall under the exclusive bound.
            // live is false because the log has just been emptied.
            DateTime now = DateTime.Now;
            var s = new Summary
            {
                Id = id, ClearedAt = now, Version = version,
                Machine = Environment.MachineName,
                Memo = string.IsNullOrWhiteSpace(memo) ? null : memo.Trim(),
                ClearError = errors.Count > 0 ? string.Join("; ", errors) : null
            };
            // 지우기 전 30일을 방금 만든 보관본에서 센다.
            s.Before = Count(now.AddDays(-30), now.AddSeconds(1), new[] { dir }, false);
            // Saved only after Before is filled, so summary.json carries the pre-clear counts.
            Save(s);
            return s;
        }

        public static void Save(Summary s)
        {
            // Written as UTF-8 without a byte order mark, and ScriptIgnore keeps Dir and Total
            // out. The folder must already exist, as Create makes it.
            File.WriteAllText(Path.Combine(s.Dir, "summary.json"),
                new JavaScriptSerializer().Serialize(s), new UTF8Encoding(false));
        }

        /// <summary>
        /// Loads every archive folder's summary.json, newest clearing first. A folder without a
        /// readable summary is skipped, and an error while listing Root returns whatever was read
        /// so far.
        /// </summary>
        public static List<Summary> List()
        {
            var list = new List<Summary>();
            try
            {
                if (!Directory.Exists(Root)) return list;
                var js = new JavaScriptSerializer();
                foreach (string d in Directory.GetDirectories(Root))
                {
                    try
                    {
                        var s = js.Deserialize<Summary>(File.ReadAllText(Path.Combine(d, "summary.json"), Encoding.UTF8));
                        if (s == null) continue;
                        // Id comes from the folder name, not the JSON, so Dir points to the folder
                        // that was actually read.
                        s.Id = Path.GetFileName(d);
                        s.ClearedAt = Local(s.ClearedAt);
                        if (s.Before != null) Normalize(s.Before);
                        list.Add(s);
                    }
                    catch { }
                }
            }
            catch { }
            return list.OrderByDescending(x => x.ClearedAt).ToList();
        }

        /// <summary>
        /// Undoes the UTC round trip on each stored time and restores a missing ByKey, which
        /// Compare reads without a null check.
        /// </summary>
        static void Normalize(Digest d)
        {
            d.From = Local(d.From); d.To = Local(d.To);
            foreach (Item i in d.Items)
            {
                if (i.Last.HasValue) i.Last = Local(i.Last.Value);
                if (i.ByKey == null) i.ByKey = new Dictionary<string, int>();
            }
        }

        // 지운 시각 이후 의 집계 — archive 의 보관본 과 live 로그 를 합쳐 센다.
        public static Digest After(Summary s, List<Summary> all)
        {
            // Each later clearing moved events out of the live log into its own archive. Those
            // archives plus the live log therefore cover all the time after s.ClearedAt.
            var dirs = all.Where(x => x.ClearedAt > s.ClearedAt).Select(x => x.Dir);
            // The end is one minute ahead so that events logged right now fall inside the
            // exclusive bound.
            return Count(s.ClearedAt, DateTime.Now.AddMinutes(1), dirs, true);
        }

        // ================================================================
        // 지우기 전/후 비교
        // ================================================================

        public class Diff
        {
            public string Name;
            public int Before;
            public int After;
            public string Verdict;   // 없음/사라짐/새로 생김/재발/다른 원인으로 발생
            /// <summary>
            /// Ok for 없음 or 사라짐, Warn for 새로 생김 or 다른 원인으로 발생, Bad for 재발.
            /// </summary>
            public St Status;        // 표시 색
            public string Detail;    // 키별 내역
        }

        // 지운 뒤에 지우기 전과 같은 키가 있으면 "재발",
        // 같은 키 없이 다른 키만 생겼으면 "다른 원인".
        public static List<Diff> Compare(Digest before, Digest after)
        {
            // One Diff per rule, in Rules order. A rule missing from either digest counts as zero.
            var result = new List<Diff>();
            foreach (Rule r in Rules)
            {
                Item ib = before.Find(r.Name) ?? new Item { Name = r.Name };
                Item ia = after.Find(r.Name) ?? new Item { Name = r.Name };

                var d = new Diff { Name = r.Name, Before = ib.Count, After = ia.Count };
                // Keys present both after and before. Example: before {디스크 0: 3} and after {디스크 0:
                // 1, 디스크 1: 2} give same = [디스크 0], so the verdict is 재발 with St.Bad; after {디스크
                // 1: 2} alone would give 다른 원인으로 발생.
                var same = ia.ByKey.Keys.Where(k => ib.ByKey.ContainsKey(k)).ToList();
                // Order matters: zero events after decides first, then zero before, and only then
                // does key overlap choose between 재발 and another cause.
                if (ia.Count == 0)
                {
                    d.Verdict = ib.Count == 0 ? "없음" : "사라짐";
                    d.Status = St.Ok;
                }
                else if (ib.Count == 0)
                {
                    d.Verdict = "새로 생김"; d.Status = St.Warn;
                }
                else if (same.Count > 0)
                {
                    d.Verdict = "재발"; d.Status = St.Bad;
                }
                else
                {
                    d.Verdict = "다른 원인으로 발생"; d.Status = St.Warn;
                }

                var sb = new StringBuilder();
                sb.AppendLine(r.Name + " — " + d.Verdict);
                sb.AppendLine("지우기 전 30일 " + ib.Count + "건"
                    + (ib.Last.HasValue ? " (마지막 " + ib.Last.Value.ToString("yyyy-MM-dd HH:mm") + ")" : "")
                    + " → 지운 뒤 " + ia.Count + "건"
                    + (ia.Last.HasValue ? " (마지막 " + ia.Last.Value.ToString("yyyy-MM-dd HH:mm") + ")" : ""));
                // Keys seen on both sides come first, then keys by after count, then by before
                // count, each descending.
                var keys = ib.ByKey.Keys.Union(ia.ByKey.Keys).OrderByDescending(k => ia.ByKey.ContainsKey(k) && ib.ByKey.ContainsKey(k)).ThenByDescending(k => ia.ByKey.ContainsKey(k) ? ia.ByKey[k] : 0).ThenByDescending(k => ib.ByKey.ContainsKey(k) ? ib.ByKey[k] : 0).ToList();
                if (keys.Count > 0) sb.AppendLine();
                foreach (string k in keys)
                {
                    int countBefore = ib.ByKey.ContainsKey(k) ? ib.ByKey[k] : 0, countAfter = ia.ByKey.ContainsKey(k) ? ia.ByKey[k] : 0;
                    // Keys seen only before get no tag.
                    string tag = countAfter > 0 && countBefore > 0 ? "  ← 재발" : countAfter > 0 ? "  ← 새로 생김" : "";
                    sb.AppendLine("■ " + k + ": " + countBefore + "건 → " + countAfter + "건" + tag);
                }
                d.Detail = sb.ToString();
                result.Add(d);
            }
            return result;
        }

        /// <summary>
        /// Rounds down within the largest unit: 45 seconds gives 방금, 59.9 minutes gives 59분, 3 h 25
        /// m gives 3시간 25분, and 2 days 5 h gives 2일 5시간.
        /// </summary>
        public static string Elapsed(TimeSpan t)
        {
            if (t.TotalMinutes < 1) return "방금";
            if (t.TotalHours < 1) return (int)t.TotalMinutes + "분";
            if (t.TotalDays < 1) return (int)t.TotalHours + "시간 " + t.Minutes + "분";
            return (int)t.TotalDays + "일 " + t.Hours + "시간";
        }
    }
}
