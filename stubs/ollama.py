"""Stand-in for the Ollama server (HTTP API on port 11434), stdlib only.

Start: python3 stubs/ollama.py [--host 127.0.0.1] [--port 11434]
                                [--known tinyllama,phi3] [--installed tinyllama]
Endpoints: GET /api/tags, POST /api/pull, POST /api/chat.
"""
import argparse, datetime, hashlib, json, threading, time

from stub_http import StubHandler, read_body, serve


def tag(n):
    n = (n or "").strip()
    return n if ":" in n else n + ":latest"


def now():
    return datetime.datetime.now(datetime.timezone.utc).isoformat()


STATE = {"known": set(), "installed": {}}
LOCK = threading.Lock()


class H(StubHandler):
    def body(self):
        raw = read_body(self)
        return json.loads(raw or b"{}")

    def do_GET(self):
        if self.path.split("?")[0] == "/api/tags":
            with LOCK:
                models = [{"name": n, "model": n, "size": 1000000 + len(n) * 4096,
                           "digest": hashlib.sha256(n.encode()).hexdigest(),
                           "modified_at": t} for n, t in sorted(STATE["installed"].items())]
            return self.send(200, {"models": models})
        if self.path == "/":
            return self.send(200, b"Ollama is running", "text/plain")
        self.send(404, {"error": "not found"})

    def do_POST(self):
        try:
            req = self.body()
            if not isinstance(req, dict):
                raise ValueError("not an object")
        except Exception as e:
            return self.send(400, {"error": "invalid JSON: %s" % e})
        p = self.path.split("?")[0]
        if p == "/api/pull":
            return self.pull(req)
        if p == "/api/chat":
            return self.chat(req)
        self.send(404, {"error": "not found"})

    def pull(self, req):
        name = tag(req.get("model") or req.get("name"))
        if name not in STATE["known"]:
            return self.send(404, {"error": "pull model manifest: file does not exist"})
        with LOCK:
            STATE["installed"][name] = now()
        if req.get("stream", True) is False:
            return self.send(200, {"status": "success"})
        digest = "sha256:" + hashlib.sha256(name.encode()).hexdigest()
        total = 1000000 + len(name) * 4096
        lines = [{"status": "pulling manifest"},
                 {"status": "pulling " + digest[7:19], "digest": digest, "total": total, "completed": total // 2},
                 {"status": "pulling " + digest[7:19], "digest": digest, "total": total, "completed": total},
                 {"status": "verifying sha256 digest"}, {"status": "writing manifest"},
                 {"status": "success"}]
        self.send(200, "".join(json.dumps(l) + "\n" for l in lines).encode(), "application/x-ndjson")

    def chat(self, req):
        t0 = time.perf_counter_ns()
        raw = req.get("model") or ""
        with LOCK:
            ok = tag(raw) in STATE["installed"] or raw in STATE["installed"]
        if not ok:
            return self.send(404, {"error": "model '%s' not found" % raw})
        msgs = req.get("messages") or []
        if not isinstance(msgs, list):
            return self.send(400, {"error": "messages must be a list"})
        prompt_words = sum(len(str(m.get("content") or "").split()) for m in msgs if isinstance(m, dict))
        user = [m for m in msgs if isinstance(m, dict) and m.get("role") == "user"]
        text = str(user[-1].get("content") or "") if user else ""
        words = ("%s heard %d words: %s" % (raw, len(text.split()), text)).split()
        reason = "stop"
        limit = (req.get("options") or {}).get("num_predict")
        if isinstance(limit, int) and 0 < limit < len(words):
            words, reason = words[:limit], "length"
        answer = " ".join(words)
        t1 = time.perf_counter_ns()
        out = {"model": raw, "created_at": now(),
               "message": {"role": "assistant", "content": answer},
               "done": True, "done_reason": reason, "total_duration": t1 - t0 + 1000,
               "prompt_eval_count": prompt_words, "eval_count": len(words),
               "eval_duration": max(1, t1 - t0)}
        self.send(200, out)


def main():
    ap = argparse.ArgumentParser(description="Ollama stand-in")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=11434)
    ap.add_argument("--known", default="tinyllama")
    ap.add_argument("--installed", default="")
    a = ap.parse_args()
    split = lambda s: [tag(x) for x in s.split(",") if x.strip()]
    STATE["installed"] = {n: now() for n in split(a.installed)}
    STATE["known"] = set(split(a.known)) | set(STATE["installed"])
    serve(H, a.host, a.port, "ollama")


if __name__ == "__main__":
    main()
