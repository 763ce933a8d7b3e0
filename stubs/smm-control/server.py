# Stand-in for the SMM Control WhatsApp gateway (instances, QR linking, text sends), for local runs and tests.
"""
Answers the four calls DorlaLio's SmmControlClient makes, under any path prefix
(so ApiBaseUrl may be http://127.0.0.1:5101 or http://127.0.0.1:5101/api):

  GET  {base}/create_instance?access_token=T            -> {"status":"success","instance_id":"<new id>"}
  GET  {base}/get_qrcode?instance_id=I&access_token=T   -> unlinked: {"status":"success","base64":"<QR content, base64>","message":...}
                                                           linked:   {"status":"error","message":"Instance already logged in"}
  GET  {base}/reconnect?instance_id=I&access_token=T    -> linked: {"status":"success",...}; else {"status":"error",...}
  POST {base}/send  JSON {"number","type":"text","message","instance_id","access_token"}
                                                        -> {"status":"success","message":"Message sent","message_id":"<id>"}

Failures are HTTP 200 {"status":"error","message":"..."} (how the client reads an error);
an unreadable request body is HTTP 400 with the same shape.

Its own routes (the client never calls them):
  POST /stub/instances/{id}/link   mark an instance linked (as if its QR had been scanned)
  GET  /stub/messages              list received sends {id, number, type, message, instance_id, time}

Tokens: any non-empty token creates an instance; every instance belongs to the token that
created it, and later calls for it must carry that token. State lives in memory only.

Run: python3 stubs/smm-control/server.py --port 5101   (standard library only)
"""

import argparse
import base64
import json
import re
import secrets
import sys
import threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

LOCK = threading.Lock()
INSTANCES = {}  # id -> {"token", "linked"}
MESSAGES = []  # recorded sends


def now_iso():
    return datetime.now(timezone.utc).isoformat(timespec="milliseconds").replace("+00:00", "Z")


def error(message):
    return {"status": "error", "message": message}


def find_instance(params):
    """Returns (instance, None) or (None, error dict)."""
    instance_id = str(params.get("instance_id") or "").strip()
    token = str(params.get("access_token") or "")
    inst = INSTANCES.get(instance_id)
    if inst is None:
        return None, error("Invalid instance ID")
    if not token or not secrets.compare_digest(token.encode(), inst["token"].encode()):
        return None, error("Invalid access token")
    return inst, None


def create_instance(params):
    token = str(params.get("access_token") or "")
    if not token:
        return error("Invalid access token")
    with LOCK:
        instance_id = secrets.token_hex(6).upper()
        INSTANCES[instance_id] = {"token": token, "linked": False}
    return {"status": "success", "message": "Instance created", "instance_id": instance_id}


def get_qrcode(params):
    with LOCK:
        inst, err = find_instance(params)
        if err:
            return err
        if inst["linked"]:
            return error("Instance already logged in")
        instance_id = str(params["instance_id"]).strip()
    # The QR's content (not an image): what scanning it would link, new on every call.
    payload = f"smm-stub-link:{instance_id}:{secrets.token_hex(8)}"
    return {"status": "success", "message": "Scan this QR code with WhatsApp to link the instance",
            "base64": base64.b64encode(payload.encode()).decode()}


def reconnect(params):
    with LOCK:
        inst, err = find_instance(params)
        if err:
            return err
        if not inst["linked"]:
            return error("Instance is not linked yet; scan its QR code first")
    return {"status": "success", "message": "Reconnected"}


def send(params):
    with LOCK:
        inst, err = find_instance(params)
        if err:
            return err
        if not inst["linked"]:
            return error("Instance is not linked to WhatsApp; scan its QR code first")
        number = re.sub(r"\D", "", str(params.get("number") or ""))
        text = params.get("message")
        kind = params.get("type") or "text"
        if not number:
            return error("Invalid number")
        if kind != "text":
            return error(f"Unsupported message type: {kind}")
        if not isinstance(text, str) or not text.strip():
            return error("Message is empty")
        record = {"id": secrets.token_hex(8), "number": number, "type": kind, "message": text,
                  "instance_id": str(params["instance_id"]).strip(), "time": now_iso()}
        MESSAGES.append(record)
    return {"status": "success", "message": "Message sent", "message_id": record["id"]}


def link(instance_id):
    with LOCK:
        inst = INSTANCES.get(instance_id)
        if inst is None:
            return 404, error("Invalid instance ID")
        inst["linked"] = True
    return 200, {"status": "success", "message": "Instance linked", "instance_id": instance_id}


GATEWAY_ROUTES = {("GET", "create_instance"): create_instance, ("GET", "get_qrcode"): get_qrcode,
                  ("GET", "reconnect"): reconnect, ("POST", "send"): send}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "smm-control-stub/1"

    def read_body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            data = bytearray()
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass  # trailers
                    return bytes(data)
                data += self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length > 0 else b""

    def reply(self, code, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def handle_any(self, method):
        url = urlsplit(self.path)
        params = {k: v[-1] for k, v in parse_qs(url.query).items()}
        try:
            raw = self.read_body()
        except (ValueError, OSError):
            self.close_connection = True
            return self.reply(400, error("Unreadable request body"))
        if raw.strip():
            try:
                body = json.loads(raw.decode("utf-8"))
            except (ValueError, UnicodeDecodeError):
                return self.reply(400, error("Request body is not valid JSON"))
            if not isinstance(body, dict):
                return self.reply(400, error("Request body must be a JSON object"))
            params.update(body)

        path = url.path.rstrip("/")
        m = re.fullmatch(r"/stub/instances/([^/]+)/link", path)
        if m and method == "POST":
            return self.reply(*link(m.group(1)))
        if path == "/stub/messages" and method == "GET":
            with LOCK:
                return self.reply(200, list(MESSAGES))
        route = GATEWAY_ROUTES.get((method, path.rsplit("/", 1)[-1]))
        if route is None:
            return self.reply(404, error(f"No route {method} {url.path}"))
        try:
            return self.reply(200, route(params))
        except Exception as ex:  # keep answering in the client's error shape
            return self.reply(500, error(f"Stand-in failure: {ex}"))

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def log_message(self, fmt, *args):
        sys.stderr.write(f"{now_iso()} {self.address_string()} {fmt % args}\n")


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the SMM Control WhatsApp gateway.")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=5101)
    args = ap.parse_args()
    ThreadingHTTPServer.request_queue_size = 64
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    server.daemon_threads = True
    print(f"SMM Control stand-in listening on http://{args.host}:{args.port}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
