#!/usr/bin/env python3
"""Stand-in for the hub's web backends: the portal (sign-in, /me), the store (buyer session and
entitlements) and the download hosts, for tests and tries on a machine that has none of them.

It is an HTTP proxy on 127.0.0.1. A CONNECT is answered by wrapping the socket in TLS with the
stand-in's own certificate (made and trusted by stubs/start); the requests inside are served by
their Host header. The real portal mails the sign-in code: this one writes it to mailbox/<email>
in its folder. Billing answers unpaid, and the store, a licence server's stand-in, grants no
licence: strategy downloads are refused.
"""
import argparse, json, os, re, secrets, ssl, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORTAL, STORE, SITE, STRATEGIES = "portal.example", "store.portal.example", "chartdesk.example", "strategies.chartdesk.example"
CHALLENGE_SECONDS = 600
EMAIL = re.compile(r"^[a-z0-9._%+-]+@[a-z0-9-]+(\.[a-z0-9-]+)*\.[a-z]{2,}$")


class Accounts:
    """Challenges, users and session tokens, in memory."""

    def __init__(self, folder):
        self.mailbox = os.path.join(folder, "mailbox")
        os.makedirs(self.mailbox, exist_ok=True)
        self.lock = threading.Lock()
        self.challenges, self.users, self.sessions = {}, {}, {}

    def send_code(self, email, host_hash):
        challenge, code = secrets.token_hex(16), "%06d" % secrets.randbelow(1000000)
        with self.lock:
            self.challenges[challenge] = (email, code, host_hash, time.time() + CHALLENGE_SECONDS)
        with open(os.path.join(self.mailbox, email), "w") as f:
            f.write(code + "\n")
        return challenge

    def verify(self, challenge, code, host_hash):
        """Returns (error, token, user)."""
        with self.lock:
            entry = self.challenges.get(challenge)
            if entry is None or entry[2] != host_hash:
                return "invalid_challenge", None, None
            email, expected, _, expires = entry
            if time.time() > expires:
                del self.challenges[challenge]
                return "challenge_expired", None, None
            if not secrets.compare_digest(code, expected):
                return "invalid_code", None, None
            del self.challenges[challenge]
            user = self.users.setdefault(email, {"userId": "u_" + secrets.token_hex(6), "email": email, "tgId": "", "tgUsername": ""})
            token = secrets.token_urlsafe(32)
            self.sessions[token] = email
            return None, token, user

    def user_for(self, token):
        with self.lock:
            email = self.sessions.get(token)
            return self.users.get(email) if email else None


def placeholder(name):
    """A blank stand-in for a released binary: its name, then zeros, 64 KiB and more."""
    head = ("placeholder " + name + "\n").encode()
    return head + bytes(65536)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        try:
            self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            self.log_message("TLS failed for %s: %s", self.path, e)
            self.close_connection = True
            return
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.close_connection = False

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def reply(self, status, body, ctype="application/json"):
        data = json.dumps(body).encode() if ctype == "application/json" else body
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        path = self.path.split("?")[0]
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}") if length else {}
        except ValueError:
            body = {}
        auth = self.headers.get("Authorization") or ""
        token = auth[7:].strip() if auth.startswith("Bearer ") else ""
        accounts = self.server.accounts
        if (host, self.command) == (PORTAL, "POST") and path == "/api/unified/v1/auth/email/send":
            email = str(body.get("email") or "").strip().lower()
            if not EMAIL.match(email):
                return self.reply(400, {"error": "invalid_email", "message": "Enter a valid email address"})
            return self.reply(200, {"ok": True, "challengeId": accounts.send_code(email, str(body.get("hostHash") or ""))})
        if (host, self.command) == (PORTAL, "POST") and path == "/api/unified/v1/auth/email/verify":
            error, session_token, user = accounts.verify(str(body.get("challengeId") or ""), str(body.get("code") or ""), str(body.get("hostHash") or ""))
            if error:
                return self.reply(400, {"error": error})
            return self.reply(200, {"ok": True, "sessionToken": session_token, "user": user})
        if (host, self.command) == (PORTAL, "GET") and path == "/api/unified/v1/me":
            user = accounts.user_for(token)
            if user is None:
                return self.reply(401, {"error": "unauthorized"})
            return self.reply(200, {"ok": True, "user": user, "walletBalanceCents": 0, "walletBalanceUsd": "0.00", "mtAccounts": [], "transactions": []})
        if (host, self.command) == (STORE, "GET") and path in ("/api/public/buyer/session", "/api/v1/buyer/entitlements"):
            user = accounts.user_for(token)
            if user is None:
                return self.reply(401, {"error": "unauthorized"})
            buyer = {"unifiedUserId": user["userId"], "email": user["email"], "telegramId": user["tgId"]}
            return self.reply(200, {"data": {"authenticated": True, "user": buyer, "wallet": {"balanceUsd": "0.00"}, "licenses": []}})
        if (host, self.command) == (SITE, "GET") and path in ("/oc/release/OrderCanvas.ex5", "/oc/release/OrderCanvas.ex4"):
            return self.reply(200, placeholder(path.rsplit("/", 1)[1]), "application/octet-stream")
        if host == STRATEGIES and path.startswith("/downloads/"):
            return self.reply(403, {"error": "no_license", "message": "No licence covers this download"})
        return self.reply(404, {"error": "not_found"})


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--dir", required=True, help="folder with cert.pem and key.pem; gets mailbox/ and the port file")
    parser.add_argument("--port", type=int, default=0)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(os.path.join(args.dir, "cert.pem"), os.path.join(args.dir, "key.pem"))
    server.accounts = Accounts(args.dir)
    with open(os.path.join(args.dir, "port"), "w") as f:
        f.write(str(server.server_address[1]))
    server.serve_forever()


if __name__ == "__main__":
    main()
