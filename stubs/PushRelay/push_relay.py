#!/usr/bin/env python3
"""Stand-in for the push relay (Server.PushServerEndPoint) and for the FCM HTTP v1 send API
(FIDO.Common.FcmEndPoint) that CymeDor sends push messages to.

It records every message it is sent and answers as those servers do:
  POST /push                                  push relay: {"errorCode":0,"errorMessage":""}, or errorCode 1
                                              when the body is no JSON object or has no "type"
  POST /v1/projects/<project>/messages:send   FCM: {"name":"projects/<project>/messages/<n>"}, or an FCM
                                              error body (400 INVALID_ARGUMENT) when the message has no token
  GET  /sent                                  what was recorded: [{"path":..., "body":...}, ...]
  DELETE /sent                                forget what was recorded
Usage: push_relay.py [port]   (default 8091, on 127.0.0.1)
"""
import json
import re
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

sent = []
lock = threading.Lock()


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
            self._answer(404, {"error": "not found"})

    def do_DELETE(self):
        with lock:
            sent.clear()
        self._answer(200, {})

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace")
        try:
            body = json.loads(raw)
        except ValueError:
            body = None
        with lock:
            sent.append({"path": self.path, "body": body if body is not None else raw})
            count = len(sent)
        fcm = re.fullmatch(r"/v1/projects/([^/]+)/messages:send", self.path)
        if fcm:
            message = body.get("message") if isinstance(body, dict) else None
            if not isinstance(message, dict) or not message.get("token"):
                self._answer(400, {"error": {"code": 400, "message": "The registration token is missing.",
                                             "status": "INVALID_ARGUMENT"}})
            else:
                self._answer(200, {"name": "projects/%s/messages/%d" % (fcm.group(1), count)})
        elif isinstance(body, dict) and body.get("type"):
            self._answer(200, {"errorCode": 0, "errorMessage": ""})
        else:
            self._answer(200, {"errorCode": 1, "errorMessage": "Invalid push request."})

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8091
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
