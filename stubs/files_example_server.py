#!/usr/bin/env python3
"""Stand-in for the files.example server, which can't be reached here.

The program reaches it as its HTTP proxy (http_proxy=http://127.0.0.1:PORT), so each GET request
line carries the whole URL. It answers http://files.example/PATH with the file at
stubs/files.example/PATH, Content-Length included, and 404 for anything it doesn't hold.
Usage: files_example_server.py PORT (bound to 127.0.0.1).
"""
import http.server
import os
import sys
import urllib.parse

FOLDER = os.path.join(os.path.dirname(os.path.abspath(__file__)), "files.example")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        path = os.path.realpath(os.path.join(FOLDER, urllib.parse.unquote(url.path).lstrip("/")))
        if url.hostname != "files.example" or not path.startswith(FOLDER + os.sep) or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
