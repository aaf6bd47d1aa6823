#!/usr/bin/env python3
# Stand-in for zalriVia's reports and install-check server, on 127.0.0.1 only. Each POSTed JSON
# object is kept as a file in --dir (reports/ or install-checks/ by path); a report without an id,
# kind and summary is refused (400), as is anything that isn't JSON. Prints its address, then serves.
import argparse, json, os
from http.server import BaseHTTPRequestHandler, HTTPServer

a = argparse.ArgumentParser()
a.add_argument("--port", type=int, default=0)
a.add_argument("--dir", required=True)
args = a.parse_args()


class Server(BaseHTTPRequestHandler):
    def answer(self, status, text):
        body = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        try:
            item = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8"))
        except ValueError:
            return self.answer(400, '{"error":"not json"}')
        if self.path.startswith("/install-check"):
            folder, name = "install-checks", "%s-%d" % (item.get("event", "check"), len(os.listdir(args.dir)))
        elif all(item.get(k) for k in ("id", "kind", "summary")):
            folder, name = "reports", item["id"]
        else:
            return self.answer(400, '{"error":"a report needs an id, kind and summary"}')
        os.makedirs(os.path.join(args.dir, folder), exist_ok=True)
        with open(os.path.join(args.dir, folder, name + ".json"), "w", encoding="utf-8") as f:
            json.dump(item, f)
        self.answer(200, '{"ok":true}')

    def log_message(self, *a):
        pass


server = HTTPServer(("127.0.0.1", args.port), Server)
print("http://127.0.0.1:%d/" % server.server_port, flush=True)
server.serve_forever()
