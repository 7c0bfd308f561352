#!/usr/bin/env python3
# Stand-in for the AlraTix website (https://alratix.com): the desktop connection API for sellers
# and buyers, the certification evidence upload, the browser approval pages and the dashboard
# pages the app opens. Listings, orders and the sellers' reported GPU identifiers come from
# data.json; connections, pairings, grants, comparisons and uploads live in memory. Every reply is
# computed from the request and that state.
#   python3 site.py --https --port 443 --cert C --key K     (stubs/alratix/up, as https://alratix.com)
#   python3 site.py --http --port 0                         (tests; prints "listening <port>")
import argparse, base64, hashlib, hmac, html, json, os, re, secrets, ssl, sys, threading, uuid, zlib
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlsplit

ORIGIN = "https://alratix.com"
API = "/api/v1/desktop-connections/"
HEX = re.compile(r"[0-9a-f]{64}")
UUID = re.compile(r"[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}")
FILES = {"standard.json", "definition.json", "compute.wgsl", "standard-numeric.wgsl", "standard-render.wgsl",
         "strong-memory.wgsl", "sustained.wgsl", "SHA256SUMS"}
EVENTS = "screening.events.jsonl"
HTML = "text/html; charset=utf-8"
IDENTITY = ("reportedUuid", "reportedSerial", "vbiosVersion")
PROFILES = {"standard_v1": ("certification-pairing-v2", "standard-run-v4", "standard-run-v4-to-diagnostic-v1.1"),
            "standard_v2": ("certification-pairing-v3", "standard-run-v5", "standard-run-v5-to-diagnostic-v1.0")}
LOCK = threading.Lock()
DATA = {}
CONNS, SESSIONS, ATTEMPTS = {}, {}, {}   # id -> connection request, pairing session, saved buyer check

class Fail(Exception):
    def __init__(self, status, code):
        super().__init__(code)
        self.status, self.code = status, code

def refuse(condition, status, code):
    if condition:
        raise Fail(status, code)

def now(): return datetime.now(timezone.utc).replace(microsecond=0)
def iso(t): return t.strftime("%Y-%m-%dT%H:%M:%SZ")
def is_int(v, low, high): return isinstance(v, int) and not isinstance(v, bool) and low <= v <= high
def same(a, b): return isinstance(a, str) and isinstance(b, str) and hmac.compare_digest(a.encode(), b.encode())
def challenge_of(verifier): return base64.urlsafe_b64encode(hashlib.sha256(verifier.encode("ascii")).digest()).rstrip(b"=").decode()
def user(): return DATA["signedInUser"]
def listing(listing_id): return next((i for i in DATA["listings"] if i["id"] == listing_id), None)
def order(order_id): return next((o for o in DATA["orders"] if o["id"] == order_id), None)
# The signed-in user bought every order whose listing belongs to someone else.
def buyer_orders(): return [o for o in DATA["orders"] if (listing(o["listing"]) or {}).get("owner") != user()]
def e(value): return html.escape(str(value), quote=True)

def label(value, maximum=160):
    return isinstance(value, str) and value.strip() != "" and len(value) <= maximum and not any(ord(c) < 32 or 127 <= ord(c) < 160 for c in value)

def parse_time(value):
    m = isinstance(value, str) and re.fullmatch(r"(\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d)(\.\d+)?(Z|[+-]\d\d:\d\d)", value)
    try:
        return datetime.fromisoformat(m[1] + (m[2] or "")[:7] + ("+00:00" if m[3] == "Z" else m[3])) if m else None
    except ValueError:
        return None

def unique(pairs):
    if len({k for k, _ in pairs}) != len(pairs):
        raise ValueError("repeated property")
    return dict(pairs)

def load_json(raw):
    try:
        return json.loads(raw.decode("utf-8"), object_pairs_hook=unique, parse_constant=lambda c: 1 / 0)
    except (ValueError, ZeroDivisionError):
        raise Fail(400, "INVALID_JSON")

def exact(value, required, optional=()):
    refuse(not isinstance(value, dict) or not set(required) <= set(value) <= set(required) | set(optional), 400, "INVALID_REQUEST")
    return value

def session_state(session):
    expired = session["state"] == "awaiting_evidence" and now() >= session["expires"]
    return "expired" if expired else session["state"]

def begin(kind, body):
    base = ["schemaVersion", "codeChallenge", "platform", "clientVersion", "executableSha256", "expectedDeviceIndex"]
    if kind == "seller":
        exact(body, base + ["definitionSha256", "profileVersion"])
        ok = body["schemaVersion"] == "seller-listing-connection-request-v1" and body["profileVersion"] in PROFILES \
            and isinstance(body["definitionSha256"], str) and HEX.fullmatch(body["definitionSha256"])
    else:
        exact(body, base, ["preferredOrderId"])
        ok = body["schemaVersion"] == "buyer-gpu-connection-request-v1"
    ok = ok and isinstance(body["codeChallenge"], str) and re.fullmatch(r"[A-Za-z0-9_-]{43}", body["codeChallenge"]) \
        and body["platform"] == "windows" and label(body["clientVersion"], 64) \
        and isinstance(body["executableSha256"], str) and HEX.fullmatch(body["executableSha256"]) \
        and is_int(body["expectedDeviceIndex"], 0, 31)
    refuse(not ok, 400, "INVALID_REQUEST")
    preferred = body.get("preferredOrderId")
    refuse(preferred is not None and not (isinstance(preferred, str) and any(o["id"] == preferred for o in buyer_orders())), 404, "ORDER_NOT_FOUND")
    conn_id = str(uuid.uuid4())
    conn = {"id": conn_id, "kind": kind, "request": body, "state": "pending", "expires": now() + timedelta(minutes=5),
            "form": None, "choice": None, "reply": None}
    with LOCK:
        CONNS[conn_id] = conn
    return 200, {"id": conn_id, "authorizationUrl": f"{ORIGIN}/desktop/{kind}-connect?request={conn_id}",
                 "expiresAt": iso(conn["expires"]), "pollAfterSeconds": 3}

def owned_conn(kind, conn_id, body):
    exact(body, ["codeVerifier"])
    conn = CONNS.get(conn_id)
    refuse(conn is None or conn["kind"] != kind, 404, "REQUEST_NOT_FOUND")
    verifier = body["codeVerifier"]
    if not (isinstance(verifier, str) and verifier.isascii() and 43 <= len(verifier) <= 128
            and hmac.compare_digest(challenge_of(verifier), conn["request"]["codeChallenge"])):
        raise Fail(403, "VERIFIER_MISMATCH")
    return conn

def exchange(kind, conn_id, body):
    with LOCK:
        conn = owned_conn(kind, conn_id, body)
        refuse(conn["state"] == "cancelled", 410, "REQUEST_CANCELLED")
        refuse(conn["state"] == "connected", 409, "ALREADY_EXCHANGED")
        refuse(now() >= conn["expires"], 410, "REQUEST_EXPIRED")
        if conn["state"] == "pending":
            return 200, {"state": "pending", "expiresAt": iso(conn["expires"]), "pollAfterSeconds": 3}
        conn["state"] = "connected"   # approved: the pairing or grant is handed out once
        return 200, conn["reply"]

def cancel(kind, conn_id, body):
    with LOCK:
        conn = owned_conn(kind, conn_id, body)
        conn["state"] = "cancelled"
        for session in SESSIONS.values():
            if session["connection"] == conn_id and session["state"] == "awaiting_evidence":
                session["state"] = "cancelled"
        return 200, {"state": "cancelled"}

def approve(kind, form):
    conn_id, choice, token = (form.get(name, [""])[0] for name in ("request", "listing" if kind == "seller" else "order", "formToken"))
    with LOCK:
        conn = CONNS.get(conn_id)
        refuse(conn is None or conn["kind"] != kind, 404, "This connection request does not exist.")
        refuse(conn["state"] != "pending" or now() >= conn["expires"], 410, "This connection request expired, was cancelled or is already approved.")
        refuse(not conn["form"] or not same(token, conn["form"]), 403, "This form is out of date. Reload the page and try again.")
        refuse(choice not in [item["id"] for item in choices(conn)], 400, "Choose one of the listed items.")
        request, issued = conn["request"], now()
        if kind == "seller":
            session_id, chosen = str(uuid.uuid4()), listing(choice)
            schema, evidence, adapter = PROFILES[request["profileVersion"]]
            pairing = {"schemaVersion": schema, "sessionId": session_id, "nonce": secrets.token_hex(32),
                       "expiresAt": iso(issued + timedelta(minutes=60)),
                       "uploadUrl": f"{ORIGIN}/api/v1/certification/sessions/{session_id}/evidence",
                       "uploadToken": secrets.token_hex(32), "profileVersion": request["profileVersion"],
                       "clientVersion": request["clientVersion"], "platform": "windows",
                       "executableSha256": request["executableSha256"], "definitionSha256": request["definitionSha256"],
                       "evidenceFormat": evidence, "adapterVersion": adapter, "expectedDeviceIndex": request["expectedDeviceIndex"]}
            SESSIONS[session_id] = {"id": session_id, "connection": conn_id, "listing": choice, "pairing": pairing,
                                    "issued": issued, "expires": issued + timedelta(minutes=60), "state": "awaiting_evidence",
                                    "received": None}
            conn["reply"] = {"state": "connected", "listing": {"id": chosen["id"], "title": chosen["title"]}, "pairing": pairing}
        else:
            chosen, attempt = order(choice), str(uuid.uuid4())
            grant = {"schemaVersion": "buyer-gpu-upload-grant-v1", "connectionId": conn_id, "orderId": choice,
                     "attemptId": attempt, "challenge": secrets.token_hex(32), "uploadToken": secrets.token_hex(32),
                     "expiresAt": iso(issued + timedelta(minutes=30)), "expectedDeviceIndex": request["expectedDeviceIndex"],
                     "executableSha256": request["executableSha256"], "clientVersion": request["clientVersion"],
                     "uploadUrl": f"{ORIGIN}{API}buyer/{conn_id}/observations"}
            conn.update(grant=grant, granted=issued, submitted=False, failures=0)
            conn["reply"] = {"state": "connected", "grant": grant,
                             "order": {k: chosen[k] for k in ("id", "title", "gpuLabel", "deliveredAt")}}
        conn["state"], conn["choice"], conn["form"] = "approved", choice, None
        return conn, chosen

def compare(seller, buyer):
    fields = []
    for name in IDENTITY:
        s, b = (seller or {}).get(name), buyer[name]
        s = s.strip() if isinstance(s, str) and s.strip() else None
        b = b.strip() if isinstance(b, str) and b.strip() else None
        if s is None or b is None:
            status, side = "unavailable", "both" if s is None and b is None else "seller" if s is None else "buyer"
        else:
            status, side = ("match" if s.casefold() == b.casefold() else "mismatch"), None
        fields.append({"field": name, "status": status, "unavailableOn": side})
    statuses = {f["status"] for f in fields}
    return {"schemaVersion": "gpu-identity-comparison-v1",
            "status": "mismatch" if "mismatch" in statuses else "unavailable" if "unavailable" in statuses else "matches_report",
            "fields": fields, "firmwareMayHaveChanged": fields[2]["status"] == "mismatch",
            "trust": "unverified_client_reported"}

def observe(conn_id, body):
    exact(body, ["uploadToken", "observation"])
    with LOCK:
        conn = CONNS.get(conn_id)
        refuse(conn is None or conn["kind"] != "buyer", 404, "REQUEST_NOT_FOUND")
        refuse(conn["state"] == "cancelled", 410, "CONNECTION_CANCELLED")
        refuse("grant" not in conn, 409, "NOT_CONNECTED")
        grant = conn["grant"]
        refuse(not same(body["uploadToken"], grant["uploadToken"]), 401, "UPLOAD_TOKEN_INVALID")
        refuse(now() >= parse_time(grant["expiresAt"]), 410, "GRANT_EXPIRED")
        refuse(conn["submitted"], 409, "ALREADY_SUBMITTED")
        refuse(conn["failures"] >= 5, 429, "TOO_MANY_ATTEMPTS")
        conn["failures"] += 1
        obs = body["observation"]
        exact(obs, ["schemaVersion", "challenge", "capturedAt", "deviceIndex", "identity"])
        identity = obs["identity"]
        if obs["schemaVersion"] != "gpu-delivery-observation-v1" or not isinstance(identity, dict) \
                or set(identity) != {"schemaVersion", "trust", "source", *IDENTITY} \
                or identity["schemaVersion"] != "gpu-identity-v1" or identity["trust"] != "unverified_client_reported" \
                or not label(identity["source"]) or not all(identity[n] is None or label(identity[n]) for n in IDENTITY):
            raise Fail(400, "OBSERVATION_INVALID")
        refuse(not same(obs["challenge"], grant["challenge"]), 400, "CHALLENGE_MISMATCH")
        refuse(not is_int(obs["deviceIndex"], 0, 31) or obs["deviceIndex"] != grant["expectedDeviceIndex"], 409, "DEVICE_MISMATCH")
        captured, current = parse_time(obs["capturedAt"]), now()
        refuse(captured is None or captured > current + timedelta(minutes=5) or captured < max(current - timedelta(hours=1), conn["granted"] - timedelta(minutes=5)), 400, "CAPTURE_TIME_INVALID")
        comparison = compare(DATA.get("sellerReports", {}).get(grant["orderId"]), identity)
        conn["submitted"] = True
        saved = {"id": grant["attemptId"], "submittedAt": iso(current), "comparison": comparison}
        ATTEMPTS[grant["attemptId"]] = dict(saved, order=grant["orderId"])
        return 200, saved

def evidence(session_id, headers, body):
    auth = headers.get("Authorization") or ""
    token = auth[7:] if auth.startswith("Bearer ") else ""
    with LOCK:
        owner = next((s for s in SESSIONS.values() if same(token, s["pairing"]["uploadToken"])), None) if HEX.fullmatch(token) else None
        refuse(owner is None, 401, "UPLOAD_TOKEN_INVALID")
        refuse(owner["id"] != session_id, 403, "SESSION_MISMATCH")
        state = session_state(owner)
        if state in ("cancelled", "expired"):
            raise Fail(403, "SESSION_" + state.upper())
        refuse(state in ("received", "receiving"), 409, "ALREADY_RECEIVED")
        owner["state"] = "receiving"   # one upload at a time; put back if this one is refused
    try:
        summary = check_evidence(owner, load_json(body))
    except BaseException:
        with LOCK:
            owner["state"] = "awaiting_evidence"
        raise
    with LOCK:
        owner.update(state="received", received=dict(summary, at=iso(now())))
    return 200, {"schemaVersion": "report-upload-receipt-v1", "sessionId": session_id, "state": "received"}

def check_evidence(session, body):
    pairing = session["pairing"]
    exact(body, ["schemaVersion", "sessionId", "nonce", "startedAt", "completedAt", "device", "files", "compressedEvents"])
    refuse(body["schemaVersion"] != "certification-standard-evidence-v2" or body["sessionId"] != session["id"], 400, "INVALID_REQUEST")
    refuse(not same(body["nonce"], pairing["nonce"]), 400, "NONCE_MISMATCH")
    started, completed = parse_time(body["startedAt"]), parse_time(body["completedAt"])
    refuse(not started or not completed or not session["issued"] - timedelta(minutes=5) <= started <= completed <= min(session["expires"], now() + timedelta(minutes=1)), 400, "RUN_TIME_INVALID")
    device = body["device"]
    exact(device, ["vendor", "model", "os", "driver", "memoryMb"], ["identity"])
    if device["os"] != "windows" or not all(label(device[k], 240) for k in ("vendor", "model", "driver")) \
            or not (device["memoryMb"] is None or is_int(device["memoryMb"], 1, 1048576)):
        raise Fail(400, "DEVICE_INVALID")
    files = body["files"]
    refuse(not isinstance(files, dict) or set(files) != FILES or not all(isinstance(v, str) for v in files.values()), 400, "FILES_INVALID")
    sums = {}
    for line in filter(None, (line.rstrip("\r") for line in files["SHA256SUMS"].split("\n"))):
        m = re.fullmatch(r"([0-9a-f]{64})  (\S+)", line)
        refuse(not m or m[2] in sums, 400, "MANIFEST_INVALID")
        sums[m[2]] = m[1]
    refuse(set(sums) != FILES - {"SHA256SUMS"} | {EVENTS}, 400, "MANIFEST_INVALID")
    for name, content in files.items():
        refuse(name != "SHA256SUMS" and hashlib.sha256(content.encode("utf-8", "surrogatepass")).hexdigest() != sums[name], 400, "FILE_HASH_MISMATCH")
    events = body["compressedEvents"]
    exact(events, ["encoding", "data", "rawBytes", "sha256"])
    if events["encoding"] != "gzip-base64" or not isinstance(events["data"], str) or not is_int(events["rawBytes"], 1, 134217728) \
            or events["sha256"] != sums[EVENTS]:
        raise Fail(400, "EVENTS_INVALID")
    try:
        inflate = zlib.decompressobj(31)
        raw = inflate.decompress(base64.b64decode(events["data"], validate=True), 134217729)
        if not inflate.eof or inflate.unused_data or inflate.unconsumed_tail:
            raise ValueError("truncated or trailing data")
    except (ValueError, zlib.error):
        raise Fail(400, "EVENTS_INVALID")
    refuse(len(raw) != events["rawBytes"] or hashlib.sha256(raw).hexdigest() != events["sha256"], 400, "EVENTS_HASH_MISMATCH")
    try:
        run = json.loads(files["standard.json"])
        bound = run["executableSha256"] == pairing["executableSha256"] and run["definitionSha256"] == pairing["definitionSha256"]
    except (ValueError, TypeError, KeyError):
        bound = False
    refuse(not bound, 400, "RUN_NOT_BOUND")
    return {"files": len(files) + 1, "eventBytes": len(raw), "model": device["model"]}

def page(title, body):
    return f"<!doctype html>\n<html><head><meta charset=\"utf-8\"><title>{html.escape(title)} - AlraTix</title></head>\n" \
           f"<body><p>Signed in as {html.escape(user())}</p>\n<h1>{html.escape(title)}</h1>\n{body}\n</body></html>\n"

def choices(conn):
    if conn["kind"] == "seller":
        return [item for item in DATA["listings"] if item["owner"] == user()]
    preferred = conn["request"].get("preferredOrderId")
    return [o for o in buyer_orders() if preferred in (None, o["id"])]

def approval_page(kind, query):
    conn_id = query.get("request", [""])[0]
    with LOCK:
        conn = CONNS.get(conn_id)
        if conn is None or conn["kind"] != kind:
            return 404, page("Connection request not found", "<p>Start the connection again in GPUVerify.</p>")
        if conn["state"] != "pending" or now() >= conn["expires"]:
            return 410, page("Connection request closed", f"<p>This request is {e(conn['state'] if conn['state'] != 'pending' else 'expired')}. Start again in GPUVerify.</p>")
        items, request = choices(conn), conn["request"]
        conn["form"] = secrets.token_urlsafe(24)
        name = "listing" if kind == "seller" else "order"
        checked = next((i["id"] for i in items if i.get("browserChoice") is True), items[0]["id"] if items else None)
        rows = "\n".join(f"<li><label><input type=\"radio\" name=\"{name}\" value=\"{e(i['id'])}\"{' checked' if i['id'] == checked else ''}> "
                         f"{e(i['title'])}{' (' + e(i['gpuLabel']) + ', delivered ' + e(i['deliveredAt']) + ')' if kind == 'buyer' else ''}</label></li>" for i in items)
        purpose = f" for a {e(request['profileVersion'])} verification" if kind == "seller" else ""
        detail = f"<p>GPUVerify {e(request['clientVersion'])} on Windows asks to connect GPU #{request['expectedDeviceIndex']}{purpose}. It expires at {iso(conn['expires'])}.</p>"
        if not items:
            return 200, page(f"No {name} to connect", detail + f"<p>You have no {name} that can be connected.</p>")
        form = f"<form method=\"post\" action=\"/desktop/{kind}-connect/approve\">\n<input type=\"hidden\" name=\"request\" value=\"{e(conn_id)}\">\n" \
               f"<input type=\"hidden\" name=\"formToken\" value=\"{e(conn['form'])}\">\n<ul>\n{rows}\n</ul>\n<button type=\"submit\">Approve</button>\n</form>"
        return 200, page(f"Connect your {name} to GPUVerify", detail + form)

def reports_page():
    with LOCK:
        rows = [f"<li><a href=\"/dashboard/certification/{s['id']}\">{e(listing(s['listing'])['title'])}</a>: {session_state(s)}</li>"
                for s in SESSIONS.values() if listing(s["listing"])["owner"] == user()]
    return 200, page("Reports", "<ul>\n" + "\n".join(rows) + "\n</ul>" if rows else "<p>No verification sessions yet.</p>")

def certification_page(session_id):
    with LOCK:
        s = SESSIONS.get(session_id)
        if s is None or listing(s["listing"])["owner"] != user():
            return 404, page("Session not found", "<p>No such verification session on your listings.</p>")
        state, got = session_state(s), s["received"]
        extra = f"<p>Evidence received at {e(got['at'])}: {got['files']} files, {got['eventBytes']} event bytes, GPU {e(got['model'])}.</p>" if got else ""
        return 200, page("Certification session", f"<p>Listing: {e(listing(s['listing'])['title'])}</p>\n<p>Session {e(s['id'])}</p>\n"
                                                  f"<p id=\"session-state\">State: {e(state)}</p>\n<p>Pairing expires at {iso(s['expires'])}.</p>\n{extra}")

def order_page(order_id, query):
    o = order(order_id)
    if o is None or o not in buyer_orders():
        return 404, page("Order not found", "<p>No such order in your purchases.</p>")
    attempt_id = query.get("gpuCheck", [None])[0]
    with LOCK:
        checks = [a for a in ATTEMPTS.values() if a["order"] == order_id]
        shown = ATTEMPTS.get(attempt_id) if attempt_id else None
    if attempt_id and (shown is None or shown["order"] != order_id):
        return 404, page("GPU check not found", "<p>No such GPU check on this order.</p>")
    body = f"<p>{e(o['gpuLabel'])}, delivered {e(o['deliveredAt'])}</p>\n<p><a href=\"alratix://buyer/check?order={e(order_id)}\">Open GPUVerify</a></p>\n"
    if shown:
        c = shown["comparison"]
        rows = "\n".join(f"<li>{f['field']}: {f['status']}{' (not reported by ' + f['unavailableOn'] + ')' if f['unavailableOn'] else ''}</li>" for f in c["fields"])
        body += f"<h2 id=\"buyer-gpu-check-title\">GPU check {e(shown['id'])}: {e(c['status'])}</h2>\n<p>Submitted {e(shown['submittedAt'])}. " \
                f"Identifiers are reported by the computers, not verified ({e(c['trust'])}).</p>\n<ul>\n{rows}\n</ul>\n" + \
                ("<p>The GPU firmware may have changed since the seller's report.</p>\n" if c["firmwareMayHaveChanged"] else "")
    links = "\n".join(f"<li><a href=\"/dashboard/orders/{order_id}?gpuCheck={a['id']}\">{e(a['submittedAt'])}: {a['comparison']['status']}</a></li>" for a in checks)
    return 200, page(o["title"], body + (f"<h2>GPU checks</h2>\n<ul>\n{links}\n</ul>" if checks else "<p>No GPU checks yet.</p>"))

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "AlraTixStandIn/1"

    def send(self, status, payload, kind="application/json; charset=utf-8", headers=()):
        data = payload.encode("utf-8") if isinstance(payload, str) else json.dumps(payload, separators=(",", ":")).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def body(self, limit):
        chunked, data = "chunked" in (self.headers.get("Transfer-Encoding") or "").lower(), b""
        while True:
            size = int(self.rfile.readline(64).split(b";")[0] or b"0", 16) if chunked else int(self.headers.get("Content-Length") or 0)
            if len(data) + size > limit:
                self.close_connection = True
                raise Fail(413, "BODY_TOO_LARGE")
            data += self.rfile.read(size)
            if chunked:
                self.rfile.readline(8)   # the line end after each chunk
            if not chunked or size == 0:
                return data

    def do_POST(self):
        url = urlsplit(self.path)
        try:
            m = re.fullmatch(r"/desktop/(seller|buyer)-connect/approve", url.path)
            if m:
                return self.approved(m[1], parse_qs(self.body(16384).decode("utf-8", "replace")))
            m = re.fullmatch(r"/api/v1/certification/sessions/([0-9a-f-]{36})/evidence", url.path)
            c = re.fullmatch(r"/api/v1/desktop-connections/(seller|buyer)(?:/([0-9a-f-]{36})/(exchange|cancel|observations))?", url.path)
            refuse(not (m and UUID.fullmatch(m[1])) and not (c and (c[2] is None or UUID.fullmatch(c[2])) and (c[3] != "observations" or c[1] == "buyer")), 404, "NOT_FOUND")
            refuse(not (self.headers.get("Content-Type") or "").lower().startswith("application/json"), 415, "UNSUPPORTED_MEDIA_TYPE")
            if m:
                return self.send(*evidence(m[1], self.headers, self.body(17 * 1024 * 1024)))
            kind, conn_id, step = c.groups()
            body = load_json(self.body(32768 if step == "observations" else 65536))
            action = {None: lambda: begin(kind, body), "exchange": lambda: exchange(kind, conn_id, body),
                      "cancel": lambda: cancel(kind, conn_id, body), "observations": lambda: observe(conn_id, body)}
            self.send(*action[step]())
        except Fail as failure:
            self.close_connection = True   # the request body may be left unread
            self.send(failure.status, {"code": failure.code})

    def approved(self, kind, form):
        try:
            conn, chosen = approve(kind, form)
        except Fail as failure:
            return self.send(failure.status, page("Not approved", f"<p>{e(failure.code)}</p>"), HTML)
        then = "run the verification" if kind == "seller" else "read and send the GPU identifiers"
        text = page(("Listing" if kind == "seller" else "Order") + " connected", f"<p>{e(chosen['title'])} is connected to GPUVerify. Return to GPUVerify to {then}.</p>")
        if conn["request"].get("preferredOrderId"):   # opened from the order page's "Open GPUVerify": send the browser back to the app
            return self.send(303, text, HTML, [("Location", f"alratix://buyer/return?request={conn['id']}&order={chosen['id']}")])
        self.send(200, text, HTML)

    def do_GET(self):
        url = urlsplit(self.path)
        query, path = parse_qs(url.query), url.path
        m = re.fullmatch(r"/desktop/(seller|buyer)-connect", path)
        if m:
            result = approval_page(m[1], query)
        elif path == "/dashboard/reports":
            result = reports_page()
        elif re.fullmatch(r"/dashboard/certification/[0-9a-f-]{36}", path):
            result = certification_page(path.rsplit("/", 1)[1])
        elif re.fullmatch(r"/dashboard/orders/[0-9a-f-]{36}", path):
            result = order_page(path.rsplit("/", 1)[1], query)
        elif path == "/":
            orders = "\n".join(f"<li><a href=\"/dashboard/orders/{quote(o['id'])}\">{e(o['title'])}</a></li>" for o in buyer_orders())
            result = 200, page("AlraTix", f"<p><a href=\"/dashboard/reports\">Reports</a></p>\n<h2>Your orders</h2>\n<ul>\n{orders}\n</ul>")
        else:
            return self.send(404, {"code": "NOT_FOUND"})
        self.send(*result, HTML)

    do_HEAD = do_GET

    def log_message(self, fmt, *args):
        sys.stderr.write("site: %s %s\n" % (self.address_string(), fmt % args))

class Server(ThreadingHTTPServer):
    daemon_threads = True
    tls = None

    def finish_request(self, request, client_address):
        if self.tls:   # the TLS handshake runs in the request's own thread
            request = self.tls.wrap_socket(request, server_side=True)
        super().finish_request(request, client_address)

    def handle_error(self, request, client_address):
        sys.stderr.write("site: connection from %s failed: %s\n" % (client_address[0], sys.exc_info()[1]))

def main():
    parser = argparse.ArgumentParser(description="Stand-in for the AlraTix website.")
    mode = parser.add_mutually_exclusive_group(required=True)
    for name in ("--https", "--http"):
        mode.add_argument(name, action="store_true")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--cert"), parser.add_argument("--key")
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json"))
    args = parser.parse_args()
    with open(args.data, encoding="utf-8") as source:
        DATA.update(json.load(source))
    server = Server(("127.0.0.1", args.port), Handler)
    if args.https:
        server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        server.tls.load_cert_chain(args.cert or parser.error("--https needs --cert and --key"), args.key)
    print("listening %d" % server.server_address[1], flush=True)
    server.serve_forever()

if __name__ == "__main__":
    main()
