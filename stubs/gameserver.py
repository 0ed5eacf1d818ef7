#!/usr/bin/env python3
"""Stand-in for TSAm Online's game server (http://127.0.0.1:8801/) and web site
(http://localhost:8802/), which are not on this machine. Python standard library only.
Every answer is made from its request; each request is logged to stdout with its status,
page requests with the tsattest cookie, art requests with the asset_tier cookie."""
import hashlib, json, secrets, struct, threading, zlib
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

GAME, WEB = "http://127.0.0.1:8801", "http://localhost:8802"
TOKENS = {}    # play token -> account, given out by play.php
SESSIONS = {}  # session cookie -> account


def png(seed):
    """An 8x8 PNG in a colour taken from the seed."""
    rgb = hashlib.sha256(seed.encode()).digest()[:3]
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + rgb * 8 for _ in range(8))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", 8, 8, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def answer(self, status, body=b"", ctype="text/html; charset=utf-8", headers=(), note=""):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)
        print(f"{self.server.name} {self.command} {self.path} {status} {note}".rstrip(), flush=True)

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        cookies = {k: m.value for k, m in SimpleCookie(self.headers.get("Cookie", "")).items()}
        getattr(self, self.server.name)(url.path, query, cookies)

    def game(self, path, query, cookies):
        tier = "asset_tier=" + cookies.get("asset_tier", "-")
        if path == "/":
            attest = "tsattest=" + cookies.get("tsattest", "-")
            token = query.get("playtoken")
            if not token and cookies.get("session") not in SESSIONS:
                return self.answer(302, headers=[("Location", WEB + "/play.php")], note=attest)
            session = secrets.token_hex(8) if token else cookies["session"]
            if token:
                SESSIONS[session] = TOKENS.get(token, 0)
            body = (f"<html><head><title>TSAm Online - game</title></head><body>"
                    f"<p>token {token or '(session)'} account {SESSIONS[session]}</p>"
                    f'<img src="/img/hero.png"><img src="/get_pic_face.php?id=7&amp;v=3">'
                    f'<script src="/get_jma.php?map=1&amp;_=99"></script></body></html>').encode()
            return self.answer(200, body, headers=[("Set-Cookie", f"session={session}; Path=/"),
                                                   ("Set-Cookie", "asset_tier=native; Path=/")], note=attest)
        if path.startswith("/img/") and path.endswith(".png"):
            body = png(path)
            etag = '"' + hashlib.sha1(body).hexdigest()[:16] + '"'
            if self.headers.get("If-None-Match") == etag:
                return self.answer(304, headers=[("ETag", etag)], note=tier)
            return self.answer(200, body, "image/png", [("ETag", etag)], tier)
        day = [("Cache-Control", "max-age=86400")]
        if path.startswith("/get_pic_") and path.endswith(".php"):
            return self.answer(200, png(path + str(sorted(query.items()))), "image/png", day, tier)
        if path == "/get_jma.php":
            return self.answer(200, json.dumps({"map": query.get("map"), "tiles": [1, 2, 3]}).encode(),
                               "application/json", day, tier)
        self.answer(404)

    def web(self, path, query, cookies):
        if path == "/play.php" and "ret" in query:
            # Google sign-in stands here: a new token straight back to the launcher's relay
            token, acc = secrets.token_hex(8), query.get("acc", "1")
            TOKENS[token] = int(acc) if acc.isdigit() else 0
            return self.answer(302, headers=[("Location", f"http://127.0.0.1:{query['ret']}/?playtoken={token}&acc={acc}")])
        if path == "/pack.txt":
            pack = [f"{GAME}/img/bg{i}.png" for i in (1, 2, 3)] + [f"{GAME}/get_pic_item.php?id=4", f"{GAME}/get_jma.php?map=2"]
            return self.answer(200, "\n".join(pack).encode(), "text/plain")
        self.answer(404)


def serve(name, host, port):
    server = ThreadingHTTPServer((host, port), Handler)
    server.name = name
    server.serve_forever()


if __name__ == "__main__":
    threading.Thread(target=serve, args=("game", "127.0.0.1", 8801), daemon=True).start()
    serve("web", "localhost", 8802)
