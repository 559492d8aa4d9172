#!/usr/bin/env python3
"""Stands in for the native LSA password filter DLL (GarriRexFilter) of a domain controller: does the filter's part
towards the ObveRio service. It connects to the service's relay (127.0.0.1, port 6164 or the configured ServicePort),
one TCP connection per request, and sends the filter's requests in the format ObveRioRequestHandler and the request
processors read: the content-type GUID line, then the request's lines, all UTF-16LE and ending in CR LF; the
service's answer is one UTF-8 line, or nothing when it refuses the request (it then just closes the connection).

  filter_client.py [--port N] ACCOUNT PASSWORD       the three requests in the order LSA makes them
  filter_client.py [--port N] init                   InitializeChangeNotify   -> "1" = the service serves the filter
  filter_client.py [--port N] check ACCOUNT PASSWORD PasswordFilter           -> "1" accepted, "0" rejected
  filter_client.py [--port N] notify ACCOUNT PASSWORD PasswordChangeNotify    -> "0" (STATUS_SUCCESS) = recorded
  filter_client.py [--port N] send CONTENT-TYPE [LINE ...]   any content type (an unknown one is refused)
Options: --full-name NAME (PasswordFilter), --set (a password set/reset instead of a change), --rid N
(PasswordChangeNotify), --timeout SECONDS (the filter's wait for the answer, default 200), --reason-from URL: after a
rejection, read the reason the service posted for the account from the web API at URL (e.g.
https://app-api.vendor.example/ad, GET password-rejection-reason, as the logon screen's client does), with
--domain (default garsavia.test) and --api-key (the shared settings' ApiKey).
Exit code: 0 when every request was answered, 3 when one was refused (no answer), 2 on a connection error.
"""
import argparse, json, socket, ssl, sys, urllib.parse, urllib.request

PASSWORD_FILTER = "03fda3d8-c0d8-4de0-98d1-6b053a6f80f2"
INITIALIZE_CHANGE_NOTIFY = "fdc9a847-2a28-4d32-afc7-ea412d22a4fb"
PASSWORD_CHANGE_NOTIFY = "c86fc8ca-2d77-452f-8f27-80c551774a53"


def send(host, port, timeout, content_type, lines):
    """Sends one request; returns the service's answer line, or None when it closed the connection without one."""
    payload = "".join(x + "\r\n" for x in [content_type] + list(lines)).encode("utf-16-le")
    with socket.create_connection((host, port), timeout=timeout) as s:
        s.settimeout(timeout)
        s.sendall(payload)
        s.shutdown(socket.SHUT_WR)
        reply = b""
        while True:
            chunk = s.recv(4096)
            if not chunk:
                break
            reply += chunk
    text = reply.decode("utf-8")
    return text.splitlines()[0] if text else None


def rejection_reason(base_url, domain, account, api_key, timeout):
    """The last rejection reason the service posted to the web API for the account (its RejectionReasons)."""
    query = urllib.parse.urlencode({"domain": domain, "username": account})
    request = urllib.request.Request(base_url.rstrip("/") + "/password-rejection-reason?" + query,
                                     headers={"Authorization": "basic " + api_key})
    with urllib.request.urlopen(request, timeout=timeout, context=ssl.create_default_context()) as response:
        return json.loads(response.read().decode("utf-8")).get("RejectionReasons", [])


def meaning(content_type, answer):
    if answer is None:
        return "refused (the service closed the connection without an answer)"
    if content_type == INITIALIZE_CHANGE_NOTIFY:
        return "ready" if answer == "1" else "not ready"
    if content_type == PASSWORD_FILTER:
        return {"1": "accepted", "0": "rejected"}.get(answer, "unexpected answer")
    if content_type == PASSWORD_CHANGE_NOTIFY:
        return "recorded (STATUS_SUCCESS)" if answer == "0" else "NTSTATUS " + answer
    return "answer"


def main(argv):
    ap = argparse.ArgumentParser(description="Does the LSA password filter's part towards the ObveRio service.")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=6164)
    ap.add_argument("--timeout", type=float, default=200.0)
    ap.add_argument("--full-name", default="")
    ap.add_argument("--set", action="store_true", help="a password set by an administrator instead of a change")
    ap.add_argument("--rid", type=int, default=0, help="relative ID of the account (PasswordChangeNotify)")
    ap.add_argument("--reason-from", default=None)
    ap.add_argument("--domain", default="garsavia.test")
    ap.add_argument("--api-key", default="")
    ap.add_argument("args", nargs="+")
    o = ap.parse_args(argv)

    a = o.args
    check = lambda acc, pwd: (PASSWORD_FILTER, [acc, o.full_name, pwd, "1" if o.set else "0"])
    notify = lambda acc, pwd: (PASSWORD_CHANGE_NOTIFY, [acc, str(o.rid), pwd])
    if a[0] == "init" and len(a) == 1:
        requests = [(INITIALIZE_CHANGE_NOTIFY, [])]
    elif a[0] == "check" and len(a) == 3:
        requests = [check(a[1], a[2])]
    elif a[0] == "notify" and len(a) == 3:
        requests = [notify(a[1], a[2])]
    elif a[0] == "send" and len(a) >= 2:
        requests = [(a[1], a[2:])]
    elif len(a) == 2:
        requests = [(INITIALIZE_CHANGE_NOTIFY, []), check(a[0], a[1]), notify(a[0], a[1])]
    else:
        ap.error("expected ACCOUNT PASSWORD, init, check ACCOUNT PASSWORD, notify ACCOUNT PASSWORD or send TYPE [LINE ...]")

    names = {INITIALIZE_CHANGE_NOTIFY: "InitializeChangeNotify", PASSWORD_FILTER: "PasswordFilter",
             PASSWORD_CHANGE_NOTIFY: "PasswordChangeNotify"}
    code = 0
    last = None
    for content_type, lines in requests:
        if content_type == PASSWORD_CHANGE_NOTIFY and len(requests) > 1 and last == "0":
            print("PasswordChangeNotify: not sent (the password was rejected, so LSA commits no change)")
            continue
        try:
            answer = send(o.host, o.port, o.timeout, content_type, lines)
        except OSError as e:
            print("%s: connection error: %s" % (names.get(content_type, content_type), e), file=sys.stderr)
            return 2
        print("%s: %s -> %s" % (names.get(content_type, content_type), answer if answer is not None else "(none)",
                                meaning(content_type, answer)))
        if answer is None:
            code = 3
        if content_type == PASSWORD_FILTER and answer == "0" and o.reason_from:
            try:
                print("  reason: " + ", ".join(rejection_reason(o.reason_from, o.domain, lines[0], o.api_key, o.timeout)))
            except OSError as e:
                print("  reason: not available (%s)" % e)
        last = answer
    return code


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
