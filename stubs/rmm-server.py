#!/usr/bin/env python3
"""Stand-in for the WelsaTia RMM server: the discovery API the bridge calls, on 127.0.0.1.
Usage: stubs/rmm-server.py STATE_FILE [PORT]. STATE_FILE ({"actions": [...], "reports": [...]})
is read at start and written back after each change; requests need the X-Agent-ID /
X-Agent-Secret of stubs/credentials.json."""
import json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse, parse_qs

STATE_FILE = sys.argv[1]
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8080
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "credentials.json")) as f:
    CREDS = json.load(f)
with open(STATE_FILE) as f:
    STATE = json.load(f)
INSTALLER = b"MZ placeholder of the WelsaTia agent installer\n"


def save():
    with open(STATE_FILE + ".tmp", "w") as f:
        json.dump(STATE, f, indent=2)
    os.replace(STATE_FILE + ".tmp", STATE_FILE)


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or b"null")
        url = urlparse(self.path)
        if method == "GET" and url.path == "/agent/windows/WelsaTiaAgent.exe":
            return self.reply(200, INSTALLER, "application/octet-stream")
        if (self.headers.get("X-Agent-ID"), self.headers.get("X-Agent-Secret")) != (CREDS["DeviceId"], CREDS["DeviceSecret"]):
            return self.reply(401, {"error": "unauthorized"})
        if method == "GET" and url.path == "/api/discovery/actions/pending":
            client = parse_qs(url.query).get("clientId", [""])[0]
            return self.reply(200, [a for a in STATE["actions"] if a["status"] == "PENDING" and a.get("clientId") == client])
        if method == "PATCH" and url.path.startswith("/api/discovery/actions/"):
            action = next((a for a in STATE["actions"] if url.path == "/api/discovery/actions/" + a["id"]), None)
            if action is None:
                return self.reply(404, {"error": "unknown action"})
            action.update({k: body[k] for k in ("status", "result", "logs") if k in body})
            save()
            return self.reply(200, action)
        if method == "POST" and url.path == "/api/discovery/report":
            STATE["reports"].append(body)
            save()
            return self.reply(200, {"ok": True})
        self.reply(404, {"error": "not found"})

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PATCH(self):
        self.route("PATCH")


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
