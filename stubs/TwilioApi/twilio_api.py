#!/usr/bin/env python3
"""Stand-in for Twilio's REST API (api.twilio.com, 2010-04-01): the SMS messages and voice calls that
CymeDor's OtpService (and the 008 site) place through the Twilio package, whose client a setting points
here (CymeDor: AppSettings:OTP:TwilioApiUrl).

It records every message and call it is sent and answers with the resource Twilio would return:
  POST /2010-04-01/Accounts/<sid>/Messages.json   form To, From, Body        -> 201 message (status "queued")
  POST /2010-04-01/Accounts/<sid>/Calls.json      form To, From, Url         -> 201 call (status "queued")
       a request without To, or without Body / Url, gets Twilio's 400 error body (code 21604 / 21602 / 21205)
  GET  /sent                                      what was recorded: [{"kind","account","auth","To","From",...}]
  DELETE /sent                                    forget what was recorded
Usage: twilio_api.py [port]   (default 8090, on 127.0.0.1)
"""
import base64
import json
import re
import sys
import threading
import uuid
from datetime import datetime, timezone
from email.utils import format_datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

sent = []
lock = threading.Lock()
ROUTE = re.compile(r"^/2010-04-01/Accounts/([^/]+)/(Messages|Calls)\.json$")


class Handler(BaseHTTPRequestHandler):
    def _answer(self, status, obj):
        data = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/sent":
            with lock:
                self._answer(200, list(sent))
        else:
            self._answer(404, {"code": 20404, "message": "The requested resource was not found", "status": 404})

    def do_DELETE(self):
        if self.path == "/sent":
            with lock:
                sent.clear()
            self._answer(200, [])
        else:
            self._answer(404, {"code": 20404, "message": "The requested resource was not found", "status": 404})

    def do_POST(self):
        match = ROUTE.match(self.path.split("?")[0])
        if not match:
            self._answer(404, {"code": 20404, "message": "The requested resource was not found", "status": 404})
            return
        account, kind = match.groups()
        length = int(self.headers.get("Content-Length") or 0)
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode()).items()}
        auth = self.headers.get("Authorization", "")
        user = base64.b64decode(auth[6:]).decode().split(":")[0] if auth.startswith("Basic ") else None
        if not form.get("To"):
            self._answer(400, {"code": 21604, "message": "A 'To' phone number is required.", "status": 400})
            return
        needed, code = ("Body", 21602) if kind == "Messages" else ("Url", 21205)
        if not form.get(needed):
            self._answer(400, {"code": code, "message": f"'{needed}' is required.", "status": 400})
            return
        now = format_datetime(datetime.now(timezone.utc), usegmt=True)
        sid = ("SM" if kind == "Messages" else "CA") + uuid.uuid4().hex
        with lock:
            sent.append(dict(form, kind=kind, account=account, auth=user, sid=sid))
        resource = {"sid": sid, "account_sid": account, "to": form["To"], "from": form.get("From"),
                    "status": "queued", "date_created": now, "date_updated": now,
                    "uri": f"/2010-04-01/Accounts/{account}/{kind}/{sid}.json"}
        if kind == "Messages":
            resource.update(body=form["Body"], num_segments="1", direction="outbound-api")
        else:
            resource.update(direction="outbound-api")
        self._answer(201, resource)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8090
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
