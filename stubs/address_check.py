#!/usr/bin/env python3
"""Stand-in for the public-address check servers, for running the Hub on this machine.

Answers the caller's address and whether an address:port it is given answers (a TCP connect with
a short timeout, only to that IP address; no names are resolved):
    curl http://127.0.0.1:8706/address                          # {"address": "127.0.0.1"}
    curl 'http://127.0.0.1:8706/check?address=127.0.0.1&port=9443'   # {"open": true, ...}
Start: python3 stubs/address_check.py --port 8706
The Hub finds it through MIBETRO_ADDRESS_CHECK_URL (default http://127.0.0.1:8706/).
"""
import argparse, ipaddress, json, socket
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


def answer(handler, code, payload):
    data = json.dumps(payload).encode()
    handler.send_response(code)
    handler.send_header("Content-Type", "application/json; charset=utf-8")
    handler.send_header("Content-Length", str(len(data)))
    handler.end_headers()
    handler.wfile.write(data)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/address":
            return answer(self, 200, {"address": self.client_address[0]})
        if url.path != "/check":
            return answer(self, 404, {"error": "not found"})
        query = parse_qs(url.query)
        try:
            address = str(ipaddress.ip_address(query["address"][0]))
            port = int(query["port"][0])
            if not 0 < port < 65536:
                raise ValueError("port out of range")
        except (KeyError, ValueError) as error:
            return answer(self, 400, {"error": f"address and port are required: {error}"})
        try:
            with socket.create_connection((address, port), timeout=3):
                is_open = True
        except OSError:
            is_open = False
        answer(self, 200, {"address": address, "port": port, "open": is_open})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8706)
    options = parser.parse_args()
    print(f"Address-check stand-in on http://127.0.0.1:{options.port}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", options.port), Handler).serve_forever()
