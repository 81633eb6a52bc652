#!/usr/bin/env python3
"""Stand-in for the LanriLix account and version service (a sign-in service), for runs here.

Serves what AccountClient and DesktopVersion call, in memory:
  POST /api/auth/desktop/start    {product, challenge} -> {id, code, url, expiresIn}; prints url,
                                  the approval page, to standard output
  GET  /desktop-login?request=ID  visiting the page approves the request
  POST /api/auth/desktop/claim    {id, verifier} -> {pending: true} until approved, then token and
                                  user once; the verifier's SHA-256 must match the challenge
  GET  /api/auth/desktop/me       Bearer token -> {user}, 401 for a token that is not live
  POST /api/auth/desktop/logout   Bearer token -> revokes it, 401 for a token that is not live
  GET  /api/app/version/CODE?current=V -> always "update_required": the minimum-version gate stays
                                  in force, so the desktop start shows the update dialog.
Start: python3 stubs/account_service.py [--port 3000]; point the program at it with
FMM_SOFTWARE_URL=http://127.0.0.1:3000.
"""
import argparse, hashlib, json, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

EXPIRES_IN = 600
MIN_VERSION = "2.7"
USER = {"id": "local-user", "name": "Pengguna Lokal", "email": "pengguna@localhost"}
requests, tokens, lock = {}, {}, threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body=None, content="application/json"):
        data = (json.dumps(body) if content == "application/json" else body or "").encode()
        self.send_response(status)
        self.send_header("Content-Type", content)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return None

    def bearer(self):
        value = self.headers.get("Authorization", "")
        return value[7:] if value.startswith("Bearer ") else None

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/desktop-login":
            rid = parse_qs(url.query).get("request", [""])[0]
            with lock:
                request = requests.get(rid)
                if request and request["expires"] > time.time():
                    request["approved"] = True
                    return self.reply(200, f"<html><body><h1>Disetujui</h1><p>Kode {request['code']} terhubung.</p></body></html>", "text/html")
            return self.reply(404, "<html><body>Permintaan tidak ditemukan.</body></html>", "text/html")
        if url.path == "/api/auth/desktop/me":
            with lock:
                if self.bearer() in tokens:
                    return self.reply(200, {"user": tokens[self.bearer()]})
            return self.reply(401, {"error": "unauthorized"})
        if url.path.startswith("/api/app/version/"):
            code = url.path[len("/api/app/version/"):]
            current = parse_qs(url.query).get("current", [""])[0]
            return self.reply(200, {"code": code, "current": current, "minVersion": MIN_VERSION, "status": "update_required"})
        self.reply(404, {"error": "not found"})

    def do_POST(self):
        path, body = urlparse(self.path).path, self.body()
        if body is None:
            return self.reply(400, {"error": "invalid json"})
        if path == "/api/auth/desktop/start":
            if not isinstance(body.get("challenge"), str) or len(body["challenge"]) != 64:
                return self.reply(400, {"error": "challenge required"})
            rid, code = secrets.token_hex(16), secrets.token_hex(3).upper()
            with lock:
                requests[rid] = {"challenge": body["challenge"], "code": code, "approved": False, "expires": time.time() + EXPIRES_IN}
            url = f"http://{self.headers.get('Host')}/desktop-login?request={rid}"
            print(f"Sign-in approval address: {url}", flush=True)
            return self.reply(200, {"id": rid, "code": code, "url": url, "expiresIn": EXPIRES_IN})
        if path == "/api/auth/desktop/claim":
            with lock:
                request = requests.get(body.get("id"))
                if not request or request["expires"] <= time.time():
                    return self.reply(404, {"error": "expired"})
                if hashlib.sha256(str(body.get("verifier", "")).encode()).hexdigest() != request["challenge"]:
                    return self.reply(403, {"error": "verifier mismatch"})
                if not request["approved"]:
                    return self.reply(200, {"pending": True})
                del requests[body["id"]]
                token = secrets.token_urlsafe(32)
                tokens[token] = USER
            return self.reply(200, {"pending": False, "token": token, "user": USER})
        if path == "/api/auth/desktop/logout":
            with lock:
                if tokens.pop(self.bearer(), None) is None:
                    return self.reply(401, {"error": "unauthorized"})
            return self.reply(200, {})
        self.reply(404, {"error": "not found"})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=3000)
    ThreadingHTTPServer(("127.0.0.1", parser.parse_args().port), Handler).serve_forever()
