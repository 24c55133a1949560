#!/usr/bin/env python3
"""Stand-in for the outside SMTP server that EmailUtil.SendEmails sends through.

A small SMTP server on 127.0.0.1 (no auth, no TLS) that writes each message it
receives to a folder as one JSON file: from, to (list), subject, data (the raw
message) and body (the text of its first text part, transfer-decoded).
File names sort in arrival order.

Usage: python3 smtp_stub.py [PORT] [FOLDER]
   or: SMTP_STUB_PORT=2525 SMTP_STUB_DIR=/tmp/smtp-stub python3 smtp_stub.py
Defaults: port 2525, folder ./mail
"""
import email
import email.header
import email.policy
import itertools
import json
import os
import socketserver
import sys
import threading
import time

PORT = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("SMTP_STUB_PORT", "2525"))
FOLDER = sys.argv[2] if len(sys.argv) > 2 else os.environ.get("SMTP_STUB_DIR", "mail")
COUNTER = itertools.count(1)
LOCK = threading.Lock()


def save(sender, recipients, data):
    msg = email.message_from_string(data, policy=email.policy.default)
    subject = str(email.header.make_header(email.header.decode_header(msg.get("Subject", ""))))
    part = msg.get_body(("plain", "html"))
    body = part.get_content() if part is not None else ""
    with LOCK:
        name = "%s-%06d.json" % (time.strftime("%Y%m%d%H%M%S"), next(COUNTER))
        path = os.path.join(FOLDER, name)
        with open(path + ".tmp", "w", encoding="utf-8") as f:
            json.dump({"from": sender, "to": recipients, "subject": subject,
                       "data": data, "body": body},
                      f, ensure_ascii=False, indent=1)
        os.replace(path + ".tmp", path)
    print("stored", name, "from", sender, "to", recipients, flush=True)


def address(arg):
    """The address in 'FROM:<a@b> SIZE=1' or 'TO:<a@b>'."""
    value = arg.split(":", 1)[1].strip() if ":" in arg else arg
    if value.startswith("<"):
        value = value[1:value.find(">")]
    return value.split()[0] if value else value


class Handler(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        sender, recipients = None, []
        self.reply("220 localhost SMTP stand-in ready")
        while True:
            raw = self.rfile.readline()
            if not raw:
                return
            line = raw.decode("utf-8", "replace").rstrip("\r\n")
            verb, _, arg = line.partition(" ")
            verb = verb.upper()
            if verb == "EHLO":
                self.reply("250-localhost")
                self.reply("250-8BITMIME")
                self.reply("250 SMTPUTF8")
            elif verb == "HELO":
                self.reply("250 localhost")
            elif verb == "MAIL":
                sender, recipients = address(arg), []
                self.reply("250 OK")
            elif verb == "RCPT":
                recipients.append(address(arg))
                self.reply("250 OK")
            elif verb == "DATA":
                if not recipients:
                    self.reply("503 RCPT first")
                    continue
                self.reply("354 End data with <CR><LF>.<CR><LF>")
                lines = []
                while True:
                    raw = self.rfile.readline()
                    if not raw or raw.rstrip(b"\r\n") == b".":
                        break
                    if raw.startswith(b"."):
                        raw = raw[1:]
                    lines.append(raw)
                save(sender, recipients, b"".join(lines).decode("utf-8", "replace"))
                sender, recipients = None, []
                self.reply("250 OK stored")
            elif verb == "RSET":
                sender, recipients = None, []
                self.reply("250 OK")
            elif verb == "NOOP":
                self.reply("250 OK")
            elif verb == "QUIT":
                self.reply("221 Bye")
                return
            else:
                self.reply("502 Command not implemented")


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    os.makedirs(FOLDER, exist_ok=True)
    with Server(("127.0.0.1", PORT), Handler) as server:
        print("SMTP stand-in on 127.0.0.1:%d, writing to %s" % (PORT, FOLDER), flush=True)
        server.serve_forever()
