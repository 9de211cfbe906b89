"""Stand-in for the Office 365 service: the users named on the command line (upn=Display Name),
their photos kept in memory. Sign-in is not rebuilt: requests are taken without a token.
Usage: o365.py PORT UPN=NAME..."""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

users = dict(arg.split("=", 1) for arg in sys.argv[2:])
photos = {}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=b"", content_type="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def photo_user(self):
        match = re.fullmatch(r"/v1\.0/users/([^/]+)/photo/\$value", self.path)
        upn = match and unquote(match.group(1)).lower()
        return upn if upn in users else None

    def do_GET(self):
        if self.path == "/v1.0/users":
            value = [{"userPrincipalName": upn, "displayName": name, "mail": upn} for upn, name in users.items()]
            return self.answer(200, json.dumps({"value": value}).encode())
        upn = self.photo_user()
        if upn in photos:
            return self.answer(200, photos[upn], "image/jpeg")
        self.answer(404)

    def do_PUT(self):
        upn = self.photo_user()
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if upn is None:
            return self.answer(404)
        photos[upn] = body
        self.answer(200)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
