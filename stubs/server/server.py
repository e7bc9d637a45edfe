#!/usr/bin/env python3
"""Stand-in server for every outside host ThreadsWriter calls (not the product).

One HTTP server on 127.0.0.1. The program's handlers (src/OutsideHosts.cs, setting
THREADS_WRITER_OUTSIDE) send each request here with the host they meant in X-Outside-Host; a
browser-like caller may instead ask for http://127.0.0.1:PORT/_/HOST/path. Each module in hosts/
serves its own hosts from the data files given with --data (JSON objects, merged; each module
reads its own section) and keeps what a run sends it in memory.

    python3 server.py --data data.json [more.json ...] [--port 0] [--origin-file FILE]

prints the origin (http://127.0.0.1:PORT) on its first line, and writes it to --origin-file.
"""
import argparse, importlib.util, json, os, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Request:
    def __init__(self, method, host, scheme, target, headers, body):
        parts = urlsplit(target)
        self.method, self.host, self.scheme, self.headers, self.body = method, host.lower(), scheme, headers, body
        self.path, self.raw_query = parts.path, parts.query
        self.query = {k: v[0] for k, v in parse_qs(parts.query, keep_blank_values=True).items()}
        self.url = scheme + "://" + host + target

    def json(self):
        return json.loads(self.body.decode("utf-8") or "null")

    def form(self):
        return {k: v[0] for k, v in parse_qs(self.body.decode("utf-8"), keep_blank_values=True).items()}


def reply(status=200, body=b"", content_type="application/json; charset=utf-8", headers=None):
    if isinstance(body, (dict, list)):
        body = json.dumps(body, ensure_ascii=False)
    if isinstance(body, str):
        body = body.encode("utf-8")
    h = {"Content-Type": content_type}
    h.update(headers or {})
    return status, h, body


def html(text, status=200):
    return reply(status, text, "text/html; charset=utf-8")


def redirect(location, status=302):
    return reply(status, b"", "text/plain", {"Location": location})


class Server:
    reply, html, redirect = staticmethod(reply), staticmethod(html), staticmethod(redirect)

    def __init__(self, data):
        self.data, self.lock, self.hosts = data, threading.RLock(), {}
        folder = os.path.join(os.path.dirname(os.path.abspath(__file__)), "hosts")
        for name in sorted(os.listdir(folder)):
            if not name.endswith(".py"):
                continue
            spec = importlib.util.spec_from_file_location("hosts." + name[:-3], os.path.join(folder, name))
            module = importlib.util.module_from_spec(spec)
            spec.loader.exec_module(module)
            module.register(self)

    def route(self, hosts, handler):
        for host in hosts:
            self.hosts[host.lower()] = handler

    def handle(self, request):
        handler = self.hosts.get(request.host)
        if handler is None:
            return reply(502, {"error": "no stand-in for host " + request.host})
        with self.lock:
            return handler(request) or reply(404, {"error": "not found: " + request.path})


def serve(data, port=0):
    server = Server(data)

    class Handler(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def log_message(self, *args):
            pass

        def any(self):
            length = int(self.headers.get("Content-Length") or 0)
            body = self.rfile.read(length) if length else b""
            host, scheme, target = self.headers.get("X-Outside-Host"), self.headers.get("X-Outside-Scheme") or "https", self.path
            if not host and target.startswith("/_/"):
                rest = target[3:]
                host, target = (rest.split("/", 1) + [""])[:2]
                target = "/" + target
            try:
                status, headers, out = server.handle(Request(self.command, host or "", scheme, target, self.headers, body))
            except Exception as error:  # a module fault is a 500 with its message
                status, headers, out = reply(500, {"error": str(error)})
            self.send_response(status)
            for key, value in headers.items():
                self.send_header(key, value)
            self.send_header("Content-Length", str(len(out)))
            self.end_headers()
            if self.command != "HEAD":
                self.wfile.write(out)

        do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = do_HEAD = any

    http = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    http.daemon_threads = True
    return http, server


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--data", nargs="+", required=True)
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--origin-file")
    args = parser.parse_args()
    data = {}
    for name in args.data:
        with open(name, encoding="utf-8") as f:
            data.update(json.load(f))
    http, _ = serve(data, args.port)
    origin = "http://127.0.0.1:%d" % http.server_address[1]
    if args.origin_file:
        with open(args.origin_file, "w") as f:
            f.write(origin)
    print(origin, flush=True)
    http.serve_forever()


if __name__ == "__main__":
    main()
