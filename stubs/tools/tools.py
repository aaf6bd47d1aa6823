#!/usr/bin/env python3
# Stand-in for the suite's tool-page script (tools/tools.py): serves the tool's page, built from the
# --context-file it is given, and GET /api/busy on 127.0.0.1, and shows it in ToolsWindow.exe (006)
# with --url. It ends when the window closes.
import argparse, html, json, os, subprocess, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

a = argparse.ArgumentParser()
a.add_argument("--tool", required=True)
a.add_argument("--claude-bounds")
a.add_argument("--scale")
a.add_argument("--files-dir")
a.add_argument("--context-file")
args = a.parse_args()

context = {}
if args.context_file and os.path.exists(args.context_file):
    with open(args.context_file, encoding="utf-8") as f:
        context = json.load(f)
items = "".join("<li>" + html.escape(str(i.get("label", ""))) + "</li>" for i in context.get("items", []) if isinstance(i, dict))
page = ("<!doctype html><html><head><meta charset='utf-8'><title>" + html.escape(args.tool) + "</title></head><body>"
        "<h1>" + html.escape(args.tool) + "</h1><p>" + html.escape(context.get("result") or "") + "</p><ul>" + items + "</ul>"
        "<button onclick=\"window.chrome.webview.postMessage('close')\">Close</button></body></html>").encode("utf-8")


class Page(BaseHTTPRequestHandler):
    def do_GET(self):
        body = b'{"busy": false}' if self.path == "/api/busy" else page
        self.send_response(200)
        self.send_header("Content-Type", "application/json" if self.path == "/api/busy" else "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *a):
        pass


server = ThreadingHTTPServer(("127.0.0.1", 0), Page)
threading.Thread(target=server.serve_forever, daemon=True).start()
here = os.path.dirname(os.path.abspath(__file__))
window = os.path.join(here, "window", "ToolsWindow.exe")
command = [window, "--url", "http://127.0.0.1:%d/" % server.server_port]
if args.claude_bounds:
    command += ["--claude-bounds", args.claude_bounds]
if os.name != "nt":
    command = ["mono"] + command
sys.exit(subprocess.call(command))
