"""Request-body reading shared by the stand-ins in this folder (not a stand-in itself).

.NET's JsonContent sends request bodies with chunked transfer encoding, which http.server
does not decode on its own.
"""
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def read_body(handler):
    if "chunked" not in handler.headers.get("Transfer-Encoding", "").lower():
        return handler.rfile.read(int(handler.headers.get("Content-Length") or 0))
    parts = []
    while True:
        size = int(handler.rfile.readline().split(b";")[0].strip() or b"0", 16)
        if size == 0:
            while handler.rfile.readline() not in (b"\r\n", b"\n", b""):
                pass
            return b"".join(parts)
        parts.append(handler.rfile.read(size))
        handler.rfile.readline()


class StubHandler(BaseHTTPRequestHandler):
    """Keep-alive handler that logs nothing and answers JSON (or given bytes)."""
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def send(self, code, obj, ctype="application/json"):
        body = obj if isinstance(obj, bytes) else json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def serve(handler, host, port, name):
    """Serves until killed, after printing the line that callers wait for."""
    server = ThreadingHTTPServer((host, port), handler)
    server.daemon_threads = True
    print("%s listening on http://%s:%d/" % (name, host, server.server_address[1]), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
