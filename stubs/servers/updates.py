#!/usr/bin/env python3
# Stand-in for zalriVia's update server, on 127.0.0.1 only: serves the manifests (update.json,
# update-codex.json) and update files kept in --dir under /download/. Prints its address, then serves.
import argparse, functools
from http.server import HTTPServer, SimpleHTTPRequestHandler

a = argparse.ArgumentParser()
a.add_argument("--port", type=int, default=0)
a.add_argument("--dir", required=True)
args = a.parse_args()


class Files(SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(path[len("/download"):] if path.startswith("/download/") else "/nothing-here")

    def log_message(self, *a):
        pass


server = HTTPServer(("127.0.0.1", args.port), functools.partial(Files, directory=args.dir))
print("http://127.0.0.1:%d/download/" % server.server_port, flush=True)
server.serve_forever()
