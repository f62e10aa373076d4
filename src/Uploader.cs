using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PcCheck
{
    // 관리 서버(PCManager)와의 교신 — 설정(pccheck-server.ini), 점검 결과 전송, PC 이름, 에이전트의 주기 교신,
    // 테스트가 쓰는 같은 모델 비교와 속도 측정.
    internal static class Uploader
    {
        internal const string DefaultUrl = "https://remote.helpdesk.example/api/report";

        public static event Action NameChanged;   // 서버 이름·저장 중인 이름·미지원이 바뀔 때(아무 스레드에서나)
        static string url, apiKey;
        public static string Url { get { return url; } }
        public static string RejectedUrl { get; private set; }
        public static bool Configured { get { return url != null; } }
        internal static bool CmdParallel { get; private set; }   // 서버 명령을 동시에 실행(cmd_parallel=1) — 에이전트가 읽음

        // 서버가 가진 이름(null = 아직 응답 없음, "" = 없음)과 서버가 아직 받지 않은 이름(null = 없음, "" = 지우기).
        static readonly object nameLock = new object();
        static volatile string serverName, pendingName;
        static volatile bool nameUnsupported;
        public static string ServerName { get { return serverName; } }
        public static string PendingName { get { return pendingName; } }
        public static bool NameUnsupported { get { return nameUnsupported; } }

        // 마지막 주기 교신의 성공·실패 시각(UTC Ticks, 0 = 없음).
        static long pollOk, pollFail;
        public static long PollOkTicks { get { return Interlocked.Read(ref pollOk); } }
        public static long PollFailTicks { get { return Interlocked.Read(ref pollFail); } }

        // exe 옆 pccheck-server.ini(url, apikey, diskless, cmd_parallel). https 가 아닌 주소와, 관리자 실행 때
        // 기본 서버가 아닌 주소는 무시하고(RejectedUrl) 기본 서버를 쓴다. apikey 가 없으면 서버 설정 없음.
        public static void LoadConfig()
        {
            LoadConfig(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "pccheck-server.ini"), Checks.IsAdmin);
        }

        internal static void LoadConfig(string ini, bool elevated)
        {
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string line in File.ReadAllLines(ini))
                {
                    int eq = line.IndexOf('=');
                    string k = eq > 0 ? line.Substring(0, eq).Trim() : "";
                    if (k.Length > 0 && k[0] != '#' && k[0] != ';') kv[k] = line.Substring(eq + 1).Trim();
                }
            }
            catch (IOException) { }   // 파일이 없으면 설정 없음
            catch (UnauthorizedAccessException) { }
            string u, key, v;
            Uri uri;
            RejectedUrl = null;
            if (!kv.TryGetValue("url", out u) || u == "") u = DefaultUrl;
            else if (u != DefaultUrl && (elevated || !Uri.TryCreate(u, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps))
            {
                RejectedUrl = u;
                u = DefaultUrl;
            }
            url = kv.TryGetValue("apikey", out key) && key != "" ? u : null;
            apiKey = key;
            Diskless.Forced = !kv.TryGetValue("diskless", out v) ? (bool?)null : v == "1" ? true : v == "0" ? false : (bool?)null;
            CmdParallel = kv.TryGetValue("cmd_parallel", out v) && v == "1";
            // 새 설정의 서버에 대해서는 아직 아는 이름이 없다.
            serverName = pendingName = null;
            nameUnsupported = false;
        }

        // 설정된 서버의 절대 주소(path 는 "/api/health" 처럼 서버 루트 기준). 설정이 없으면 null.
        public static string ApiUrl(string path)
        {
            return url == null ? null : new Uri(new Uri(url), path).ToString();
        }

        // 점검 결과를 보내고 서버 응답 본문을 준다(성공이면 "ok":true 포함). 연결·전송 실패는 예외.
        public static string Send(List<Row> rows)
        {
            var list = rows.Select(r => new Dictionary<string, object> {
                { "group", r.Group }, { "item", r.Item }, { "value", r.Value },
                { "status", r.Status.ToString().ToLowerInvariant() }, { "details", r.Details } }).ToArray();
            var body = new Dictionary<string, object> { { "rows", list } };
            // 원격 지원을 설정했으면 대시보드가 접속할 ID·무인 접속 비밀번호도 함께 간다.
            if (Remote.Id != null) body["remote"] = new Dictionary<string, object> { { "id", Remote.Id }, { "password", Remote.Password } };
            return Post(url, body);
        }

        // 이름 정리: 공백은 한 칸으로, 제어 문자는 빼고, 앞뒤 공백 없이 100자까지. 두 번 해도 같다.
        public static string CleanName(string name)
        {
            string s = Regex.Replace(Regex.Replace(name ?? "", @"\s+", " "), @"\p{Cc}", "").Trim();
            return (s.Length > 100 ? s.Substring(0, 100) : s).TrimEnd();
        }

        // 이름을 저장 중으로 두고 바로 보낸다. 보내지 못하면 다음 교신(주기 교신·전송)에 실려 간다.
        public static void SetName(string name)
        {
            pendingName = CleanName(name);
            Changed();
            var t = new Thread(() => { try { Post(ApiUrl("/api/name"), new Dictionary<string, object>()); } catch (Exception) { } });
            t.IsBackground = true;
            t.Name = "PCCheckName";
            t.Start();
        }

        // 에이전트의 주기 교신(60초보다 짧은 간격으로): 끝난 명령의 결과를 올리고 서버가 저장한 결과 번호(done)와
        // 새 명령(번호, 명령 줄)을 받는다. 이름도 함께 오간다. 성공·실패 시각을 남기고, 실패는 예외로 알린다.
        internal static List<KeyValuePair<int, string>> Poll(IList<CmdResult> results, out List<int> done)
        {
            try
            {
                var up = results.Select(r => new Dictionary<string, object> { { "id", r.Id }, { "code", r.Code }, { "text", r.Text } }).ToArray();
                string text = Post(ApiUrl("/api/poll"), new Dictionary<string, object> { { "results", up } });
                var d = Parse(text);
                if (!Ok(d)) throw new InvalidOperationException("서버 응답: " + text);
                done = ((IEnumerable)d["done"]).Cast<object>().Select(Convert.ToInt32).ToList();
                var cmds = ((IEnumerable)d["commands"]).Cast<Dictionary<string, object>>()
                    .Select(c => new KeyValuePair<int, string>(Convert.ToInt32(c["id"]), (string)c["line"])).ToList();
                Interlocked.Exchange(ref pollOk, DateTime.UtcNow.Ticks);
                return cmds;
            }
            catch (Exception)
            {
                Interlocked.Exchange(ref pollFail, DateTime.UtcNow.Ticks);
                throw;
            }
        }

        // 같은 모델 비교: 이 PC의 점수를 올리고, 같은 종류(kind)·모델·테스트 시간인 다른 PC들의 통계
        // {ok,count,median,p25,p75} JSON 을 받는다(CpuJudge/GpuJudge.Compare 가 읽음). 서버 없음·실패는 null.
        internal static string Compare(string kind, string model, int secs, long score)
        {
            if (!Configured) return null;
            try
            {
                return Post(ApiUrl("/api/compare"), new Dictionary<string, object> {
                    { "kind", kind }, { "model", model }, { "secs", secs }, { "score", score } });
            }
            catch (Exception) { return null; }
        }

        // 속도 측정 — 서버에서 bytes 바이트를 받아 버린다. progress 는 지금까지 받은 바이트 수.
        // 받은 바이트 수를 준다(취소하면 그때까지). 걸린 시간은 부르는 쪽이 잰다. 서버 없음·연결 실패는 예외.
        internal static long Download(long bytes, Action<long> progress, CancellationToken ct)
        {
            HttpWebRequest req = Request(ApiUrl("/api/speed?bytes=" + bytes), "GET");
            long got = 0;
            var buf = new byte[65536];
            try
            {
                using (WebResponse resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                {
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        got += n;
                        if (progress != null) progress(got);
                        if (ct.IsCancellationRequested) { req.Abort(); break; }
                    }
                }
            }
            catch (WebException) when (ct.IsCancellationRequested) { }
            return got;
        }

        // 속도 측정 — bytes 바이트를 서버로 올린다. progress 와 반환값은 Download 와 같다(올린 바이트 수).
        internal static long Upload(long bytes, Action<long> progress, CancellationToken ct)
        {
            HttpWebRequest req = Request(ApiUrl("/api/speed"), "POST");
            req.ContentLength = bytes;
            req.AllowWriteStreamBuffering = false;
            long sent = 0;
            var buf = new byte[65536];
            try
            {
                using (Stream s = req.GetRequestStream())
                    while (sent < bytes)
                    {
                        if (ct.IsCancellationRequested) { req.Abort(); return sent; }
                        int n = (int)Math.Min(buf.Length, bytes - sent);
                        s.Write(buf, 0, n);
                        sent += n;
                        if (progress != null) progress(sent);
                    }
                using (req.GetResponse()) { }
            }
            catch (WebException) when (ct.IsCancellationRequested) { }
            return sent;
        }

        // WinPE 의 X: 램 디스크에서 실행 중인가.
        public static bool IsPeRamDisk()
        {
            return string.Equals(Path.GetPathRoot(Application.ExecutablePath), @"X:\", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Environment.GetEnvironmentVariable("SystemDrive"), "X:", StringComparison.OrdinalIgnoreCase);
        }

        // 서버에 JSON 을 올리고 응답 본문을 준다. 식별값·컴퓨터 이름·버전·활성 어댑터와, 저장 중인 이름이 있으면
        // 그 이름이 함께 간다. HTTP 오류도 응답 본문으로 준다. 연결·전송 실패는 예외.
        static string Post(string target, Dictionary<string, object> body)
        {
            HttpWebRequest req = Request(target, "POST");
            string sent = pendingName;
            body["id"] = Id();
            body["host"] = Environment.MachineName;
            body["version"] = Updater.Current;
            if (sent != null) body["name"] = sent;
            string json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(body);
            byte[] data = Encoding.UTF8.GetBytes(json.Substring(0, json.Length - 1) + ActiveNetworkIdentity.Json() + "}");
            req.ContentType = "application/json; charset=utf-8";
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
            string text;
            using (resp)
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                text = r.ReadToEnd();
            if (text == "") text = "HTTP " + (int)resp.StatusCode + " " + resp.StatusDescription;
            Reply(Parse(text), sent, resp.StatusCode == HttpStatusCode.NotFound);
            return text;
        }

        // 응답의 name 이 서버의 이름: 보낸 이름이 그대로 저장 중이면 저장 끝. 이름을 보냈는데 name 없이 성공했거나
        // 이름 API 가 없으면(404) 서버가 이름 저장을 지원하지 않음.
        static void Reply(Dictionary<string, object> d, string sent, bool notFound)
        {
            bool changed = false;
            object n;
            lock (nameLock)
            {
                if (d != null && d.TryGetValue("name", out n) && n is string)
                {
                    changed = serverName != (string)n || nameUnsupported || (sent != null && pendingName == sent);
                    serverName = (string)n;
                    nameUnsupported = false;
                    if (sent != null && pendingName == sent) pendingName = null;
                }
                else if (sent != null && (notFound || Ok(d)) && !nameUnsupported)
                {
                    nameUnsupported = true;
                    changed = true;
                }
            }
            if (changed) Changed();
        }

        static void Changed()
        {
            Action h = NameChanged;
            if (h != null) h();
        }

        static HttpWebRequest Request(string target, string method)
        {
            if (target == null) throw new InvalidOperationException("서버 설정 없음 (pccheck-server.ini)");
            var req = (HttpWebRequest)WebRequest.Create(target);
            req.Method = method;
            req.Proxy = null;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            req.UserAgent = "PCCheck";
            req.Headers["X-Api-Key"] = apiKey;
            return req;
        }

        static Dictionary<string, object> Parse(string text)
        {
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); }
            catch (Exception) { return null; }
        }

        static bool Ok(Dictionary<string, object> d)
        {
            object ok;
            return d != null && d.TryGetValue("ok", out ok) && ok is bool && (bool)ok;
        }

        // 이 PC의 식별값 — %ProgramData%\PCCheck 에 두어 다시 설치해도 서버의 같은 행으로 이어진다.
        static string id;
        static string Id()
        {
            if (id != null) return id;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PCCheck");
            string f = Path.Combine(dir, "pc-id");
            try
            {
                string s = File.Exists(f) ? File.ReadAllText(f).Trim() : "";
                if (Regex.IsMatch(s, "^[0-9a-f]{32}$")) return id = s;
                Directory.CreateDirectory(dir);
                s = Guid.NewGuid().ToString("N");
                File.WriteAllText(f, s);
                return id = s;
            }
            catch (Exception) { return id = Guid.NewGuid().ToString("N"); }   // 쓸 수 없으면 이번 실행 동안만
        }
    }

    // 서버 명령 하나의 결과 — Id 는 그 명령의 번호, Code 는 종료 코드.
    internal sealed class CmdResult
    {
        public int Id, Code;
        public string Text;
    }
}
