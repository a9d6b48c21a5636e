#!/usr/bin/env python3
"""Stand-in for the maker's update site, for running the Hub on this machine.

Serves the files of one folder as they are: the Hub asks for GET /hub.json and GET /program.json,
the manifests of the latest Hub and program versions ({"version", "releaseDate", "file", "sha256",
"signature"}). The Hub shows a newer version it finds there and refuses to install it: no manifest
is signed by a key the Hub trusts.
Start: python3 stubs/update_site.py /tmp/update-site --port 8705
Point the Hub at it with MIBETRO_UPDATE_URL=http://127.0.0.1:8705 (the default address).
"""
import argparse, os
from functools import partial
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer


class Handler(SimpleHTTPRequestHandler):
    extensions_map = {".json": "application/json; charset=utf-8", "": "application/octet-stream"}

    def list_directory(self, path):
        self.send_error(404, "Not Found")

    def log_request(self, code="-", size="-"):
        print(f"{self.command} {self.path} -> {int(code)}", flush=True)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("folder", help="folder with hub.json, program.json and the files they name")
    parser.add_argument("--port", type=int, default=8705)
    options = parser.parse_args()
    folder = os.path.abspath(options.folder)
    print(f"Update site stand-in on http://127.0.0.1:{options.port}, serving {folder}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", options.port), partial(Handler, directory=folder)).serve_forever()
