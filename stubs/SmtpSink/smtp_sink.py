#!/usr/bin/python3
"""Stand-in for an SMTP server (the tenant's or AppSettings:Email's): an SMTP sink on python3-aiosmtpd that
accepts every message and records it, one JSON object a line, in a file the tests read:
  {"from": ..., "to": [...], "subject": ..., "body": ...}
Usage: smtp_sink.py [port] [file]   (default 8025 on 127.0.0.1, file .run/smtp-sink.jsonl of the repo)
"""
import asyncio
import email
import email.policy
import json
import os
import sys

from aiosmtpd.controller import Controller


class Recorder:
    def __init__(self, path):
        self.path = path

    async def handle_DATA(self, server, session, envelope):
        message = email.message_from_bytes(envelope.original_content, policy=email.policy.default)
        body = message.get_body(preferencelist=("plain", "html"))
        record = {"from": envelope.mail_from, "to": envelope.rcpt_tos, "subject": message["subject"],
                  "body": body.get_content() if body else ""}
        with open(self.path, "a", encoding="utf-8") as f:
            f.write(json.dumps(record) + "\n")
        return "250 Message accepted for delivery"


if __name__ == "__main__":
    root = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8025
    path = sys.argv[2] if len(sys.argv) > 2 else os.path.join(root, ".run", "smtp-sink.jsonl")
    os.makedirs(os.path.dirname(path), exist_ok=True)
    controller = Controller(Recorder(path), hostname="127.0.0.1", port=port)
    controller.start()
    try:
        asyncio.get_event_loop().run_forever()
    finally:
        controller.stop()
