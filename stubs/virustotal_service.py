#!/usr/bin/env python3
"""Stand-in for VirusTotal's file report API (GET /api/v3/files/<sha256>), for runs here.

Answers from its own data file of known hashes and analysis counts (virustotal-hashes.json beside
it): 401 for an x-apikey other than the configured key, 404 for an unknown hash, else the
last_analysis_stats of the hash. Start: python3 stubs/virustotal_service.py [--port 3002]
[--key KEY] [--data FILE]; point the program at it with ARUSLIMIT_VIRUSTOTAL_URL=http://127.0.0.1:3002.
The default key is "local-test-key".
"""
import argparse, json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse

PREFIX = "/api/v3/files/"


def make_handler(key, known):
    class Handler(BaseHTTPRequestHandler):
        def reply(self, status, body):
            data = json.dumps(body).encode()
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            path = urlparse(self.path).path
            if not path.startswith(PREFIX):
                return self.reply(404, {"error": {"code": "NotFoundError"}})
            if self.headers.get("x-apikey") != key:
                return self.reply(401, {"error": {"code": "WrongCredentialsError"}})
            stats = known.get(path[len(PREFIX):].lower())
            if stats is None:
                return self.reply(404, {"error": {"code": "NotFoundError"}})
            self.reply(200, {"data": {"type": "file", "id": path[len(PREFIX):].lower(), "attributes": {"last_analysis_stats": stats}}})

        def log_message(self, *args):
            pass
    return Handler


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=3002)
    parser.add_argument("--key", default="local-test-key")
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "virustotal-hashes.json"))
    args = parser.parse_args()
    with open(args.data) as f:
        known = {k.lower(): v for k, v in json.load(f).items()}
    ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(args.key, known)).serve_forever()
