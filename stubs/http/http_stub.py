#!/usr/bin/env python3
"""Stand-in for the outside HTTP hosts the program calls.

- The feed hosts (conteudo.bcb.gov.br, www.cattlenetwork.com): point HttpClient's
  standard http_proxy variable here; a proxied GET carries the absolute URL and is
  answered from files/<host>/<path> beside this script (404 if there is no file).
  A plain GET to this server looks under files/<Host header>/<path> the same way.
- The data forwarder's receiver: every POST or PUT, direct or proxied, is recorded
  to a folder as one JSON file (method, path, host, user, headers, body) and
  answered 200 {}. File names sort in arrival order.

Usage: python3 http_stub.py [PORT] [FOLDER]
   or: HTTP_STUB_PORT=8081 HTTP_STUB_DIR=/tmp/http-stub python3 http_stub.py
Defaults: port 8081, folder ./posts
"""
import base64
import itertools
import json
import os
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

PORT = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("HTTP_STUB_PORT", "8081"))
FOLDER = sys.argv[2] if len(sys.argv) > 2 else os.environ.get("HTTP_STUB_DIR", "posts")
FILES = os.path.join(os.path.dirname(os.path.abspath(__file__)), "files")
COUNTER = itertools.count(1)
LOCK = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def target(self):
        """Host, path and query of the request, proxied (absolute URL) or direct."""
        url = urlsplit(self.path)
        host = url.hostname if url.scheme else (self.headers.get("Host") or "").split(":")[0]
        return host, url.path or "/", url.query

    def answer(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        host, path, _ = self.target()
        file = os.path.normpath(os.path.join(FILES, host, path.lstrip("/")))
        if not file.startswith(FILES + os.sep) or not os.path.isfile(file):
            self.answer(404, b"not found", "text/plain")
            return
        with open(file, "rb") as f:
            body = f.read()
        kind = {b"<": "application/xml", b"{": "application/json"}.get(body.lstrip()[:1], "text/plain")
        self.answer(200, body, kind + "; charset=utf-8")

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            chunks = []
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                chunks.append(self.rfile.read(size))
                self.rfile.readline()
                if size == 0:
                    return b"".join(chunks)
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_POST(self):
        body = self.read_body().decode("utf-8", "replace")
        host, path, query = self.target()
        user = None
        auth = self.headers.get("Authorization", "")
        if auth.lower().startswith("basic "):
            user = base64.b64decode(auth[6:].strip()).decode("utf-8", "replace").split(":", 1)[0]
        record = {"method": self.command, "path": path + ("?" + query if query else ""), "host": host, "user": user,
                  "headers": dict(self.headers.items()), "body": body}
        with LOCK:
            name = "%s-%06d.json" % (time.strftime("%Y%m%d%H%M%S"), next(COUNTER))
            target = os.path.join(FOLDER, name)
            with open(target + ".tmp", "w", encoding="utf-8") as f:
                json.dump(record, f, ensure_ascii=False, indent=1)
            os.replace(target + ".tmp", target)
        self.answer(200, b"{}", "application/json")

    do_PUT = do_POST


if __name__ == "__main__":
    os.makedirs(FOLDER, exist_ok=True)
    with ThreadingHTTPServer(("127.0.0.1", PORT), Handler) as server:
        print("HTTP stand-in on 127.0.0.1:%d, files from %s, recording to %s" % (PORT, FILES, FOLDER), flush=True)
        server.serve_forever()
