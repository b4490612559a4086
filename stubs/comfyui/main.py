"""Stand-in for ComfyUI's HTTP API (queue a graph, poll history, fetch files), stdlib only.

Start from this folder, like ComfyUI:
    python3 main.py --listen 127.0.0.1 --port 8188 [--output-directory DIR]
Output defaults to an "output" folder beside this file (created on first save).
Endpoints: GET /system_stats, POST /prompt, GET /history[/{id}], GET /queue, GET /view.
Images: SaveImage <- VAEDecode <- KSampler(seed, positive <- CLIPTextEncode) <- EmptyLatentImage.
Audio:  SaveAudio <- VAEDecodeAudio <- KSampler <- EmptyLatentAudio  (mono 16-bit 16 kHz WAV).
"""
import argparse, hashlib, json, math, os, platform, re, struct, sys, threading, time, uuid, wave, zlib
from array import array
from urllib.parse import parse_qs, urlparse

# The shared body reader sits one folder up, beside the other stand-ins.
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from stub_http import StubHandler, read_body, serve  # noqa: E402

KNOWN = {"CheckpointLoaderSimple", "CLIPTextEncode", "EmptyLatentImage", "KSampler", "VAEDecode",
         "SaveImage", "EmptyLatentAudio", "VAEDecodeAudio", "SaveAudio", "CLIPLoader"}
SAVERS = {"SaveImage": ("images", "VAEDecode", "EmptyLatentImage", ".png"),
          "SaveAudio": ("audio", "VAEDecodeAudio", "EmptyLatentAudio", ".wav")}
OUT = {"dir": ""}
HISTORY, LOCK, SAVE_LOCK, RUNNING = {}, threading.Lock(), threading.Lock(), set()
COUNT = [0]


class Fail(Exception):
    def __init__(self, node, msg):
        super().__init__(msg)
        self.node = node


def follow(g, nid, name, want):
    v = g[nid].get("inputs", {}).get(name)
    if not (isinstance(v, list) and len(v) == 2 and str(v[0]) in g):
        raise Fail(nid, "input '%s' of node %s must be a link [nodeId, index] to an existing node" % (name, nid))
    t = str(v[0])
    if g[t].get("class_type") != want:
        raise Fail(nid, "input '%s' of node %s must come from %s, got %s" % (name, nid, want, g[t].get("class_type")))
    return t


def num(g, nid, name, kind, lo, hi, default=None):
    v = g[nid].get("inputs", {}).get(name, default)
    if isinstance(v, bool) or not isinstance(v, (int, float)) or (kind is int and v != int(v)) or not lo <= v <= hi:
        raise Fail(nid, "input '%s' of node %s must be a %s in [%s, %s], got %r" % (name, nid, kind.__name__, lo, hi, v))
    return kind(v)


def png(w, h, digest):
    rows, r = [], bytes(((x * 255 // max(1, w - 1)) ^ digest[0]) & 255 for x in range(w))
    bb = bytes((digest[2] + ((x * digest[3]) >> 4)) & 255 for x in range(w)) * 2
    for y in range(h):
        row = bytearray(3 * w)
        row[0::3] = r
        row[1::3] = bytes([((y * 255 // max(1, h - 1)) + digest[1]) & 255]) * w
        o = (y * (digest[4] | 1)) % w
        row[2::3] = bb[o:o + w]
        rows.append(b"\0" + bytes(row))

    def chunk(t, d):
        return struct.pack(">I", len(d)) + t + d + struct.pack(">I", zlib.crc32(t + d) & 0xFFFFFFFF)
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(b"".join(rows), 6)) + chunk(b"IEND", b""))


def wav(path, seconds, digest):
    n, f = round(seconds * 16000), 220.0 + (digest[0] << 8 | digest[1]) % 660
    step = 2 * math.pi * f / 16000
    a = array("h", (int(12000 * math.sin(step * i)) for i in range(n)))
    if sys.byteorder == "big":
        a.byteswap()
    with wave.open(path, "wb") as w:
        w.setnchannels(1), w.setsampwidth(2), w.setframerate(16000)
        w.writeframes(a.tobytes())


def save(nid, prefix, ext, payloads):
    if not isinstance(prefix, str) or not prefix.strip() or os.path.isabs(prefix) or ".." in prefix.replace("\\", "/").split("/"):
        raise Fail(nid, "invalid filename_prefix %r" % (prefix,))
    sub, base = os.path.split(prefix.replace("\\", "/"))
    folder = os.path.join(OUT["dir"], sub)
    res = []
    with SAVE_LOCK:
        os.makedirs(folder, exist_ok=True)
        pat = re.compile(re.escape(base) + r"_(\d{5,})_\.")
        c = max([int(m.group(1)) for m in map(pat.match, os.listdir(folder)) if m] + [0]) + 1
        for writer in payloads:
            name = "%s_%05d_%s" % (base, c, ext)
            writer(os.path.join(folder, name))
            res.append({"filename": name, "subfolder": sub, "type": "output"})
            c += 1
    return res


def run_node(g, nid):
    key, decoder, latent, ext = SAVERS[g[nid]["class_type"]]
    d = follow(g, nid, key, decoder)
    k = follow(g, d, "samples", "KSampler")
    seed = num(g, k, "seed", int, 0, 2 ** 64 - 1, 0)
    text = g[follow(g, k, "positive", "CLIPTextEncode")].get("inputs", {}).get("text")
    if not isinstance(text, str):
        raise Fail(k, "positive prompt text must be a string")
    lat = follow(g, k, "latent_image", latent)
    batch = num(g, lat, "batch_size", int, 1, 16, 1)
    prefix = g[nid].get("inputs", {}).get("filename_prefix", "ComfyUI")
    dig = [hashlib.sha256(("%d|%d|%s" % (seed, i, text)).encode()).digest() for i in range(batch)]
    if key == "images":
        w, h = num(g, lat, "width", int, 16, 4096), num(g, lat, "height", int, 16, 4096)

        def mk(x):
            return lambda p: open(p, "wb").write(png(w, h, x))
    else:
        sec = num(g, lat, "seconds", float, 0.01, 300)

        def mk(x):
            return lambda p: wav(p, sec, x)
    return {key: save(nid, prefix, ext, [mk(x) for x in dig])}


def execute(number, pid, g, outs):
    time.sleep(0.2)
    result, status = {}, {"status_str": "success", "completed": True, "messages": []}
    try:
        for nid in outs:
            result[nid] = run_node(g, nid)
    except Exception as e:
        node = getattr(e, "node", None)
        result, status = {}, {"status_str": "error", "completed": False, "messages": [["execution_error", {
            "prompt_id": pid, "node_id": node, "node_type": g.get(node, {}).get("class_type") if node else None,
            "exception_message": str(e), "exception_type": type(e).__name__}]]}
    with LOCK:
        RUNNING.discard(pid)
        HISTORY[pid] = {"prompt": [number, pid, g, {}, outs], "outputs": result, "status": status}


class H(StubHandler):
    def do_GET(self):
        u = urlparse(self.path)
        if u.path == "/system_stats":
            return self.send(200, {"system": {"os": os.name, "platform": platform.platform(),
                                              "python_version": sys.version, "comfyui_version": "stub"}, "devices": []})
        if u.path == "/queue":
            with LOCK:
                return self.send(200, {"queue_running": [[0, p] for p in RUNNING], "queue_pending": []})
        if u.path.rstrip("/") == "/history":
            with LOCK:
                return self.send(200, dict(HISTORY))
        if u.path.startswith("/history/"):
            pid = u.path[len("/history/"):]
            with LOCK:
                return self.send(200, {pid: HISTORY[pid]} if pid in HISTORY else {})
        if u.path == "/view":
            q = {k: v[0] for k, v in parse_qs(u.query).items()}
            fn, sub = q.get("filename", ""), q.get("subfolder", "")
            if q.get("type", "output") != "output":
                return self.send(404, {"error": "only type=output is stored"})
            parts = (sub + "/" + fn).replace("\\", "/").split("/")
            if not fn or ".." in parts or os.path.isabs(fn) or os.path.isabs(sub):
                return self.send(400, {"error": "invalid filename or subfolder"})
            p = os.path.join(OUT["dir"], sub, fn)
            if not os.path.isfile(p):
                return self.send(404, {"error": "file not found"})
            ct = {".png": "image/png", ".wav": "audio/wav"}.get(os.path.splitext(fn)[1].lower(), "application/octet-stream")
            with open(p, "rb") as f:
                return self.send(200, f.read(), ct)
        self.send(404, {"error": "not found"})

    def do_POST(self):
        if urlparse(self.path).path != "/prompt":
            return self.send(404, {"error": "not found"})
        try:
            req = json.loads(read_body(self) or b"{}")
            g = req["prompt"]
            assert isinstance(g, dict) and g and all(isinstance(n, dict) for n in g.values())
        except Exception:
            return self.send(400, {"error": {"type": "invalid_prompt", "message": "body must be {\"prompt\": {nodeId: {class_type, inputs}}}",
                                             "details": "", "extra_info": {}}, "node_errors": {}})
        bad = {nid: {"errors": [{"type": "invalid_node", "message": "Node class %r does not exist" % n.get("class_type")}],
                     "class_type": n.get("class_type")} for nid, n in g.items() if n.get("class_type") not in KNOWN}
        if bad:
            return self.send(400, {"error": {"type": "invalid_prompt", "message": "Cannot execute because a node type does not exist: "
                                             + ", ".join(str(b["class_type"]) for b in bad.values()), "details": "", "extra_info": {}},
                                   "node_errors": bad})
        outs = [nid for nid, n in g.items() if n["class_type"] in SAVERS]
        if not outs:
            return self.send(400, {"error": {"type": "prompt_no_outputs", "message": "Prompt has no outputs",
                                             "details": "", "extra_info": {}}, "node_errors": {}})
        pid = str(uuid.uuid4())
        with LOCK:
            number = COUNT[0]
            COUNT[0] += 1
            RUNNING.add(pid)
        threading.Thread(target=execute, args=(number, pid, g, outs), daemon=True).start()
        self.send(200, {"prompt_id": pid, "number": number, "node_errors": {}})


def main():
    ap = argparse.ArgumentParser(description="ComfyUI stand-in")
    ap.add_argument("--listen", nargs="?", const="127.0.0.1", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=8188)
    ap.add_argument("--output-directory", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "output"))
    a, _ = ap.parse_known_args()
    OUT["dir"] = os.path.abspath(a.output_directory)
    serve(H, a.listen, a.port, "comfyui")


if __name__ == "__main__":
    main()
