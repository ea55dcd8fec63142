#!/usr/bin/python3
"""Stand-in for the storage provider's servers, which can't be had here: the panel's web API
(sign-in, spaces, quota, the update feed and its downloads) and the SFTP server of the spaces.
Runs on 127.0.0.1 only, with Debian's python3 and its package python3-asyncssh.

Accounts come from a JSON file (see accounts.json beside this file). Each space's files live in
DATA/spaces/<space id>/, its SFTP session is chrooted there; installers lie in DATA/releases/,
named with their version (TorvaRio-Setup-1.2.0.exe), an optional NAME.txt beside one holds its notes.

    /usr/bin/python3 stubs/cloud_server.py --data DIR [--accounts FILE] [--http-port N] [--sftp-port N]

Port 0 takes a free port. When ready it prints one line: "ready http=PORT sftp=PORT".
"""
import argparse
import asyncio
import json
import os
import re
import secrets
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

import asyncssh

HOST = "127.0.0.1"
args = None
accounts = []
tokens = {}  # token -> account
sftp_port = 0


def space_dir(space):
    path = os.path.join(args.data, "spaces", space["id"])
    os.makedirs(path, exist_ok=True)
    return path


def used_mb(space):
    total = 0
    for root, _, files in os.walk(space_dir(space)):
        total += sum(os.path.getsize(os.path.join(root, f)) for f in files)
    return total // (1024 * 1024)


def space_json(space):
    return {"id": space["id"], "name": space["name"], "disk_gb": space["disk_gb"], "used_mb": used_mb(space),
            "sftp": {"host": HOST, "port": sftp_port, "username": space["username"], "password": space["password"]}}


def version_of(name):
    m = re.search(r"(\d+(?:\.\d+)+)", name)
    return tuple(int(p) for p in m.group(1).split(".")) if m else None


class Api(BaseHTTPRequestHandler):
    def reply(self, status, body, ctype="application/json"):
        data = json.dumps(body).encode() if ctype == "application/json" else body
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def account(self):
        auth = self.headers.get("Authorization", "")
        return tokens.get(auth[7:]) if auth.startswith("Bearer ") else None

    def do_POST(self):
        if self.path != "/api/v1/cloud/auth":
            return self.reply(404, {"success": False, "message": "Nicht gefunden."})
        try:
            req = json.loads(self.body())
        except ValueError:
            return self.reply(400, {"success": False, "message": "Ungültige Anfrage."})
        acc = next((a for a in accounts if a["email"] == req.get("email") and a["password"] == req.get("password")), None)
        if acc is None:
            return self.reply(401, {"success": False, "message": "E-Mail oder Passwort falsch."})
        token = secrets.token_hex(16)
        tokens[token] = acc
        spaces = [space_json(s) for s in acc["spaces"]]
        first = spaces[0]
        self.reply(200, {"success": True, "token": token, "account_id": first["id"], "disk_gb": first["disk_gb"],
                         "used_mb": first["used_mb"], "sftp": first["sftp"], "spaces": spaces})

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/api/v1/cloud/client/latest":
            return self.latest()
        if url.path.startswith("/releases/"):
            return self.download(os.path.basename(url.path))
        acc = self.account()
        if acc is None:
            return self.reply(401, {"success": False, "message": "Nicht angemeldet."})
        if url.path == "/api/v1/cloud/spaces":
            return self.reply(200, {"success": True, "spaces": [space_json(s) for s in acc["spaces"]]})
        if url.path == "/api/v1/cloud/quota":
            wanted = parse_qs(url.query).get("account_id", [acc["spaces"][0]["id"]])[0]
            space = next((s for s in acc["spaces"] if s["id"] == wanted), None)
            if space is None:
                return self.reply(404, {"success": False, "message": "Speicher nicht gefunden."})
            return self.reply(200, {"disk_gb": space["disk_gb"], "used_mb": used_mb(space)})
        self.reply(404, {"success": False, "message": "Nicht gefunden."})

    def latest(self):
        folder = os.path.join(args.data, "releases")
        names = [n for n in (os.listdir(folder) if os.path.isdir(folder) else [])
                 if not n.endswith(".txt") and version_of(n)]
        if not names:
            return self.reply(404, {"success": False, "message": "Keine Version vorhanden."})
        name = max(names, key=version_of)
        notes = os.path.join(folder, name + ".txt")
        self.reply(200, {"latest_version": ".".join(map(str, version_of(name))), "mandatory": False,
                         "notes": open(notes, encoding="utf-8").read() if os.path.exists(notes) else "",
                         "download_url": f"http://{self.headers['Host']}/releases/{name}"})

    def download(self, name):
        path = os.path.join(args.data, "releases", name)
        if not os.path.isfile(path):
            return self.reply(404, {"success": False, "message": "Nicht gefunden."})
        with open(path, "rb") as f:
            self.reply(200, f.read(), "application/octet-stream")

    def log_message(self, *_):
        pass


class SshServer(asyncssh.SSHServer):
    def begin_auth(self, username):
        return True

    def password_auth_supported(self):
        return True

    def validate_password(self, username, password):
        return any(s["username"] == username and s["password"] == password for a in accounts for s in a["spaces"])


class SpaceSftp(asyncssh.SFTPServer):
    def __init__(self, chan):
        user = chan.get_extra_info("username")
        space = next(s for a in accounts for s in a["spaces"] if s["username"] == user)
        super().__init__(chan, chroot=space_dir(space))


async def main():
    global args, accounts, sftp_port
    parser = argparse.ArgumentParser(description="Stand-in for the cloud panel and SFTP servers")
    parser.add_argument("--data", required=True)
    parser.add_argument("--accounts", default=os.path.join(os.path.dirname(__file__), "accounts.json"))
    parser.add_argument("--http-port", type=int, default=8080)
    parser.add_argument("--sftp-port", type=int, default=2022)
    args = parser.parse_args()
    with open(args.accounts, encoding="utf-8") as f:
        accounts = json.load(f)
    ssh = await asyncssh.listen(HOST, args.sftp_port, server_factory=SshServer, sftp_factory=SpaceSftp,
                                server_host_keys=[asyncssh.generate_private_key("ssh-ed25519")])
    sftp_port = ssh.sockets[0].getsockname()[1]
    http = ThreadingHTTPServer((HOST, args.http_port), Api)
    threading.Thread(target=http.serve_forever, daemon=True).start()
    print(f"ready http={http.server_port} sftp={sftp_port}", flush=True)
    await asyncio.Event().wait()


if __name__ == "__main__":
    asyncio.run(main())
