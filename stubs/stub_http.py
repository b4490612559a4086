"""Request-body reading shared by the stand-ins in this folder (not a stand-in itself).

.NET's JsonContent sends request bodies with chunked transfer encoding, which http.server
does not decode on its own.
"""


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
