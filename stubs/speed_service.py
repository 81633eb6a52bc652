#!/usr/bin/env python3
"""Stand-in for Cloudflare's speed test endpoints, for runs here.

GET /__down?bytes=N answers N bytes; POST /__up reads and discards the body. Start:
python3 stubs/speed_service.py [--port 3001]; point the program at it with
ARUSLIMIT_SPEED_URL=http://127.0.0.1:3001.
"""
import argparse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

CHUNK = bytes(65536)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        url = urlparse(self.path)
        try:
            size = int(parse_qs(url.query).get("bytes", ["0"])[0])
        except ValueError:
            size = -1
        if url.path != "/__down" or size < 0:
            return self.empty(404)
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(size))
        self.end_headers()
        while size > 0:
            part = CHUNK[:min(size, len(CHUNK))]
            self.wfile.write(part)
            size -= len(part)

    def do_POST(self):
        if urlparse(self.path).path != "/__up":
            return self.empty(404)
        remaining = int(self.headers.get("Content-Length") or 0)
        while remaining > 0:
            remaining -= len(self.rfile.read(min(remaining, 65536)) or b"x" * remaining)
        self.empty(200)

    def empty(self, status):
        self.send_response(status)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=3001)
    ThreadingHTTPServer(("127.0.0.1", parser.parse_args().port), Handler).serve_forever()
