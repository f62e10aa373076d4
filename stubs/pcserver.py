#!/usr/bin/env python3
# Stand-in (not part of the product) for the servers PCCheck talks to: the management server
# PCManager (https://remote.helpdesk.example/api/...), the update host (https://updates.example/dl/)
# and the download host (https://downloads.example/dl/), one HTTPS server told apart by Host; plus
# plain http :80 for the connectivity probe (http://www.msftconnecttest.com/connecttest.txt).
# stubs/run.sh starts it inside the namespace pcc-gw. Everything it keeps is a file under DATA:
#   reports/STAMP_PC.json   each report as received          names/PC.txt   each PC's name
#   commands/*.txt          a command line for the next poll  sent/ID.txt    delivered commands
#   results/ID.txt          each posted result ("PC code N", then the text)
#   scores.json             the test scores behind /api/compare   dl/          the files of both hosts
import json, os, ssl, statistics, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

DATA, CERT, KEY, APIKEY, BIND = sys.argv[1:6]
lock = threading.Lock()


def path(*p):
    full = os.path.join(DATA, *p)
    os.makedirs(os.path.dirname(full), exist_ok=True)
    return full


def read(*p):
    try:
        with open(path(*p), encoding="utf-8") as f: return f.read()
    except FileNotFoundError: return None


def write(text, *p):
    with open(path(*p), "w", encoding="utf-8") as f: f.write(text)


def safe(s):
    return "".join(c for c in str(s) if c.isalnum() or c in "-_")[:64] or "unknown"


def name_of(pc, body):
    # A request carrying "name" sets it ("" clears); every reply tells the name the server holds.
    if isinstance(body.get("name"), str): write(body["name"], "names", pc + ".txt")
    return read("names", pc + ".txt") or ""


def report(pc, body):
    stamp = time.strftime("%Y%m%d_%H%M%S", time.gmtime()) + "_%06d" % (time.time() % 1 * 1e6)
    write(json.dumps(body, ensure_ascii=False, indent=1), "reports", stamp + "_" + pc + ".json")
    return {"ok": True, "rows": len(body.get("rows") or []), "name": name_of(pc, body)}


def poll(pc, body):
    # Results first (stored, then confirmed in "done"), then every queued command with a new id.
    done = []
    for r in body.get("results") or []:
        rid = int(r["id"])
        write("%s code %s\n%s" % (pc, r.get("code"), r.get("text") or ""), "results", "%d.txt" % rid)
        done.append(rid)
    cmds = []
    qdir = os.path.dirname(path("commands", "x"))
    for f in sorted(os.listdir(qdir)):
        if not f.endswith(".txt"): continue
        nid = int(read("next-id") or "1")
        write(str(nid + 1), "next-id")
        line = read("commands", f).strip()
        os.replace(os.path.join(qdir, f), path("sent", "%d.txt" % nid))
        cmds.append({"id": nid, "line": line})
    return {"ok": True, "name": name_of(pc, body), "done": done, "commands": cmds}


def compare(pc, body):
    # Keeps this PC's latest score for (kind, model, seconds); the statistics are of the other PCs.
    scores = json.loads(read("scores.json") or "{}")
    key = "%s|%s|%s" % (body["kind"], body["model"], body["secs"])
    mine = scores.setdefault(key, {})
    others = [v for k, v in mine.items() if k != pc]
    mine[pc] = body["score"]
    write(json.dumps(scores, ensure_ascii=False), "scores.json")
    out = {"ok": True, "count": len(others)}
    if others:
        out["median"] = statistics.median(others)
    if len(others) >= 2:
        q = statistics.quantiles(others, n=4, method="inclusive")
        out["p25"], out["p75"] = q[0], q[2]
    return out


API = {"/api/report": report, "/api/name": lambda pc, b: {"ok": True, "name": name_of(pc, b)},
       "/api/poll": poll, "/api/compare": compare}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.headers.get("Host", ""), fmt % args))

    def send(self, code, data, ctype="application/json; charset=utf-8"):
        if not isinstance(data, bytes): data = json.dumps(data, ensure_ascii=False, separators=(",", ":")).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        host = (self.headers.get("Host") or "").split(":")[0]
        url = urlsplit(self.path)
        if host == "www.msftconnecttest.com" and url.path == "/connecttest.txt":
            return self.send(200, b"Microsoft Connect Test", "text/plain")
        if not isinstance(self.connection, ssl.SSLSocket): return self.send(404, {"ok": False})
        if host in ("updates.example", "downloads.example") and url.path.startswith("/dl/"):
            f = os.path.normpath(os.path.join(DATA, "dl", url.path[4:]))
            if f.startswith(os.path.join(DATA, "dl") + os.sep) and os.path.isfile(f):
                with open(f, "rb") as fh: return self.send(200, fh.read(), "application/octet-stream")
        if host == "remote.helpdesk.example" and url.path == "/api/health":
            return self.send(200, {"ok": True})
        if host == "remote.helpdesk.example" and url.path == "/api/speed" and self.keyed():
            # Download test: N bytes of zeros, written in 64 KiB pieces.
            n = min(int(parse_qs(url.query).get("bytes", ["0"])[0]), 1 << 30)
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(n))
            self.end_headers()
            block = bytes(65536)
            while n > 0:
                self.wfile.write(block[:min(n, 65536)]); n -= 65536
            return
        self.send(404, {"ok": False, "error": "not found"})

    def keyed(self):
        if self.headers.get("X-Api-Key") == APIKEY: return True
        self.send(401, {"ok": False, "error": "apikey"})
        return False

    def do_POST(self):
        host = (self.headers.get("Host") or "").split(":")[0]
        n = int(self.headers.get("Content-Length") or 0)
        if host != "remote.helpdesk.example" or not isinstance(self.connection, ssl.SSLSocket):
            self.rfile.read(n)
            return self.send(404, {"ok": False, "error": "not found"})
        if self.path == "/api/speed":
            # Upload test: the body is read and thrown away; the reply says how much arrived.
            got = 0
            while got < n:
                chunk = self.rfile.read(min(65536, n - got))
                if not chunk: break
                got += len(chunk)
            return self.send(200, {"ok": True, "bytes": got}) if self.keyed() else None
        body = self.rfile.read(n)
        if not self.keyed(): return
        fn = API.get(self.path)
        if fn is None: return self.send(404, {"ok": False, "error": "not found"})
        try:
            body = json.loads(body.decode("utf-8"))
            with lock: out = fn(safe(body.get("id")), body)
        except (ValueError, KeyError, TypeError) as e:
            return self.send(400, {"ok": False, "error": "%s: %s" % (type(e).__name__, e)})
        self.send(200, out)


def serve(port, tls):
    srv = ThreadingHTTPServer((BIND, port), Handler)
    srv.daemon_threads = True
    if tls:
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(CERT, KEY)
        # The handshake happens on the first read, in the request's own thread.
        srv.socket = ctx.wrap_socket(srv.socket, server_side=True, do_handshake_on_connect=False)
    return threading.Thread(target=srv.serve_forever)


if __name__ == "__main__":
    for sub in ("reports", "names", "commands", "sent", "results", "dl"): os.makedirs(os.path.join(DATA, sub), exist_ok=True)
    threads = [serve(443, True), serve(80, False)]
    for t in threads: t.start()
    for t in threads: t.join()
