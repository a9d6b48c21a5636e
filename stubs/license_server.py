#!/usr/bin/env python3
"""Stand-in for the maker's licensing site (LicenseOnlineClient, MIBETRO_LICENSE_URL).

It always refuses: no paid key is found, no trial key is given, a check-in is refused. It issues
no key of any kind. Answers are the JSON shapes LicenseOnlineClient reads:
  POST /api/v1/keys/paid, /api/v1/keys/trial -> 200 {"hasKey": false, "status": "refused", "message": ...}
  POST /api/v1/checkin and anything else       -> 403/404 {"message": ...}
Run: python3 stubs/license_server.py --port 8701  (listens on 127.0.0.1)
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        if self.path in ("/api/v1/keys/paid", "/api/v1/keys/trial"):
            self.answer(200, {"hasKey": False, "key": None, "status": "refused", "confirmUrl": None,
                              "message": "Сервис лицензий ключей не выдаёт: оплаченного ключа для этого кода центра нет, пробный ключ не выдаётся."})
        elif self.path == "/api/v1/checkin":
            self.answer(403, {"message": "лицензия с таким номером сервису неизвестна"})
        else:
            self.answer(404, {"message": "нет такого адреса: " + self.path})

    def answer(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    parser = argparse.ArgumentParser(description="Licensing site stand-in: always refuses.")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8701)
    args = parser.parse_args()
    ThreadingHTTPServer((args.host, args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
