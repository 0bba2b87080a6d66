"""Stand-in of the publisher's launcher server, for running and testing the launcher here.

Serves the routes the launcher calls, over HTTPS on 127.0.0.1 with the self-signed certificate in
stubs/: sign-in, me and logout, server status, the signed update manifest built from a game folder,
and byte ranges of the package. It has no publisher key and signs the manifest with a key of its
own, so the launcher refuses the update. Python standard library and the openssl command only.

    python3 stubs/server.py PORT [--accounts FILE] [--status FILE] [--game FOLDER] [--sequence N]
"""
import argparse
import base64
import gzip
import hashlib
import json
import os
import re
import secrets
import ssl
import subprocess
import tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))


def load_accounts(path):
    """One account a line: name password active (1 or 0)."""
    accounts = {}
    with open(path, encoding="utf-8") as lines:
        for line in lines:
            if line.strip():
                name, password, active = line.split()
                accounts[name] = (password, active == "1")
    return accounts


def build_release(folder, sequence):
    """Packs every file of the folder as one gzip member, back to back, and describes them."""
    paths = sorted(os.path.relpath(os.path.join(d, f), folder).replace(os.sep, "/")
                   for d, _, files in os.walk(folder) for f in files)
    exe = next(p for p in paths if re.fullmatch(r"EasternGambit-[0-9.]+\.exe", p))
    pack, files, size = b"", [], 0
    for path in paths:
        with open(os.path.join(folder, path), "rb") as source:
            data = source.read()
        member = gzip.compress(data)
        files.append({"path": path, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data),
                      "offset": len(pack), "compressed": len(member)})
        pack += member
        size += len(data)
    release = {"schema": 1, "sequence": sequence, "version": exe[len("EasternGambit-"):-len(".exe")],
               "exe": exe, "notes": "Сборка стенда.", "pack": hashlib.sha256(pack).hexdigest(),
               "size": size, "download": len(pack), "files": files}
    return release, pack


def sign(payload):
    """Signs with a key made for this run, not the publisher's."""
    with tempfile.TemporaryDirectory() as work:
        key = os.path.join(work, "key.pem")
        subprocess.run(["openssl", "genrsa", "-out", key, "3072"], check=True, capture_output=True)
        return subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=payload,
                              check=True, capture_output=True).stdout


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def send(self, code, body, kind="application/json", headers=()):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def bearer(self):
        header = self.headers.get("Authorization", "")
        token = header[len("Bearer "):] if header.startswith("Bearer ") else None
        return token if token in self.server.tokens else None

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        if self.path == "/api/launcher/login":
            try:
                request = json.loads(body)
                password, active = self.server.accounts[request["username"]]
            except (ValueError, KeyError, TypeError):
                password, active = None, False
            if password is None or not secrets.compare_digest(password, str(request.get("password"))):
                return self.send(401, {"error": "Неверное имя пользователя или пароль."})
            token = secrets.token_urlsafe(32)
            self.server.tokens[token] = request["username"]
            return self.send(200, {"token": token, "username": request["username"], "active": active})
        if self.path == "/api/launcher/logout":
            self.server.tokens.pop(self.bearer(), None)
            return self.send(200, {})
        self.send(404, {"error": "not found"})

    def do_GET(self):
        if self.path == "/api/status":
            with open(self.server.status, encoding="utf-8") as status:
                return self.send(200, json.load(status))
        user = self.server.tokens.get(self.bearer())
        if self.path == "/api/launcher/me":
            if user is None:
                return self.send(401, {"error": "Сеанс истёк. Войдите снова."})
            return self.send(200, {"username": user, "active": self.server.accounts[user][1]})
        if self.path.startswith("/updates/") and user is None:
            return self.send(401, {"error": "Войдите в аккаунт."})
        if self.path == "/updates/manifest.json":
            return self.send(200, self.server.manifest)
        if self.path == "/updates/" + self.server.release["pack"] + ".bin":
            pack = self.server.pack
            match = re.fullmatch(r"bytes=(\d+)-(\d+)", self.headers.get("Range", ""))
            if not match or int(match[1]) > int(match[2]) or int(match[2]) >= len(pack):
                return self.send(416, b"", "application/octet-stream",
                                 [("Content-Range", "bytes */%d" % len(pack))])
            start, end = int(match[1]), int(match[2])
            return self.send(206, pack[start:end + 1], "application/octet-stream",
                             [("Content-Range", "bytes %d-%d/%d" % (start, end, len(pack)))])
        self.send(404, {"error": "not found"})


def main():
    options = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    options.add_argument("port", type=int)
    options.add_argument("--accounts", default=os.path.join(HERE, "accounts.txt"))
    options.add_argument("--status", default=os.path.join(HERE, "status.json"))
    options.add_argument("--game", default=os.path.join(HERE, "game"))
    options.add_argument("--sequence", type=int, default=600)
    arguments = options.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", arguments.port), Handler)
    server.daemon_threads = True
    server.accounts = load_accounts(arguments.accounts)
    server.status = arguments.status
    server.tokens = {}
    server.release, server.pack = build_release(arguments.game, arguments.sequence)
    payload = json.dumps(server.release, ensure_ascii=False).encode("utf-8")
    server.manifest = {"payload": base64.b64encode(payload).decode(),
                       "signature": base64.b64encode(sign(payload)).decode()}
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "cert.pem"), os.path.join(HERE, "key.pem"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("listening on https://127.0.0.1:%d" % arguments.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
