#!/usr/bin/env python3
"""Stand-in for Telegram's Bot API, for running the Hub on this machine.

Serves the methods the Hub calls (getMe, getWebhookInfo, setMyCommands, deleteMyCommands,
sendMessage, getUpdates) at POST /bot<token>/<method>, keeps the chats and the messages it is
sent, and lets a person write to the bot:
    curl -d '{"chat_id": 1001, "first_name": "Anna", "text": "/status"}' http://127.0.0.1:8702/_say
    curl http://127.0.0.1:8702/_messages          # what the bot sent
Start: python3 stubs/telegram_api.py --port 8702 --token 123:local
Point the Hub at it with the Telegram "ApiBaseUrl" setting http://127.0.0.1:8702.
"""
import argparse, json, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

state = {"updates": [], "next_id": 1, "sent": [], "commands": [], "message_id": 1}
changed = threading.Condition()


def answer(handler, code, payload):
    data = json.dumps(payload, ensure_ascii=False).encode()
    handler.send_response(code)
    handler.send_header("Content-Type", "application/json; charset=utf-8")
    handler.send_header("Content-Length", str(len(data)))
    handler.end_headers()
    handler.wfile.write(data)


def call(method, body):
    if method == "getMe":
        return {"id": 42, "is_bot": True, "first_name": "Hub", "username": "local_hub_bot"}
    if method == "getWebhookInfo":
        return {"url": "", "pending_update_count": len(state["updates"])}
    if method == "setMyCommands":
        state["commands"] = body.get("commands", [])
        return True
    if method == "deleteMyCommands":
        state["commands"] = []
        return True
    if method == "sendMessage":
        if "chat_id" not in body or not body.get("text"):
            raise ValueError("Bad Request: chat_id and text are required")
        message = {"message_id": state["message_id"], "chat": {"id": body["chat_id"]},
                   "date": int(time.time()), "text": body["text"]}
        state["message_id"] += 1
        state["sent"].append(message)
        print(f"-> {body['chat_id']}: {body['text']}", flush=True)
        return message
    if method == "getUpdates":
        offset = body.get("offset")
        deadline = time.time() + min(int(body.get("timeout") or 0), 50)
        with changed:
            if offset is not None:
                state["updates"] = [u for u in state["updates"] if u["update_id"] >= int(offset)]
            while not state["updates"] and time.time() < deadline:
                changed.wait(deadline - time.time())
            return list(state["updates"])
    raise LookupError("Not Found: method not found")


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

    def do_GET(self):
        if self.path == "/_messages":
            return answer(self, 200, state["sent"])
        self.do_POST()

    def do_POST(self):
        if self.path == "/_say":
            said = self.body()
            with changed:
                chat = {"id": int(said["chat_id"]), "type": "private", "first_name": said.get("first_name", "")}
                update = {"update_id": state["next_id"], "message": {
                    "message_id": state["next_id"], "date": int(time.time()), "chat": chat,
                    "from": {"id": chat["id"], "is_bot": False, "first_name": chat["first_name"]},
                    "text": said.get("text", "")}}
                state["next_id"] += 1
                state["updates"].append(update)
                changed.notify_all()
            return answer(self, 200, {"ok": True, "update_id": update["update_id"]})
        parts = self.path.split("?")[0].strip("/").split("/")
        if len(parts) != 2 or not parts[0].startswith("bot"):
            return answer(self, 404, {"ok": False, "error_code": 404, "description": "Not Found"})
        if parts[0][3:] not in self.tokens:
            return answer(self, 401, {"ok": False, "error_code": 401, "description": "Unauthorized"})
        try:
            return answer(self, 200, {"ok": True, "result": call(parts[1], self.body())})
        except LookupError as error:
            return answer(self, 404, {"ok": False, "error_code": 404, "description": str(error)})
        except (ValueError, KeyError) as error:
            return answer(self, 400, {"ok": False, "error_code": 400, "description": str(error)})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8702)
    parser.add_argument("--token", action="append", required=True)
    options = parser.parse_args()
    Handler.tokens = set(options.token)
    print(f"Telegram stand-in on http://127.0.0.1:{options.port}", flush=True)
    ThreadingHTTPServer(("127.0.0.1", options.port), Handler).serve_forever()
