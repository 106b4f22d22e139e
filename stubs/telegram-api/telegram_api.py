#!/usr/bin/python3
# Stand-in for the Telegram Bot API (api.telegram.org) that the program's bot (TelegramService) calls. It is an HTTP
# proxy on 127.0.0.1, for the bot's own setting CYRIRIO_CODE_TELEGRAM_HTTP_PROXY: it answers
# "CONNECT api.telegram.org:443" itself, ends TLS with a certificate for api.telegram.org signed by a CA that it makes
# at its start with openssl (the program trusts it when started with SSL_CERT_FILE=<that CA's PEM>), and serves the
# Bot API methods the bot calls from its own state. It reaches no outside host.
#   python3 stubs/telegram-api/telegram_api.py [--port N] [--dir D]   (N = 0 or absent: a free port; D: where the
#   CA and certificate are written, else a new temporary folder)
# stdout: "listening on http://127.0.0.1:PORT", then "ca <path of the CA's PEM>".
# Bot API (POST or GET /bot<token>/<method>, JSON or query parameters; answers in Telegram's ok/result envelope):
#   getMe (the bot's id is the token's number), setMyCommands, getUpdates (offset confirms the earlier updates, a
#   negative one keeps the last ones, as the bot drops pending updates at its start; timeout waits for one: long
#   polling), sendMessage, editMessageText, editMessageReplyMarkup, sendChatAction, answerCallbackQuery. Messages get
#   growing ids and are kept; HTML text is checked as Telegram does (known tags, closed in order) and kept as plain
#   text. Errors as Telegram answers them: unknown chat, message to edit not found, message not modified, unknown or
#   answered callback query, bad HTML, bad bot command.
# Control side, plain HTTP on the same port:
#   POST /updates {"from": USER_ID, "text": "..."}        a user's message in the private chat USER_ID
#   POST /updates {"from": USER_ID, "message_id": N, "button": "label"}   the user presses a button of message N
#   GET  /calls                                            the bot's calls: [{"method", "params", "result" | "error"}]
import json
import os
import re
import ssl
import subprocess
import sys
import tempfile
import threading
import time
from html.parser import HTMLParser
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

API_HOST = "api.telegram.org"
HTML_TAGS = {"b", "strong", "i", "em", "u", "ins", "s", "strike", "del", "a", "code", "pre", "blockquote",
             "tg-spoiler", "span", "tg-emoji"}


class ApiError(Exception):
    def __init__(self, code, description):
        super().__init__(description)
        self.code, self.description = code, description


def make_certificate(folder):
    """A CA and a certificate for api.telegram.org signed by it; answers (CA PEM, certificate, key)."""
    def run(*args):
        subprocess.run(["openssl", *args], cwd=folder, check=True, capture_output=True)
    curve = ["-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:prime256v1", "-nodes"]
    run("req", "-x509", *curve, "-keyout", "ca.key", "-out", "ca.pem", "-days", "2",
        "-subj", "/CN=Telegram Bot API stand-in CA")
    run("req", *curve, "-keyout", "host.key", "-out", "host.csr", "-subj", "/CN=" + API_HOST)
    with open(os.path.join(folder, "host.ext"), "w") as ext:
        ext.write(f"subjectAltName=DNS:{API_HOST}\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n")
    run("x509", "-req", "-in", "host.csr", "-CA", "ca.pem", "-CAkey", "ca.key", "-set_serial", str(time.time_ns()),
        "-days", "2", "-extfile", "host.ext", "-out", "host.pem")
    return [os.path.join(folder, name) for name in ("ca.pem", "host.pem", "host.key")]


class HtmlText(HTMLParser):
    """The plain text of Telegram HTML; raises ApiError where Telegram cannot parse it."""

    def __init__(self, text):
        super().__init__(convert_charrefs=True)
        self.parts, self.open = [], []
        self.feed(text)
        self.close()
        if self.open:
            self.fail(f"can't find end tag corresponding to start tag \"{self.open[-1]}\"")

    def fail(self, reason):
        raise ApiError(400, "Bad Request: can't parse entities: " + reason)

    def handle_starttag(self, tag, attrs):
        if tag not in HTML_TAGS:
            self.fail(f"unsupported start tag \"{tag}\"")
        self.open.append(tag)

    def handle_endtag(self, tag):
        if not self.open or self.open[-1] != tag:
            self.fail(f"unexpected end tag \"{tag}\"")
        self.open.pop()

    def handle_data(self, data):
        self.parts.append(data)


class State:
    def __init__(self):
        self.changed = threading.Condition()
        self.updates, self.calls = [], []
        self.chats, self.users, self.messages, self.callbacks = {}, {}, {}, {}
        self.last_update_id = self.last_message_id = self.last_callback_id = 0

    # --- the control side: what a user does

    def user_update(self, body):
        with self.changed:
            user_id = int(body["from"])
            user = self.users.setdefault(user_id, {"id": user_id, "is_bot": False, "first_name": f"User {user_id}"})
            chat = self.chats.setdefault(user_id, {"id": user_id, "type": "private", "first_name": user["first_name"]})
            if "button" in body:
                message = self.messages.get((user_id, int(body["message_id"])))
                buttons = [b for row in ((message or {}).get("reply_markup") or {}).get("inline_keyboard", []) for b in row]
                button = next((b for b in buttons if b.get("text") == body["button"]), None)
                if button is None:
                    raise ApiError(404, f"message {body['message_id']} has no button \"{body['button']}\"")
                self.last_callback_id += 1
                query = {"id": str(self.last_callback_id), "from": user, "message": json.loads(json.dumps(message)),
                         "chat_instance": str(user_id), "data": button.get("callback_data")}
                self.callbacks[query["id"]] = False
                update = {"callback_query": query}
            else:
                self.last_message_id += 1
                message = {"message_id": self.last_message_id, "date": int(time.time()), "chat": chat, "from": user,
                           "text": body["text"]}
                self.messages[(user_id, message["message_id"])] = message
                update = {"message": message}
            self.last_update_id += 1
            update["update_id"] = self.last_update_id
            self.updates.append(update)
            self.changed.notify_all()
            return update

    # --- the Bot API

    def call(self, token, method, params):
        entry = {"method": method, "params": params}
        with self.changed:
            self.calls.append(entry)
        handler = getattr(self, "api_" + method.lower(), None)
        try:
            if handler is None:
                raise ApiError(404, "Not Found")
            if not re.fullmatch(r"\d+:[\w-]+", token):
                raise ApiError(401, "Unauthorized")
            result = handler(token, params)
            with self.changed:
                entry["result"] = json.loads(json.dumps(result))  # as answered, before later edits
            return entry["result"]
        except ApiError as error:
            with self.changed:
                entry["error"] = error.description
            raise

    def bot(self, token):
        bot_id = int(token.split(":")[0])
        return {"id": bot_id, "is_bot": True, "first_name": f"Bot {bot_id}", "username": f"stand_in_{bot_id}_bot",
                "can_join_groups": True, "can_read_all_group_messages": False, "supports_inline_queries": False}

    def chat(self, params):
        chat = self.chats.get(int(params.get("chat_id", 0)))
        if chat is None:
            raise ApiError(400, "Bad Request: chat not found")
        return chat

    def bot_message(self, token, params):
        message = self.messages.get((self.chat(params)["id"], int(params.get("message_id", 0))))
        if message is None:
            raise ApiError(400, "Bad Request: message to edit not found")
        if message["from"]["id"] != self.bot(token)["id"]:
            raise ApiError(400, "Bad Request: message can't be edited")
        return message

    @staticmethod
    def text_of(params):
        text = str(params.get("text") or "")
        if not text.strip():
            raise ApiError(400, "Bad Request: message text is empty")
        plain = "".join(HtmlText(text).parts) if str(params.get("parse_mode", "")).lower() == "html" else text
        if len(plain) > 4096:
            raise ApiError(400, "Bad Request: message is too long")
        return plain

    def api_getme(self, token, params):
        return self.bot(token)

    def api_setmycommands(self, token, params):
        commands = params.get("commands") or []
        for command in commands:
            if not re.fullmatch(r"[a-z0-9_]{1,32}", command.get("command", "")) or not 0 < len(command.get("description", "")) <= 256:
                raise ApiError(400, "Bad Request: BOT_COMMAND_INVALID")
        return True

    def api_getupdates(self, token, params):
        offset, limit = int(params.get("offset") or 0), int(params.get("limit") or 100)
        deadline = time.monotonic() + float(params.get("timeout") or 0)
        allowed = params.get("allowed_updates") or []
        with self.changed:
            if offset < 0:
                del self.updates[:offset]
            elif offset:
                self.updates = [u for u in self.updates if u["update_id"] >= offset]
            while True:
                found = [u for u in self.updates if not allowed or any(kind in u for kind in allowed)][:limit]
                remaining = deadline - time.monotonic()
                if found or remaining <= 0:
                    return found
                self.changed.wait(remaining)

    def api_sendmessage(self, token, params):
        with self.changed:
            chat, text = self.chat(params), self.text_of(params)
            self.last_message_id += 1
            message = {"message_id": self.last_message_id, "date": int(time.time()), "chat": chat,
                       "from": self.bot(token), "text": text}
            if params.get("reply_markup"):
                message["reply_markup"] = params["reply_markup"]
            self.messages[(chat["id"], message["message_id"])] = message
            return message

    def edit(self, token, params, text):
        with self.changed:
            message = self.bot_message(token, params)
            if text == message["text"] and params.get("reply_markup") == message.get("reply_markup"):
                raise ApiError(400, "Bad Request: message is not modified: specified new message content and reply "
                                    "markup are exactly the same as a current content and reply markup of the message")
            message.update(text=text, edit_date=int(time.time()))
            message.pop("reply_markup", None)
            if params.get("reply_markup"):
                message["reply_markup"] = params["reply_markup"]
            return message

    def api_editmessagetext(self, token, params):
        return self.edit(token, params, self.text_of(params))

    def api_editmessagereplymarkup(self, token, params):
        with self.changed:
            return self.edit(token, params, self.bot_message(token, params)["text"])

    def api_sendchataction(self, token, params):
        self.chat(params)
        return True

    def api_answercallbackquery(self, token, params):
        with self.changed:
            query_id = str(params.get("callback_query_id"))
            if self.callbacks.get(query_id, True):
                raise ApiError(400, "Bad Request: query is too old and response timeout expired or query ID is invalid")
            self.callbacks[query_id] = True
            return True


STATE = State()
TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel = False

    def log_message(self, fmt, *args):
        sys.stderr.write("telegram-api: " + (fmt % args) + "\n")

    def send_json(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_CONNECT(self):
        if self.path not in (API_HOST + ":443", API_HOST):
            self.close_connection = True
            return self.send_json(502, {"error": "this proxy reaches only " + API_HOST})
        self.send_response(200, "Connection established")
        self.end_headers()
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile("rb"), self.connection.makefile("wb")
        self.tunnel = True

    def do_GET(self):
        self.do_POST()

    def do_POST(self):
        url = urlsplit(self.path)
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        while self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            size = int(self.rfile.readline().split(b";")[0], 16)
            raw += self.rfile.read(size)
            self.rfile.readline()
            if not size:
                break
        try:
            body = json.loads(raw) if raw.strip() else {}
        except ValueError:
            body = dict(parse_qsl(raw.decode("utf-8", "replace")))
        body.update(parse_qsl(url.query))
        if self.tunnel:
            match = re.fullmatch(r"/bot([^/]+)/(\w+)", url.path)
            try:
                if match is None:
                    raise ApiError(404, "Not Found")
                return self.send_json(200, {"ok": True, "result": STATE.call(match[1], match[2], body)})
            except ApiError as error:
                return self.send_json(error.code, {"ok": False, "error_code": error.code, "description": error.description})
        try:
            if (self.command, url.path) == ("POST", "/updates"):
                return self.send_json(200, STATE.user_update(body))
            if (self.command, url.path) == ("GET", "/calls"):
                with STATE.changed:
                    return self.send_json(200, STATE.calls)
            self.send_json(404, {"error": "not found: " + self.path})
        except (ApiError, KeyError, ValueError) as error:
            self.send_json(getattr(error, "code", 400), {"error": str(error)})


def main():
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 0
    folder = sys.argv[sys.argv.index("--dir") + 1] if "--dir" in sys.argv else tempfile.mkdtemp(prefix="telegram-api-")
    os.makedirs(folder, exist_ok=True)
    ca, certificate, key = make_certificate(folder)
    TLS.load_cert_chain(certificate, key)
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    print("ca " + ca, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
