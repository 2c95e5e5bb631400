#!/usr/bin/env python3
"""Stand-in for the OpenAI chat-completions service (POST .../chat/completions), for tests and manual runs.

Answers from the request: when the last user message names an offered tool, a call of that tool whose
arguments are the message's key=value pairs that the tool's parameters name; else a plain text answer made
from that message. Usage counts the words sent and answered. Usage: server.py [port] (0 or none: a free port);
prints the endpoint to set as OpenAI4o:Endpoint.
"""
import json, re, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def text_of(content):
    if isinstance(content, list):
        return " ".join(part.get("text", "") for part in content if isinstance(part, dict))
    return content or ""


def value(raw):
    try:
        return json.loads(raw)
    except ValueError:
        return raw.strip('"')


def answer(request):
    messages = request.get("messages", [])
    said = next((text_of(m.get("content")) for m in reversed(messages) if m.get("role") == "user"), "")
    message = {"role": "assistant", "content": None}
    for tool in request.get("tools", []):
        function = tool.get("function", {})
        if function.get("name") and re.search(r"\b%s\b" % re.escape(function["name"]), said):
            names = (function.get("parameters") or {}).get("properties") or {}
            pairs = re.findall(r'(\w+)=("[^"]*"|\S+)', said)
            arguments = {k: value(v) for k, v in pairs if k in names}
            message["tool_calls"] = [{"id": "call_%d" % time.time_ns(), "type": "function",
                                      "function": {"name": function["name"], "arguments": json.dumps(arguments)}}]
            break
    else:
        message["content"] = "You said: " + said
    sent = sum(len(text_of(m.get("content")).split()) for m in messages)
    answered = len((message["content"] or json.dumps(message.get("tool_calls"))).split())
    return {"id": "chatcmpl-%d" % time.time_ns(), "object": "chat.completion", "created": int(time.time()),
            "model": request.get("model", ""),
            "choices": [{"index": 0, "message": message, "logprobs": None,
                         "finish_reason": "tool_calls" if "tool_calls" in message else "stop"}],
            "usage": {"prompt_tokens": sent, "completion_tokens": answered, "total_tokens": sent + answered}}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if not self.path.rstrip("/").endswith("/chat/completions"):
            return self.reply(404, {"error": {"message": "unknown path " + self.path}})
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        except ValueError as e:
            return self.reply(400, {"error": {"message": str(e)}})
        self.reply(200, answer(request))

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print("http://127.0.0.1:%d/v1" % server.server_address[1], flush=True)
    server.serve_forever()
