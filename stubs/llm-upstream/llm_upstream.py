#!/usr/bin/python3
# Stand-in for the upstream LLM servers behind the program's proxy (ProxyServer): Anthropic's Messages API
# and OpenAI/DeepSeek chat completions, streamed (SSE) and not, and the model list. It calls no model:
# it answers from the request it got, on 127.0.0.1.
#   python3 stubs/llm-upstream/llm_upstream.py [--port N]   (N = 0 or absent: a free port)
# The first line on stdout is "listening on http://127.0.0.1:PORT".
# Routes: POST /v1/messages (Anthropic); POST /v1/chat/completions and /chat/completions (OpenAI, DeepSeek);
# GET /v1/models and /models.
# Rules:
# - a request without a key (x-api-key or Authorization) gets 401;
# - a model named "error-NNN" gets status NNN with the provider's error JSON;
# - the answer is "You said: <last user text>", or "Tool said: <result>" after a tool result; when the
#   last user text starts with "run:" and the request offers tools, the answer calls the first tool
#   with {"command": <rest of the text>};
# - a model whose name holds "reasoner" also answers reasoning_content "Reasoning about: <text>" (OpenAI format);
# - OpenAI answers end with " [reasoning received: a | b]" when assistant messages of the request carried
#   reasoning_content, so a caller can see what reached the provider;
# - tokens are ceil(characters / 4): input over the request's message texts, output over the answer;
#   a request holding "cache_control" reports its input tokens as written to the cache (Anthropic format).
import json
import math
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODELS = ["claude-stand-in", "gpt-stand-in", "deepseek-chat", "deepseek-reasoner"]


def tokens(text):
    return max(1, math.ceil(len(text) / 4))


def block_text(content):
    """Text of a message content: a string, or the text/tool_result blocks of a list."""
    if isinstance(content, str):
        return content
    parts = []
    for block in content or []:
        if not isinstance(block, dict):
            continue
        if block.get("type") == "text":
            parts.append(block.get("text", ""))
        elif block.get("type") == "tool_result":
            parts.append(block_text(block.get("content", "")))
    return "\n".join(parts)


def has_tool_result(message):
    content = message.get("content")
    return message.get("role") == "tool" or (
        isinstance(content, list) and any(isinstance(b, dict) and b.get("type") == "tool_result" for b in content))


def plan_answer(request):
    """(reply text, tool call or None, last user text, input tokens) for the request's messages."""
    messages = request.get("messages") or []
    last = messages[-1] if messages else {}
    text = block_text(last.get("content", "")).strip()
    input_tokens = tokens("".join(block_text(m.get("content", "")) for m in messages) + block_text(request.get("system", "")))
    if has_tool_result(last):
        return "Tool said: " + text, None, text, input_tokens
    if text.startswith("run:") and request.get("tools"):
        tool = request["tools"][0]
        name = tool.get("name") or (tool.get("function") or {}).get("name", "tool")
        return "", {"id": "call_" + uuid.uuid4().hex[:12], "name": name, "input": {"command": text[4:].strip()}}, text, input_tokens
    return "You said: " + text, None, text, input_tokens


def pieces(text, size=8):
    return [text[i:i + size] for i in range(0, len(text), size)] or [""]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("llm-upstream: " + (fmt % args) + "\n")

    def send_json(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def start_stream(self):
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream")
        self.send_header("Cache-Control", "no-cache")
        self.send_header("Connection", "close")
        self.end_headers()
        self.close_connection = True

    def sse(self, data, event=None):
        text = (f"event: {event}\n" if event else "") + "data: " + (data if isinstance(data, str) else json.dumps(data)) + "\n\n"
        self.wfile.write(text.encode("utf-8"))
        self.wfile.flush()

    def has_key(self):
        return bool(self.headers.get("x-api-key") or self.headers.get("Authorization", "").replace("Bearer", "").strip())

    def do_GET(self):
        if self.path.split("?")[0] not in ("/v1/models", "/models"):
            return self.send_json(404, {"error": {"message": "not found: " + self.path}})
        if not self.has_key():
            return self.send_json(401, {"error": {"type": "authentication_error", "message": "no API key"}})
        self.send_json(200, {"object": "list", "has_more": False,
                             "data": [{"id": m, "object": "model", "type": "model", "display_name": m} for m in MODELS]})

    def do_POST(self):
        path = self.path.split("?")[0]
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            request = json.loads(raw or b"{}")
        except ValueError:
            return self.send_json(400, {"error": {"type": "invalid_request_error", "message": "body is not JSON"}})
        request["_cache"] = b"cache_control" in raw
        if path == "/v1/messages":
            return self.anthropic(request)
        if path in ("/v1/chat/completions", "/chat/completions"):
            return self.openai(request)
        self.send_json(404, {"error": {"message": "not found: " + self.path}})

    def refuse(self, request, anthropic):
        model = str(request.get("model", ""))
        status = 401 if not self.has_key() else int(model[6:]) if model.startswith("error-") and model[6:].isdigit() else 0
        if not status:
            return False
        message = "no API key" if status == 401 else f"stand-in error {status} for model {model}"
        if anthropic:
            self.send_json(status, {"type": "error", "error": {"type": "invalid_request_error", "message": message}})
        else:
            self.send_json(status, {"error": {"message": message, "type": "invalid_request_error", "code": status}})
        return True

    def anthropic(self, request):
        if self.refuse(request, True):
            return
        model = request.get("model", "claude-stand-in")
        reply, tool, _, input_tokens = plan_answer(request)
        cache_write = input_tokens if request["_cache"] else 0
        output_tokens = tokens(reply + (json.dumps(tool["input"]) if tool else ""))
        usage = {"input_tokens": input_tokens, "output_tokens": output_tokens,
                 "cache_creation_input_tokens": cache_write, "cache_read_input_tokens": 0}
        content = [{"type": "tool_use", "id": tool["id"], "name": tool["name"], "input": tool["input"]}] if tool \
            else [{"type": "text", "text": reply}]
        stop = "tool_use" if tool else "end_turn"
        message_id = "msg_" + uuid.uuid4().hex[:24]
        if not request.get("stream"):
            return self.send_json(200, {"id": message_id, "type": "message", "role": "assistant", "model": model,
                                        "content": content, "stop_reason": stop, "stop_sequence": None, "usage": usage})
        self.start_stream()
        self.sse({"type": "message_start", "message": {
            "id": message_id, "type": "message", "role": "assistant", "model": model, "content": [],
            "stop_reason": None, "stop_sequence": None,
            "usage": dict(usage, output_tokens=1)}}, "message_start")
        if tool:
            self.sse({"type": "content_block_start", "index": 0,
                      "content_block": {"type": "tool_use", "id": tool["id"], "name": tool["name"], "input": {}}}, "content_block_start")
            for part in pieces(json.dumps(tool["input"])):
                self.sse({"type": "content_block_delta", "index": 0,
                          "delta": {"type": "input_json_delta", "partial_json": part}}, "content_block_delta")
        else:
            self.sse({"type": "content_block_start", "index": 0, "content_block": {"type": "text", "text": ""}}, "content_block_start")
            for part in pieces(reply):
                self.sse({"type": "content_block_delta", "index": 0, "delta": {"type": "text_delta", "text": part}}, "content_block_delta")
        self.sse({"type": "content_block_stop", "index": 0}, "content_block_stop")
        self.sse({"type": "message_delta", "delta": {"stop_reason": stop, "stop_sequence": None}, "usage": usage}, "message_delta")
        self.sse({"type": "message_stop"}, "message_stop")

    def openai(self, request):
        if self.refuse(request, False):
            return
        model = request.get("model", "gpt-stand-in")
        reply, tool, text, input_tokens = plan_answer(request)
        received = [m["reasoning_content"] for m in request.get("messages") or []
                    if m.get("role") == "assistant" and m.get("reasoning_content")]
        if received and not tool:
            reply += " [reasoning received: " + " | ".join(received) + "]"
        reasoning = "Reasoning about: " + text if "reasoner" in str(model) else None
        call = {"id": tool["id"], "type": "function",
                "function": {"name": tool["name"], "arguments": json.dumps(tool["input"])}} if tool else None
        usage = {"prompt_tokens": input_tokens, "completion_tokens": tokens(reply + (reasoning or "")),
                 "total_tokens": 0}
        usage["total_tokens"] = usage["prompt_tokens"] + usage["completion_tokens"]
        completion_id = "chatcmpl-" + uuid.uuid4().hex[:24]
        finish = "tool_calls" if tool else "stop"
        if not request.get("stream"):
            message = {"role": "assistant", "content": reply if not tool else None}
            if reasoning:
                message["reasoning_content"] = reasoning
            if call:
                message["tool_calls"] = [call]
            return self.send_json(200, {"id": completion_id, "object": "chat.completion", "model": model,
                                        "choices": [{"index": 0, "message": message, "finish_reason": finish}],
                                        "usage": usage})

        def chunk(delta, finish_reason=None, **extra):
            return dict({"id": completion_id, "object": "chat.completion.chunk", "model": model,
                         "choices": [{"index": 0, "delta": delta, "finish_reason": finish_reason}]}, **extra)

        self.start_stream()
        self.sse(chunk({"role": "assistant", "content": ""}))
        for part in pieces(reasoning or ""):
            if part:
                self.sse(chunk({"reasoning_content": part}))
        if call:
            self.sse(chunk({"tool_calls": [{"index": 0, "id": call["id"], "type": "function",
                                            "function": {"name": call["function"]["name"], "arguments": ""}}]}))
            for part in pieces(call["function"]["arguments"]):
                self.sse(chunk({"tool_calls": [{"index": 0, "function": {"arguments": part}}]}))
        else:
            for part in pieces(reply):
                self.sse(chunk({"content": part}))
        self.sse(chunk({}, finish))
        if (request.get("stream_options") or {}).get("include_usage"):
            self.sse({"id": completion_id, "object": "chat.completion.chunk", "model": model, "choices": [], "usage": usage})
        self.sse("[DONE]")


def main():
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 0
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
