#!/usr/bin/env python3
"""Stand-in for the game's server, not the server itself: it serves a folder on 127.0.0.1.

A GET returns the file at that path; a POST to GetManifestVersion.php answers with the folder's JSON
file named by the form's versionManifestName. Usage: gameserver.py PORT FOLDER
"""
import os
import sys
import urllib.parse
from functools import partial
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        name = urllib.parse.parse_qs(body).get("versionManifestName", [""])[0]
        path = os.path.join(self.directory, os.path.basename(name) + ".json")
        if not self.path.endswith("/GetManifestVersion.php") or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as manifest:
            answer = manifest.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


if __name__ == "__main__":
    port, folder = int(sys.argv[1]), sys.argv[2]
    ThreadingHTTPServer(("127.0.0.1", port), partial(Handler, directory=folder)).serve_forever()
