#!/usr/bin/env python3
"""Stand-in for the calendar server, for running and testing WoWCalendarSync on this machine.

Usage: calendar_server.py PORT  (listens on 127.0.0.1; PORT 0 takes a free one)
GET /cal-api.php?id=ID&data=DATA  decodes DATA from base64 and stores it as the feed of ID.
GET /data/ID.ics                  serves the stored feed of ID.
Feeds live in memory only; the first line printed is the server's address.
"""
import base64
import binascii
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

FEEDS = {}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path, _, query = self.path.partition("?")
        if path == "/cal-api.php":
            # DATA arrives as the service sends it, not URL-encoded: each "+" stays a "+".
            args = dict(pair.partition("=")[::2] for pair in query.split("&"))
            user, data = unquote(args.get("id", "")), unquote(args.get("data", ""))
            if not user or not data:
                return self.answer("error", "id and data are required")
            try:
                FEEDS[user] = base64.b64decode(data, validate=True)
            except binascii.Error:
                return self.answer("error", "data is not base64")
            return self.answer("success", "OK")
        feed = FEEDS.get(path[len("/data/"):-len(".ics")]) if path.startswith("/data/") and path.endswith(".ics") else None
        if feed is None:
            return self.reply(404, "text/plain", b"no such feed")
        self.reply(200, "text/calendar", feed)

    def answer(self, status, message):
        self.reply(200, "application/json", json.dumps({"status": status, "status_message": message}).encode())

    def reply(self, code, kind, body):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("http://127.0.0.1:%d/" % server.server_port, flush=True)
    server.serve_forever()
