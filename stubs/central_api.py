#!/usr/bin/env python3
"""Stand-in that replaces the central AI-work server for local runs and tests.

It answers, in memory, every route that src/Services/AgentApiClient.cs calls, plus the download
and upload URLs it hands out. Nothing is persisted. It listens on 127.0.0.1 only. Start it with:

    python3 stubs/central_api.py --port 5599 --enrollment-key EK --account-key AK \
        [--artifact model.gguf] [--release worker.zip --release-version 1.2.0]

It prints "central_api listening on http://127.0.0.1:5599/" when ready and serves until killed.
"""
import argparse, hashlib, json, os, re, secrets, threading, time
from datetime import datetime, timedelta, timezone
from urllib.parse import parse_qs, quote, unquote, urlsplit

from stub_http import StubHandler, read_body, serve

CHUNK_BYTES = 64 * 1024
CHUNK_PAUSE_SECONDS = 0.02  # pause after each served chunk, so big downloads take a moment
MAXIMUM_ATTEMPTS = 3
WORKER, ASSIGNMENT = r"api/distributed-ai/workers/(\d+)/", r"api/distributed-ai/assignments/(\d+)/"
TEST_FIELDS = ("requestId", "modelId", "status", "attemptCount", "maximumAttempts", "createdAt",
               "startedAt", "completedAt", "responseJson", "response", "finishReason",
               "inferenceDurationMs")
WINDOW_DEFAULTS = {"startLocalTime": "00:00:00", "endLocalTime": "00:00:00", "isEnabled": True,
                   "scheduleName": "", "timeZoneId": "UTC", "priority": 0,
                   "validFrom": None, "validUntil": None}


class ApiError(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def now():
    return datetime.now(timezone.utc)


def iso_z(t):  # DateTime fields: UTC with "Z"
    return t.isoformat(timespec="milliseconds").replace("+00:00", "Z")


def iso_offset(t):  # DateTimeOffset fields: with "+00:00"
    return t.isoformat(timespec="seconds")


def version_tuple(text):
    core = re.split(r"[+-]", (text or "").strip(), maxsplit=1)[0]
    parts = [int(p) if p.isdigit() else 0 for p in core.split(".")]
    while parts and parts[-1] == 0:
        parts.pop()
    return tuple(parts)


def describe_file(path):
    digest = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            digest.update(block)
    return {"path": path, "fileName": os.path.basename(path),
            "sizeBytes": os.path.getsize(path), "sha256": digest.hexdigest()}


class State:
    def __init__(self, args):
        self.args, self.lock, self.ids = args, threading.RLock(), {}
        self.base = f"http://127.0.0.1:{args.port}/"
        self.artifact = describe_file(args.artifact) if args.artifact else None
        self.release = describe_file(args.release) if args.release else None
        self.account = {"clientId": 1001, "email": args.account_email, "emailVerified": True,
                        "tokenBalance": 250000, "creditBalance": 12.5}
        self.workers, self.requests, self.assignments, self.assets = {}, {}, {}, {}
        self.downloads = {}  # signature -> (file description, expiry)
        keys = ("modelId", "modelKey", "displayName", "modelFormat", "quantization",
                "parameterCount", "contextLength", "minimumMemoryMb", "artifactUri")
        o, lm = args.ollama_model, args.lmstudio_model
        rows = [(1, f"ollama-{o}", f"{o} (Ollama)", "ollama", "Q4_0", 1100000000, 2048, 2048,
                 f"ollama://{o}")]
        if self.artifact:
            name = self.artifact["fileName"]
            stem = os.path.splitext(name)[0]
            rows.append((2, f"llamacpp-{stem}", f"{stem} (llama.cpp)", "gguf", "Q4_K_M",
                         1100000000, 2048, 2048, f"llamacpp+s3://models%2F{name}"))
        rows.append((3, f"lmstudio-{lm}", f"{lm} (LM Studio)", "gguf", "Q4_K_M", 3800000000,
                     4096, 4096, f"lmstudio://{lm}"))
        rows.append((4, "comfyui-sd15", "Stable Diffusion 1.5 (ComfyUI)", "safetensors", "fp16",
                     983000000, None, 4096, "comfyui://sd15"))
        self.catalogue = {r[0]: dict(zip(keys, r), modelVersion="1") for r in rows}

    def next_id(self, kind):
        self.ids[kind] = self.ids.get(kind, 0) + 1
        return self.ids[kind]

    def model(self, model_id):
        if model_id not in self.catalogue:
            raise ApiError(404, f"Model {model_id} is not in the catalogue.")
        return self.catalogue[model_id]

    def download(self, desc):
        signature, expires = secrets.token_urlsafe(24), now() + timedelta(hours=1)
        self.downloads[signature] = (desc, expires)
        return {"fileName": desc["fileName"], "sizeBytes": desc["sizeBytes"],
                "sha256": desc["sha256"], "expiresAt": iso_offset(expires),
                "downloadUrl": f"{self.base}files/{signature}/{quote(desc['fileName'])}"}

    def expire_leases(self):
        for a in self.assignments.values():
            if not a["finished"] and a["expires"] <= now():
                a["finished"] = True
                retry(self.requests[a["requestId"]], True, "LeaseExpired", "The lease expired.")


def retry(req, retryable, code, message):
    if retryable and req["attemptCount"] < req["maximumAttempts"]:
        req.update(status="Queued", startedAt=None)
    else:
        req.update(status="Failed", completedAt=iso_z(now()),
                   responseJson=json.dumps({"errorCode": code, "errorMessage": message}))


def check(condition, status, message):
    if not condition:
        raise ApiError(status, message)


def is_int(value):
    return isinstance(value, int) and not isinstance(value, bool)


# ---- route handlers: h is the request handler, m the path match; they return (status, body) --

def enroll(h, m):
    check(secrets.compare_digest(h.headers.get("X-Enrollment-Key", ""), h.s.args.enrollment_key),
          401, "Invalid enrollment key.")
    wid = h.s.next_id("worker")
    h.s.workers[wid] = {"workerId": wid, "token": secrets.token_urlsafe(32), "status": "Active",
                        "enrollment": h.json(), "heartbeat": None, "heartbeatAt": None,
                        "models": {}, "localModels": [], "linkedAt": None, "windows": [],
                        "exceptions": []}
    return 200, {"workerId": wid, "workerToken": h.s.workers[wid]["token"]}


def account(h, m):
    auth = h.headers.get("Authorization", "")
    key = auth[7:].strip() if auth.lower().startswith("bearer ") else ""
    check(key and secrets.compare_digest(key, h.s.args.account_key), 401, "Invalid API key.")
    return 200, h.s.account


def balance(h):
    return {k: h.s.account[k] for k in ("tokenBalance", "creditBalance")}


def link(h, m):
    key = h.json().get("apiKey")
    check(isinstance(key, str) and secrets.compare_digest(key, h.s.args.account_key),
          400, "The API key does not belong to a verified account.")
    h.w["linkedAt"] = iso_z(now())
    return 200, balance(h)


def credits(h, m):
    check(h.w["linkedAt"], 409, "This worker has no linked account.")
    return 200, balance(h)


def heartbeat(h, m):
    h.w["heartbeat"], h.w["heartbeatAt"] = h.json(), iso_z(now())
    return 204, None


def realtime_ticket(h, m):
    return 200, {"webSocketUrl": f"ws://127.0.0.1:{h.s.args.port}/realtime",
                 "ticket": secrets.token_urlsafe(32),
                 "expiresAt": iso_offset(now() + timedelta(minutes=5))}


def report_model(h, m):
    h.w["models"][h.s.model(int(m.group(2)))["modelId"]] = h.json()
    return 204, None


def report_local_models(h, m):
    models = h.json().get("models")
    check(isinstance(models, list), 400, "models must be a list.")
    h.w["localModels"] = models
    return 204, None


def download_ticket(h, m):
    model = h.s.model(int(m.group(2)))
    check(model["modelId"] == 2, 400, "Only the llama.cpp model has a downloadable artifact.")
    return 200, {"modelId": 2, "modelKey": model["modelKey"], "runtimeName": "llama.cpp",
                 **h.s.download(h.s.artifact)}


def latest_release(h, m):
    version = h.s.args.release_version
    current = h.query.get("currentVersion", [""])[0]
    if not h.s.release or version_tuple(current) >= version_tuple(version):
        return 204, None
    return 200, {"version": version, **h.s.download(h.s.release),
                 "releaseNotes": f"Worker release {version}."}


def submit_test(h, m):
    body = h.json()
    check(is_int(body.get("modelId")), 400, "modelId must be an integer.")
    model = h.s.model(body["modelId"])
    prompt = body.get("prompt")
    check(isinstance(prompt, str) and prompt.strip(), 400, "prompt must not be empty.")
    rid = h.s.next_id("request")
    req = dict.fromkeys(TEST_FIELDS)
    req.update(requestId=rid, modelId=model["modelId"], status="Queued", attemptCount=0,
               maximumAttempts=MAXIMUM_ATTEMPTS, createdAt=iso_z(now()),
               workerId=h.w["workerId"], prompt=prompt)
    h.s.requests[rid] = req
    return 200, {k: req[k] for k in TEST_FIELDS}


def get_test(h, m):
    req = h.s.requests.get(int(m.group(2)))
    check(req and req["workerId"] == h.w["workerId"], 404, "Unknown test request.")
    return 200, {k: req[k] for k in TEST_FIELDS}


def schedule(h, m):
    return 200, {k: h.w[k] for k in ("workerId", "status", "windows", "exceptions")}


def replace_schedule(h, m):
    windows = h.json().get("windows")
    check(isinstance(windows, list) and all(isinstance(x, dict) for x in windows),
          400, "windows must be a list of objects.")
    for x in windows:
        check(is_int(x.get("dayOfWeek", 0)) and 0 <= x.get("dayOfWeek", 0) <= 6,
              400, "dayOfWeek must be between 0 and 6.")
    h.w["windows"] = [{"workerScheduleId": h.s.next_id("window"), "dayOfWeek": 0,
                       **WINDOW_DEFAULTS, **{k: v for k, v in x.items() if v is not None}}
                      for x in windows]
    return schedule(h, m)


def add_exception(h, m):
    body = h.json()
    check(body.get("exceptionDate"), 400, "exceptionDate is required.")
    exception = {"workerScheduleExceptionId": h.s.next_id("exception"),
                 "exceptionDate": body["exceptionDate"],
                 "isAvailable": bool(body.get("isAvailable")),
                 **{k: body.get(k) for k in ("startLocalTime", "endLocalTime", "reason")}}
    h.w["exceptions"].append(exception)
    return 200, exception


def delete_exception(h, m):
    kept = [e for e in h.w["exceptions"] if e["workerScheduleExceptionId"] != int(m.group(2))]
    check(len(kept) < len(h.w["exceptions"]), 404, "Unknown schedule exception.")
    h.w["exceptions"] = kept
    return 204, None


def change_status(h, m):
    h.w["status"] = {"pause": "Paused", "resume": "Active", "drain": "Draining"}[m.group(2)]
    return 204, None


def poll(h, m):
    seconds = h.lease_seconds()
    h.s.expire_leases()
    queued = [r for r in h.s.requests.values()
              if r["workerId"] == h.w["workerId"] and r["status"] == "Queued"]
    if not queued:
        return 204, None
    req = min(queued, key=lambda r: r["requestId"])
    req["attemptCount"] += 1
    req["status"] = "Assigned"
    a = {"assignmentId": h.s.next_id("assignment"), "requestId": req["requestId"],
         "workerId": h.w["workerId"], "leaseToken": secrets.token_urlsafe(32),
         "finished": False, "expires": now() + timedelta(seconds=seconds)}
    h.s.assignments[a["assignmentId"]] = a
    return 200, {"assignmentId": a["assignmentId"], "requestId": req["requestId"],
                 "attemptNumber": req["attemptCount"], "leaseExpiresAt": iso_z(a["expires"]),
                 "leaseToken": a["leaseToken"], "modelId": req["modelId"],
                 "modelKey": h.s.catalogue[req["modelId"]]["modelKey"],
                 "promptJson": json.dumps({"prompt": req["prompt"]}), "parametersJson": "{}",
                 "metadataJson": json.dumps({"mode": "remote-test"})}


def acknowledge(h, m):
    h.req.update(status="Running", startedAt=iso_z(now()))
    return 204, None


def renew(h, m):
    h.a["expires"] = now() + timedelta(seconds=h.lease_seconds())
    return 204, None


def complete(h, m):
    body = h.json()
    h.a["finished"] = True
    h.req.update(status="Completed", response=body.get("response"),
                 responseJson=json.dumps(body.get("response")),
                 finishReason=body.get("finishReason"),
                 inferenceDurationMs=body.get("inferenceDurationMs"), completedAt=iso_z(now()))
    return 204, None


def fail(h, m):
    body = h.json()
    h.a["finished"] = True
    retry(h.req, body.get("retryable", True) is not False, body.get("errorCode", "WorkerError"),
          body.get("errorMessage", ""))
    return 204, None


def upload_ticket(h, m):
    asset_id, signature = h.s.next_id("asset"), secrets.token_urlsafe(24)
    h.s.assets[asset_id] = {"assignmentId": h.a["assignmentId"], "request": h.json(),
                            "signature": signature, "content": None, "contentType": None}
    return 200, {"requestAssetId": asset_id, "uploadUrl": f"{h.s.base}uploads/{asset_id}",
                 "method": "PUT", "headers": {"x-upload-signature": signature},
                 "expiresAt": iso_offset(now() + timedelta(minutes=15))}


def confirm_asset(h, m):
    asset = h.s.assets.get(int(m.group(2)))
    check(asset and asset["assignmentId"] == h.a["assignmentId"], 404, "Unknown asset.")
    check(asset["content"] is not None, 409, "The asset has not been uploaded.")
    return 204, None


def upload(h, m):
    asset = h.s.assets.get(int(m.group(1)))
    check(asset, 404, "Unknown asset.")
    check(secrets.compare_digest(h.headers.get("x-upload-signature", ""), asset["signature"]),
          403, "Invalid upload signature.")
    asset["content"], asset["contentType"] = h.raw, h.headers.get("Content-Type")
    return 204, None


ROUTES = [  # (method, path pattern, handler); WORKER/ASSIGNMENT routes are authenticated
    ("POST", r"api/distributed-ai/workers/enroll", enroll),
    ("GET", r"api/v1/account", account),
    ("PUT", r"uploads/(\d+)", upload),
    ("POST", WORKER + "account/link", link),
    ("GET", WORKER + "credits", credits),
    ("POST", WORKER + "heartbeat", heartbeat),
    ("POST", WORKER + "realtime-ticket", realtime_ticket),
    ("PUT", WORKER + r"models/(\d+)", report_model),
    ("PUT", WORKER + "local-models", report_local_models),
    ("GET", WORKER + "models", lambda h, m: (200, list(h.s.catalogue.values()))),
    ("POST", WORKER + r"models/(\d+)/download-ticket", download_ticket),
    ("GET", WORKER + "releases/latest", latest_release),
    ("POST", WORKER + "tests", submit_test),
    ("GET", WORKER + r"tests/(\d+)", get_test),
    ("GET", WORKER + "schedule", schedule),
    ("PUT", WORKER + "schedule", replace_schedule),
    ("POST", WORKER + "schedule/exceptions", add_exception),
    ("DELETE", WORKER + r"schedule/exceptions/(\d+)", delete_exception),
    ("POST", WORKER + "(pause|resume|drain)", change_status),
    ("POST", WORKER + "poll", poll),
    ("POST", ASSIGNMENT + "acknowledge", acknowledge),
    ("POST", ASSIGNMENT + "renew", renew),
    ("POST", ASSIGNMENT + "complete", complete),
    ("POST", ASSIGNMENT + "fail", fail),
    ("POST", ASSIGNMENT + "assets/upload-ticket", upload_ticket),
    ("POST", ASSIGNMENT + r"assets/(\d+)/confirm", confirm_asset),
]


class Handler(StubHandler):
    s = None  # the State, set in main()

    def do_GET(self): self.dispatch("GET")
    def do_POST(self): self.dispatch("POST")
    def do_PUT(self): self.dispatch("PUT")
    def do_DELETE(self): self.dispatch("DELETE")

    def json(self):
        try:
            body = json.loads(self.raw) if self.raw.strip() else None
        except ValueError:
            body = None
        check(isinstance(body, dict), 400, "A JSON object body is required.")
        return body

    def lease_seconds(self):
        value = self.query.get("leaseSeconds", ["60"])[0]
        check(value.isdigit() and int(value) > 0, 400, "leaseSeconds must be a positive integer.")
        return int(value)

    def reply(self, status, payload=None):
        self.send_response(status)
        data = b"" if status == 204 else json.dumps(payload).encode()
        if status != 204:
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def dispatch(self, method):
        self.w = self.a = self.req = None
        try:
            self.raw = read_body(self)
            url = urlsplit(self.path)
            path, self.query = url.path.strip("/"), parse_qs(url.query)
            if method == "GET" and path.startswith("files/"):
                return self.serve_file(path)
            for verb, pattern, handler in ROUTES:
                m = re.fullmatch(pattern, path)
                if m and verb == method:
                    break
            else:
                raise ApiError(404, f"No route for {method} /{path}.")
            with self.s.lock:
                if pattern.startswith(WORKER):
                    self.w = self.worker(int(m.group(1)))
                elif pattern.startswith(ASSIGNMENT):
                    self.authorize_assignment(int(m.group(1)))
                result = handler(self, m)
            self.reply(*result)
        except ApiError as error:
            self.reply(error.status, {"error": str(error)})
        except (BrokenPipeError, ConnectionResetError):
            self.close_connection = True
        except Exception as error:  # answer 500 rather than dropping the connection
            self.close_connection = True
            self.reply(500, {"error": f"{type(error).__name__}: {error}"})

    def worker(self, wid):
        w = self.s.workers.get(wid)
        check(w, 404, f"Unknown worker {wid}.")
        check(secrets.compare_digest(self.headers.get("X-Worker-Token", ""), w["token"]),
              401, "Invalid worker token.")
        return w

    def authorize_assignment(self, aid):
        wid = self.query.get("workerId", [""])[0]
        check(wid.isdigit(), 400, "The workerId query parameter is required.")
        self.w = self.worker(int(wid))
        self.s.expire_leases()
        self.a = self.s.assignments.get(aid)
        check(self.a and self.a["workerId"] == self.w["workerId"], 404, "Unknown assignment.")
        check(secrets.compare_digest(self.headers.get("X-Lease-Token", ""), self.a["leaseToken"]),
              409, "The lease token does not match this assignment.")
        check(not self.a["finished"], 409, "The assignment is finished or its lease expired.")
        self.req = self.s.requests[self.a["requestId"]]

    def serve_file(self, path):
        m = re.fullmatch(r"files/([^/]+)/([^/]+)", path)
        with self.s.lock:
            desc, expires = self.s.downloads.get(m.group(1) if m else "", (None, None))
        check(desc and unquote(m.group(2)) == desc["fileName"], 404, "Unknown download.")
        check(expires > now(), 403, "The download link has expired.")
        size, start, end = desc["sizeBytes"], 0, desc["sizeBytes"] - 1
        ranged = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", "").strip())
        if ranged:
            start, end = int(ranged.group(1)), min(end, int(ranged.group(2) or end))
            if start >= size:
                self.send_response(416)
                self.send_header("Content-Range", f"bytes */{size}")
                self.send_header("Content-Length", "0")
                self.end_headers()
                return
            check(end >= start, 400, "Invalid range.")
        self.send_response(206 if ranged else 200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(end - start + 1))
        if ranged:
            self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        self.end_headers()
        with open(desc["path"], "rb") as f:
            f.seek(start)
            remaining = end - start + 1
            while remaining > 0:
                block = f.read(min(CHUNK_BYTES, remaining))
                if not block:  # the file shrank since start-up; the length promised is wrong
                    self.close_connection = True
                    return
                self.wfile.write(block)
                remaining -= len(block)
                time.sleep(CHUNK_PAUSE_SECONDS)


def main():
    parser = argparse.ArgumentParser(description="In-memory stand-in for the central server.")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--enrollment-key", required=True)
    parser.add_argument("--account-key", required=True)
    parser.add_argument("--account-email", default="worker-owner@example.test")
    parser.add_argument("--artifact", help="llama.cpp model file, offered as catalogue model 2")
    parser.add_argument("--release", help="worker update file offered by releases/latest")
    parser.add_argument("--release-version", help="version of --release, e.g. 1.2.0")
    parser.add_argument("--ollama-model", default="tinyllama")
    parser.add_argument("--lmstudio-model", default="phi-3-mini")
    args = parser.parse_args()
    if bool(args.release) != bool(args.release_version):
        parser.error("--release and --release-version go together")
    Handler.s = State(args)
    serve(Handler, "127.0.0.1", args.port, "central_api")


if __name__ == "__main__":
    main()
