#!/usr/bin/env python3
"""Stand-in for the Max messenger's bot API, for running the Hub on this machine.

HTTPS with its own self-signed certificate (made with openssl at the first start); the SHA-256
thumbprint it prints goes into the Hub's Max certificate pin setting. Serves GET /me,
POST /messages?user_id=|chat_id= and GET /updates?marker=, with the token in the Authorization
header; keeps what it is sent, and lets a person write to the bot:
    curl -k -d '{"user_id": 501, "name": "Anna", "text": "привет"}' https://127.0.0.1:8703/_say
    curl -k https://127.0.0.1:8703/_messages      # what the bot sent
Start: python3 stubs/max_api.py --port 8703 --token local-max-token
Point the Hub at it with the Max "ApiBaseUrl" setting https://127.0.0.1:8703.
"""
import argparse, hashlib, json, os, ssl, subprocess, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

state = {"updates": [], "sent": [], "next_id": 1}


def answer(handler, code, payload):
    data = json.dumps(payload, ensure_ascii=False).encode()
    handler.send_response(code)
    handler.send_header("Content-Type", "application/json; charset=utf-8")
    handler.send_header("Content-Length", str(len(data)))
    handler.end_headers()
    handler.wfile.write(data)


class Handler(BaseHTTPRequestHandler):
    tokens = set()

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":  # .NET's JsonContent sends chunks
            while size := int(self.rfile.readline().split(b";")[0], 16):
                raw += self.rfile.read(size)
                self.rfile.readline()
            self.rfile.readline()
        return json.loads(raw) if raw.strip() else {}

    def route(self, method):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/_messages":
            return answer(self, 200, state["sent"])
        if url.path == "/_say" and method == "POST":
            said = self.body()
            sender = {"user_id": int(said.get("user_id", 0)), "name": said.get("name", "")}
            recipient = {"chat_id": int(said["chat_id"]), "chat_type": "chat"} if "chat_id" in said else {"chat_type": "dialog"}
            state["updates"].append({"update_type": "message_created", "timestamp": int(time.time() * 1000),
                                     "message": {"sender": sender, "recipient": recipient, "body": {"text": said.get("text", "")}}})
            return answer(self, 200, {"success": True})
        if self.headers.get("Authorization") not in self.tokens:
            return answer(self, 401, {"code": "verify.token", "message": "Invalid access_token"})
        if url.path == "/me" and method == "GET":
            return answer(self, 200, {"user_id": 7, "name": "Hub", "username": "local_hub_bot", "is_bot": True})
        if url.path == "/messages" and method == "POST":
            text = self.body().get("text")
            if not text or not ("user_id" in query or "chat_id" in query):
                return answer(self, 400, {"code": "proto.payload", "message": "text and user_id or chat_id are required"})
            message = {"recipient": query, "body": {"mid": str(state["next_id"]), "text": text}}
            state["next_id"] += 1
            state["sent"].append(message)
            print(f"-> {query}: {text}", flush=True)
            return answer(self, 200, {"message": message})
        if url.path == "/updates" and method == "GET":
            marker = int(query.get("marker", 0))
            updates = state["updates"][marker:]
            return answer(self, 200, {"updates": updates, "marker": len(state["updates"])})
        return answer(self, 404, {"code": "not.found", "message": "Path not found"})

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8703)
    parser.add_argument("--token", action="append", required=True)
    parser.add_argument("--cert-dir", default="/tmp/max-stub")
    options = parser.parse_args()
    Handler.tokens = set(options.token)
    os.makedirs(options.cert_dir, exist_ok=True)
    cert, key = os.path.join(options.cert_dir, "cert.pem"), os.path.join(options.cert_dir, "key.pem")
    if not os.path.exists(cert):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
                        "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1",
                        "-keyout", key, "-out", cert], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    der = ssl.PEM_cert_to_DER_cert(open(cert).read())
    print(f"Max stand-in on https://127.0.0.1:{options.port}", flush=True)
    print(f"certificate SHA-256 thumbprint: {hashlib.sha256(der).hexdigest().upper()}", flush=True)
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
