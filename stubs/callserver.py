#!/usr/bin/env python3
"""Stand-in for the call server, which is outside this project: the client's poll, ack and logs
endpoints and the teacher's call and cancel, with its state in memory, on 127.0.0.1.

    python3 stubs/callserver.py [port, default 8765] [--key KEY, default YOUR_CLIENT_KEY]
"""
import itertools, json, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

args = sys.argv[1:]
KEY = args.pop(args.index("--key") + 1) if "--key" in args else "YOUR_CLIENT_KEY"
args = [a for a in args if a != "--key"]
PORT = int(args[0]) if args else 8765

lock = threading.Lock()
calls = []  # open calls, oldest first
logs = []   # newest last
ids = itertools.count(1)


def log(kind, call):
    logs.append({"time": time.strftime("%Y-%m-%d %H:%M:%S"), "type": kind,
                 "teacher": call["teacher"], "student": call["student"], "detail": ""})


def take(call_id, kind):
    for c in calls:
        if c["id"] == call_id:
            calls.remove(c)
            log(kind, c)
            return True
    return False


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        u = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        if u.path not in ("/api/client/poll_all", "/api/logs"):
            return self.answer(404, {"error": "not found"})
        if q.get("key") != KEY:
            return self.answer(403, {"error": "bad key"})
        with lock:
            if u.path == "/api/logs":
                return self.answer(200, {"logs": logs[::-1][:int(q.get("limit", "100"))]})
            return self.answer(200, {"calls": list(calls)})

    def do_POST(self):
        d = json.loads(self.rfile.read(int(self.headers.get("Content-Length", "0"))) or b"{}")
        with lock:
            if self.path == "/api/client/ack":
                if d.get("key") != KEY:
                    return self.answer(403, {"error": "bad key"})
                return self.answer(200, {"ok": take(d.get("callId"), "acked")})
            if self.path == "/api/call":
                c = {"id": str(next(ids)), "teacher": d.get("teacher", ""), "student": d.get("student", "")}
                calls.append(c)
                log("call", c)
                return self.answer(200, {"ok": True, "id": c["id"]})
            if self.path == "/api/cancel":
                return self.answer(200, {"ok": take(d.get("callId"), "replaced")})
        self.answer(404, {"error": "not found"})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
