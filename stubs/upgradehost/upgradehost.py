#!/usr/bin/env python3
# Stand-in for MailChat's upgrade host: an HTTP server on 127.0.0.1:<port> that answers GET /?version=<version>
# with {"version", "patch"}, where patch counts the versions of its own list newer than the one asked about.
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

VERSIONS = ["1.0.0.0", "1.1.0.0", "1.2.0.0"]


def version_key(version):
    return tuple(int(part) for part in version.split("."))


class UpgradeHandler(BaseHTTPRequestHandler):
    def do_GET(self):
        version = parse_qs(urlparse(self.path).query).get("version", [""])[0]
        try:
            patch = sum(1 for item in VERSIONS if version_key(item) > version_key(version))
        except ValueError:
            self.send_error(400, "bad version")
            return
        body = json.dumps({"version": version, "patch": patch}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), UpgradeHandler).serve_forever()
