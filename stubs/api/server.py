#!/usr/bin/env python3
"""Stand-in for the product's web API (passwords API, AD API and CDN), on 127.0.0.1 only.

It does the real work for the endpoints the code calls: password-hash prefix lookups against the list of
compromised passwords shipped beside it (compromised-passwords.txt, hashed here), credential-pair lookups for the
SDK stand-in (stubs/EnzoicClient) against exposed-credentials.txt, and stores what the programs
post (telemetry, usage, alerts, audit log, password events, settings, command queue, log archives) so it can be
read back. The account-status / API-key check always refuses: the licence check stays in force.
Kept in DIR across restarts: each posted body as a line of <path>.jsonl (its arrival time in <path>.received), the
settings and the command queue in state.json, uploaded log archives as logs-<commandQueueID>.zip.
Usage: server.py --port 443 --cert cert.pem --key key.pem --data DIR
"""
import argparse, hashlib, json, os, socket, ssl, struct, threading, uuid, datetime, email.parser, email.policy
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
LOCK = threading.Lock()
STORE = {}          # path -> list of posted JSON bodies
RECEIVED = {}       # path -> when each of them arrived
SETTINGS = {}       # (path, domain, policyId) -> stored settings
COMMANDS = []       # remote command queue


def md4(data):
    """MD4 (RFC 1320): the NTLM hash is MD4 of the UTF-16LE password; OpenSSL 3 no longer offers it."""
    def f(x, y, z): return (x & y) | (~x & z)
    def g(x, y, z): return (x & y) | (x & z) | (y & z)
    def h(x, y, z): return x ^ y ^ z
    def rol(v, s): v &= 0xffffffff; return ((v << s) | (v >> (32 - s))) & 0xffffffff
    msg = data + b"\x80" + b"\x00" * ((55 - len(data)) % 64) + struct.pack("<Q", len(data) * 8)
    a, b, c, d = 0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476
    for off in range(0, len(msg), 64):
        x = struct.unpack("<16I", msg[off:off + 64])
        aa, bb, cc, dd = a, b, c, d
        for i in range(16):
            k, s = i, (3, 7, 11, 19)[i % 4]
            if i % 4 == 0: a = rol(a + f(b, c, d) + x[k], s)
            elif i % 4 == 1: d = rol(d + f(a, b, c) + x[k], s)
            elif i % 4 == 2: c = rol(c + f(d, a, b) + x[k], s)
            else: b = rol(b + f(c, d, a) + x[k], s)
        for i in range(16):
            k, s = (i % 4) * 4 + i // 4, (3, 5, 9, 13)[i % 4]
            if i % 4 == 0: a = rol(a + g(b, c, d) + x[k] + 0x5a827999, s)
            elif i % 4 == 1: d = rol(d + g(a, b, c) + x[k] + 0x5a827999, s)
            elif i % 4 == 2: c = rol(c + g(d, a, b) + x[k] + 0x5a827999, s)
            else: b = rol(b + g(c, d, a) + x[k] + 0x5a827999, s)
        for i in range(16):
            k, s = (0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15)[i], (3, 9, 11, 15)[i % 4]
            if i % 4 == 0: a = rol(a + h(b, c, d) + x[k] + 0x6ed9eba1, s)
            elif i % 4 == 1: d = rol(d + h(a, b, c) + x[k] + 0x6ed9eba1, s)
            elif i % 4 == 2: c = rol(c + h(d, a, b) + x[k] + 0x6ed9eba1, s)
            else: b = rol(b + h(c, d, a) + x[k] + 0x6ed9eba1, s)
        a, b, c, d = (a + aa) & 0xffffffff, (b + bb) & 0xffffffff, (c + cc) & 0xffffffff, (d + dd) & 0xffffffff
    return struct.pack("<4I", a, b, c, d).hex()


def load_candidates():
    result = []
    with open(os.path.join(HERE, "compromised-passwords.txt"), encoding="utf-8") as f:
        for frequency, line in enumerate(f, 1):
            pwd = line.rstrip("\r\n")
            if not pwd:
                continue
            raw = pwd.encode("utf-8")
            result.append({"md5": hashlib.md5(raw).hexdigest(), "sha1": hashlib.sha1(raw).hexdigest(),
                           "sha256": hashlib.sha256(raw).hexdigest(), "ntlm": md4(pwd.encode("utf-16-le")),
                           "revealedInExposure": True, "relativeExposureFrequency": frequency})
    return result


CANDIDATES = load_candidates()


def load_credentials():
    result = []
    with open(os.path.join(HERE, "exposed-credentials.txt"), encoding="utf-8") as f:
        for line in f:
            if line.strip() and not line.startswith("#"):
                user, pwd, exposed = line.rstrip("\r\n").rsplit(":", 2)
                result.append({"hash": hashlib.sha256((user.lower() + ":" + pwd).encode("utf-8")).hexdigest(),
                               "exposedOn": exposed + "T00:00:00Z"})
    return result


CREDENTIALS = load_credentials()


def alert_email_template(q):
    """The alert e-mail the service sends for a user: logo sizes and the HTML with the user, action and delay."""
    action = {"1": "will have to change its password at the next logon", "2": "will be disabled",
              "3": "should have its password changed"}.get(q.get("action"), "should have its password changed")
    hours = int(q.get("hoursDelay") or 0)
    what = "credentials (username and password)" if q.get("isCredentialsAlert") == "true" else "password"
    when = " within %d hours" % hours if hours else ""
    html = ("<html><body>{{Logo}}<p>{{IntroText}}</p><p>The %s of account <b>%s</b> was found in a known data exposure. "
            "The account %s%s.</p><p>{{FooterText}}</p></body></html>") % (what, q.get("username", ""), action, when)
    return {"DefaultLogoWidth": 200, "DefaultLogoHeight": 50, "DefaultLogoPadding": 10, "CustomLogoWidth": 300,
            "CustomLogoHeight": 100, "CustomLogoPadding": 10, "DefaultLogo": "", "HtmlTemplate": html}


def load_state(data_dir):
    """What earlier runs stored: posted bodies (*.jsonl, arrival times in *.received), settings, command queue."""
    for fn in sorted(os.listdir(data_dir)):
        if fn.endswith(".jsonl"):
            name = fn[:-6].replace("_", "/")
            with open(os.path.join(data_dir, fn), encoding="utf-8") as f:
                STORE[name] = [json.loads(line) for line in f if line.strip()]
            received = os.path.join(data_dir, fn[:-6] + ".received")
            times = open(received).read().split() if os.path.exists(received) else []
            RECEIVED[name] = [datetime.datetime.fromisoformat(t) for t in times] + \
                [datetime.datetime.utcfromtimestamp(os.path.getmtime(os.path.join(data_dir, fn)))] * (len(STORE[name]) - len(times))
    state = os.path.join(data_dir, "state.json")
    if os.path.exists(state):
        with open(state, encoding="utf-8") as f:
            saved = json.load(f)
        SETTINGS.update({tuple(k): v for k, v in saved.get("settings", [])})
        COMMANDS.extend(saved.get("commands", []))


def save_state(data_dir):
    with open(os.path.join(data_dir, "state.json"), "w", encoding="utf-8") as f:
        json.dump({"settings": [[list(k), v] for k, v in SETTINGS.items()], "commands": COMMANDS}, f)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    data_dir = "."

    def log_message(self, fmt, *args):
        with open(os.path.join(self.data_dir, "requests.log"), "a") as f:
            f.write("%s %s\n" % (datetime.datetime.utcnow().isoformat(), fmt % args))

    def reply(self, status, body=None):
        raw = b"" if body is None else json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def body(self):
        if (self.headers.get("Transfer-Encoding") or "").lower() == "chunked":
            raw = b""
            while True:
                n = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                chunk = self.rfile.read(n + 2)[:n]
                if n == 0:
                    return raw
                raw += chunk
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def json_body(self):
        raw = self.body()
        return json.loads(raw.decode("utf-8-sig")) if raw else None

    def route(self, method):
        url = urlsplit(self.path)
        path = url.path.rstrip("/")
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        ad = path.startswith("/ad/")
        name = path[4:] if ad else path.lstrip("/")
        if name == "health-check":
            return self.reply(200, {"status": "ok"})
        if name == "files/active-directory/version.json" or name.endswith("version.json"):
            with open(os.path.join(HERE, "version.json"), encoding="utf-8") as f:
                return self.reply(200, json.load(f))
        if not (self.headers.get("Authorization") or "").lower().startswith("basic "):
            return self.reply(401, {"message": "Unauthorized"})
        if name == "account-status":
            return self.reply(401, {"message": "Unauthorized"})
        if name == "passwords" and method == "GET":
            if "partial_sha256" in q:
                hits = [c for c in CANDIDATES if c["sha256"].startswith(q["partial_sha256"].lower())]
            else:
                hits = [c for c in CANDIDATES if c["ntlm"].startswith(q.get("partial_ntlm", "#").lower())]
            return self.reply(200, {"candidates": hits}) if hits else self.reply(404, {"message": "Not found"})
        if name == "v1/credentials" and method == "GET":
            hits = [c for c in CREDENTIALS if c["hash"].startswith(q.get("partial_hash", "#").lower())]
            return self.reply(200, {"candidates": hits}) if hits else self.reply(404, {"message": "Not found"})
        if name == "command-queue":
            return self.command_queue(method, q)
        if name == "ad-log-upload" and method == "POST":
            form = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
                b"Content-Type: " + (self.headers.get("Content-Type") or "").encode("latin-1") + b"\r\n\r\n" + self.body())
            files = [part for part in form.iter_parts() if part.get_param("name", header="content-disposition") == "file"] \
                if form.is_multipart() else []
            if not files:
                return self.reply(400, {"message": "Expected a multipart form with a 'file' part"})
            target = os.path.join(self.data_dir, "logs-%s.zip" % os.path.basename(q.get("commandQueueID", "unknown")))
            with open(target, "wb") as f:
                f.write(files[0].get_payload(decode=True))
            return self.reply(200, {"stored": os.path.basename(target)})
        if name in ("email-branding-settings", "credential-email-branding-settings", "email-server-settings"):
            key = (name, q.get("domain"), q.get("policyId"))
            with LOCK:
                if method == "GET":  # no custom branding: empty settings; no custom mail server: 404 (the clients read it so)
                    if key in SETTINGS or name != "email-server-settings":
                        return self.reply(200, SETTINGS.get(key, {}))
                    return self.reply(404, {"message": "Not found"})
                if method == "PUT":
                    SETTINGS[key] = self.json_body()
                else:
                    SETTINGS.pop(key, None)
                save_state(self.data_dir)
            return self.reply(200, {})
        if name == "alert-email-template" and method == "GET":
            return self.reply(200, alert_email_template(q))
        if name == "email-server-settings/verify" and method == "POST":
            return self.verify_smtp(self.json_body() or {})
        if name == "password-rejection-reason" and method == "GET":
            with LOCK:
                posted = [r for r in STORE.get(name, []) if isinstance(r, dict)
                          and str(r.get("Domain", r.get("domain", ""))).lower() == q.get("domain", "").lower()
                          and str(r.get("Username", r.get("username", ""))).lower() == q.get("username", "").lower()]
            if not posted:
                return self.reply(404, {"message": "Not found"})
            last = posted[-1]
            return self.reply(200, {"RejectionReasons": last.get("RejectionReasons", []),
                                    "RejectionReasonItems": last.get("RejectionReasonItems", [])})
        if name == "usage" and method == "GET":
            return self.usage(q)
        if method == "POST":
            payload = self.json_body()
            now = datetime.datetime.utcnow()
            with LOCK:
                STORE.setdefault(name, []).append(payload)
                RECEIVED.setdefault(name, []).append(now)
                stem = os.path.join(self.data_dir, name.replace("/", "_"))
                with open(stem + ".jsonl", "a") as f:
                    f.write(json.dumps(payload) + "\n")
                with open(stem + ".received", "a") as f:
                    f.write(now.isoformat() + "\n")
            return self.reply(200, {})
        if method == "GET" and name in STORE:
            with LOCK:
                return self.reply(200, STORE[name])
        return self.reply(404, {"message": "Not found"})

    def command_queue(self, method, q):
        with LOCK:
            if method == "GET":
                server = q.get("activeDirectoryServerID")
                return self.reply(200, [c for c in COMMANDS if c["commandState"] == 0
                                        and (server is None or str(c["activeDirectoryServerID"]).lower() == server.lower())])
            if method == "POST":
                body = self.json_body() or {}
                server = body.get("ActiveDirectoryServerID") or body.get("activeDirectoryServerID")
                kind = body.get("CommandType", body.get("commandType"))
                if any(c["activeDirectoryServerID"] == server and c["commandType"] == kind and c["commandState"] in (0, 1)
                       for c in COMMANDS):
                    return self.reply(409, {"message": "A command of this type is already queued"})
                now = datetime.datetime.utcnow().isoformat() + "Z"
                COMMANDS.append({"_id": uuid.uuid4().hex, "commandType": kind, "commandState": 0,
                                 "activeDirectoryServerID": server, "created": now, "modified": now})
                save_state(self.data_dir)
                return self.reply(200, COMMANDS[-1])
            if method == "PUT":
                body = self.json_body() or {}
                for c in COMMANDS:
                    if c["_id"] == q.get("id"):
                        c["commandState"] = body.get("status", c["commandState"])
                        c["results"] = body.get("results")
                        c["modified"] = datetime.datetime.utcnow().isoformat() + "Z"
                        save_state(self.data_dir)
                        return self.reply(200, c)
                return self.reply(404, {"message": "Not found"})
        return self.reply(405, {"message": "Method not allowed"})

    def verify_smtp(self, s):
        host = s.get("SmtpHost") or s.get("smtpHost")
        port = int(s.get("SmtpPort") or s.get("smtpPort") or 25)
        try:
            with socket.create_connection((host, port), timeout=5) as conn:
                banner = conn.recv(512).decode("ascii", "replace")
            if banner.startswith("220"):
                return self.reply(200, {})
            return self.reply(406, {"message": "Unexpected SMTP greeting: " + banner.strip()})
        except (OSError, TypeError) as e:
            return self.reply(406, {"message": "SMTP server not reachable: %s" % e})

    def usage(self, q):
        """Usage of one kind for one month, from the usage the domain controllers posted in that month. The kinds
        asked for (UserCount 1, PasswordChangeChecks 2, CmpChecks 3) are reported as TierIVPeakPasswordUserCount 4,
        TierIVPasswordChangeStats 7 and TierIVCppStats 6 (UsageTypeKind)."""
        kind, month, year = q.get("usageType", ""), int(q.get("month", 0)), int(q.get("year", 0))
        kinds = {kind, {"1": "4", "2": "7", "3": "6"}.get(kind, kind)}
        with LOCK:
            posted = [(u, t) for u, t in zip(STORE.get("usage", []), RECEIVED.get("usage", []))
                      if isinstance(u, dict) and str(u.get("UsageType")) in kinds and t.month == month and t.year == year
                      and str((u.get("Details") or {}).get("Domain", "")).lower() == q.get("domain", "").lower()]
        details = [u.get("Details") or {} for u, _ in posted]
        return self.reply(200, {"PeakUserCount": max([d.get("UserCount", d.get("PolicyUserCount", 0)) for d in details] or [0]),
                                "Checks": sum(d.get("Checks", 0) for d in details),
                                "TotalMatches": sum(d.get("TotalMatches", 0) for d in details)})

    def do_GET(self): self.route("GET")
    def do_POST(self): self.route("POST")
    def do_PUT(self): self.route("PUT")
    def do_DELETE(self): self.route("DELETE")


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=int(os.environ.get("GARSAVIA_API_PORT", "443")))
    ap.add_argument("--cert")
    ap.add_argument("--key")
    ap.add_argument("--data", default=os.path.join(HERE, "data"))
    args = ap.parse_args()
    os.makedirs(args.data, exist_ok=True)
    Handler.data_dir = args.data
    load_state(args.data)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    if args.cert:
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(args.cert, args.key)
        server.socket = ctx.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
