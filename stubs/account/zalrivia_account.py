#!/usr/bin/env python3
# Stand-in for the suite's account script (account/zalrivia_account.py) and the account portal it
# opens. `open` serves a sign-in page on 127.0.0.1 and shows it in AccountWindow.exe (008); the
# page's sign-in (POST) links this computer by writing account.json where the suite keeps it.
# `sign-in EMAIL` does that linking directly, for a try; `status` prints the account, if any.
import json, os, subprocess, sys, threading, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

appdata = os.environ.get("APPDATA") or os.path.join(os.path.expanduser("~"), ".config")
account = os.path.join(appdata, "zalriVia", "account.json")


def sign_in(email):
    os.makedirs(os.path.dirname(account), exist_ok=True)
    with open(account, "w", encoding="utf-8") as f:
        json.dump({"email": email}, f)


class Portal(BaseHTTPRequestHandler):
    def page(self, body):
        data = ("<!doctype html><html><body><main class='card'>" + body + "</main></body></html>").encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.page("<h1>Sign in to zalriVia</h1><form method='post'><input name='email' type='email'><button>GO!</button></form>")

    def do_POST(self):
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8"))
        sign_in(form.get("email", [""])[0])
        self.page("<h1>You're signed in</h1>")

    def log_message(self, *a):
        pass


if sys.argv[1:2] == ["sign-in"] and len(sys.argv) == 3:
    sign_in(sys.argv[2])
elif sys.argv[1:2] == ["status"]:
    print(open(account, encoding="utf-8").read() if os.path.exists(account) else "{}")
elif sys.argv[1:2] == ["open"]:
    server = ThreadingHTTPServer(("127.0.0.1", 0), Portal)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    window = os.path.join(os.path.dirname(os.path.abspath(__file__)), "AccountWindow.exe")
    command = [window, "--url", "http://127.0.0.1:%d/link/this-computer" % server.server_port]
    sys.exit(subprocess.call((["mono"] if os.name != "nt" else []) + command))
else:
    print("usage: zalrivia_account.py open | sign-in EMAIL | status", file=sys.stderr)
    sys.exit(2)
