#!/usr/bin/env python3
"""STAND-IN, not the product: the 永乐云 service can't be had here.

One HTTPS server on 127.0.0.1:443 answers for the three hosts the client names:
  portal.example   the service (Cloud.Origin): POST /api/<action>, GET /speedtest
  yun.example      the picture host of ClientSupport.Image
  d.pcs.baidu.com  a download host that Cloud.DownloadUri accepts: GET /file/<grant>/<name>
stubs/setup.sh makes its certificate and points the names at this machine.

card.login is the licence check and ALWAYS refuses. There is no session until a
test or a try sets one itself with POST https://portal.example/_stub/session;
/_stub/share puts a share on disk, /_stub/fault makes the download host fail,
/_stub/state reads what the client reported. Each card's space is a folder on disk.
"""
import argparse, hashlib, json, os, re, secrets, shutil, ssl, struct, threading, time, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote

CONTENT = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "content.json"), encoding="utf-8"))
lock = threading.RLock()
sessions, grants, receipts, operations, tasks, faults = {}, {}, {}, {}, {}, {}
ids, paths = {}, {}  # disk path <-> numeric id
DATA = ""


class Refusal(Exception):
    def __init__(self, status, message, reason="", retry_after=None):
        super().__init__(message)
        self.status, self.reason, self.retry_after = status, reason, retry_after


def file_id(path):
    with lock:
        if path not in ids:
            ids[path] = str(len(ids) + 1)
            paths[ids[path]] = path
        return ids[path]


def by_id(value, root):
    path = paths.get(str(value))
    if path is None or not os.path.exists(path) or not (path + "/").startswith(root + "/") or path == root:
        raise Refusal(404, "文件不存在或已删除。")
    return path


def inside(root, directory):
    directory = directory or ""
    if directory and (not directory.startswith("/") or any(p in ("", ".", "..") for p in directory[1:].split("/"))):
        raise Refusal(400, "目录路径无效。")
    path = root + directory
    if not os.path.isdir(path):
        raise Refusal(404, "目录不存在。")
    return path


def item(path, root):
    is_dir = os.path.isdir(path)
    return {"id": file_id(path), "name": os.path.basename(path), "path": path[len(root):], "is_dir": is_dir,
            "size": 0 if is_dir else os.path.getsize(path)}


def listing(root, directory, page, size):
    folder = inside(root, directory)
    names = sorted(os.listdir(folder), key=lambda n: (not os.path.isdir(os.path.join(folder, n)), n))
    names = [n for n in names if not n.startswith(".")]
    page = max(1, int(page or 1))
    rows = [item(os.path.join(folder, n), root) for n in names[(page - 1) * size:page * size]]
    return {"directory": directory or "", "page": page, "has_more": page * size < len(names), "manifest": rows}


def walk(root):
    for base, dirs, files in os.walk(root):
        dirs.sort()
        for name in sorted(dirs) + sorted(files):
            if not name.startswith("."):
                yield os.path.join(base, name)


def sha256(path):
    digest = hashlib.sha256()
    with open(path, "rb") as stream:
        for block in iter(lambda: stream.read(1 << 20), b""):
            digest.update(block)
    return digest.hexdigest()


def write_tree(root, files):
    for relative, value in (files or {}).items():
        target = os.path.join(root, relative.strip("/"))
        if relative.endswith("/"):
            os.makedirs(target, exist_ok=True)
            continue
        os.makedirs(os.path.dirname(target), exist_ok=True)
        with open(target, "wb") as stream:
            stream.write(os.urandom(value) if isinstance(value, int) else str(value).encode("utf-8"))


def unique(target):
    base, ext, n = os.path.splitext(target)[0], os.path.splitext(target)[1], 1
    while os.path.exists(target):
        target, n = "%s (%d)%s" % (base, n, ext), n + 1
    return target


def operation(session, key, work):
    """A space operation that runs in the background; card.space.operation follows it."""
    with lock:
        for op in operations.values():
            if op["token"] == session["token"] and key and op["request_key"] == key:
                return public(op)
        if any(op["token"] == session["token"] and op["state"] == "queued" for op in operations.values()):
            raise Refusal(503, "空间正在处理上一项操作，请稍候。", "space_busy", 2)
        op = {"id": secrets.token_hex(16), "state": "queued", "message": "已提交后台处理…",
              "request_key": key or "", "token": session["token"]}
        operations[op["id"]] = op

    def run():
        time.sleep(0.3)
        try:
            message = work()
            state = "completed"
        except Exception as error:  # the operation's own failure is its answer
            message, state = "操作失败：%s" % error, "failed"
        with lock:
            op["state"], op["message"] = state, message
    threading.Thread(target=run, daemon=True).start()
    return public(op)


def public(op):
    return {k: op[k] for k in ("id", "state", "message")}


def card(session):
    return {"id": session["card_id"], "tail": session["card_id"][-4:].upper(), "expires_at": session["expires_at"]}


def space(session):
    used = count = 0
    for path in walk(session["root"]):
        if os.path.isfile(path):
            used, count = used + os.path.getsize(path), count + 1
    quota = session["quota_bytes"]
    return {"quota_bytes": quota, "used_bytes": used, "remaining_bytes": max(0, quota - used), "reserved_bytes": 0,
            "checked_at": int(time.time()), "file_count": count, "file_limit": 20000}


def count_report(session, receipt_id, size, state="completed"):
    with lock:
        session["log"].append({"receipt_id": receipt_id, "state": state, "bytes": size})
        receipt = receipts.get(receipt_id)
        if receipt is None or receipt["token"] != session["token"] or receipt["state"] != "issued":
            return 0
        receipt["state"] = state
        if state == "completed":
            session["usage"]["downloaded_bytes"] += min(int(size), receipt["size"])
            session["usage"]["reported_files"] += 1
        else:
            session["usage"]["failed_files"] += 1
        return 1


def api(action, body, session):
    now = int(time.time())
    if action == "card.me":
        return {"card": card(session), "time": now, "usage": dict(session["usage"])}
    if action == "card.logout":
        with lock:
            sessions.pop(session["token"], None)
        return {"ok": True}
    if action == "card.announcement":
        return {"announcement": CONTENT.get("announcement")}
    root = session["root"]
    if action == "card.space.list":
        result = listing(root, body.get("directory"), body.get("page"), session["page_size"])
        result.update({"space": space(session), "card": card(session), "time": now,
                       "directories": [{"path": p[len(root):], "name": os.path.basename(p)} for p in walk(root) if os.path.isdir(p)]})
        return result
    if action == "card.space.mkdir":
        name = str(body.get("name") or "").strip()
        if name == "":
            raise Refusal(400, "请输入文件夹名称。")
        if re.search(r'[\\/:*?"<>|]', name) or name in (".", ".."):
            raise Refusal(400, "文件夹名称不能包含 \\ / : * ? \" < > | 等字符。")
        target = os.path.join(inside(root, body.get("directory")), name)
        if os.path.exists(target):
            raise Refusal(409, "同名文件或文件夹已存在。")
        if any(op["token"] == session["token"] and op["state"] == "queued" for op in operations.values()):
            raise Refusal(503, "空间正在处理上一项操作，请稍候。", "space_busy", 2)
        os.mkdir(target)
        return {"ok": True, "path": target[len(root):]}
    if action == "card.space.delete":
        if body.get("confirmed") is not True:
            raise Refusal(400, "删除需要确认。")
        doomed = [by_id(value, root) for value in body.get("file_ids") or []]
        if not doomed:
            raise Refusal(400, "请选择要删除的文件。")

        def work():
            for path in doomed:
                shutil.rmtree(path) if os.path.isdir(path) else os.remove(path)
            return "已删除 %d 项。" % len(doomed)
        return operation(session, body.get("request_key"), work)
    if action == "card.space.operation":
        with lock:
            if "id" in body:
                op = operations.get(str(body["id"]))
                if op is None or op["token"] != session["token"]:
                    raise Refusal(404, "后台任务不存在。")
                return public(op)
            found = [op for op in operations.values() if op["token"] == session["token"] and op["request_key"] == body.get("request_key")]
            return {"operation": public(found[0]) if found else None}
    if action == "card.space.plan":
        rows = []
        for value in body.get("file_ids") or []:
            chosen = by_id(value, root)
            parent = os.path.dirname(chosen)
            for path in [chosen] + (list(walk(chosen)) if os.path.isdir(chosen) else []):
                if os.path.isfile(path):
                    row = item(path, root)
                    row["save_path"] = os.path.relpath(path, parent)
                    rows.append({k: row[k] for k in ("id", "path", "save_path", "name", "size")})
        plan = hashlib.sha1(json.dumps(rows, sort_keys=True).encode()).hexdigest()
        if body.get("plan_token") and body["plan_token"] != plan:
            raise Refusal(409, "下载清单已变化，请重新选择。")
        cursor, size = int(body.get("cursor") or 0), session["plan_page_size"]
        page = rows[cursor:cursor + size]
        return {"total_files": len(rows), "plan_token": plan, "files": page,
                "has_more": cursor + len(page) < len(rows), "next_cursor": cursor + len(page)}
    if action == "card.space.ticket":
        with lock:
            recent = [t for t in session["tickets"] if now - t < 1]
            if len(recent) >= session["tickets_per_second"]:
                raise Refusal(429, "下载链接请求过于频繁，请稍候。", "rate_limited", 1)
            session["tickets"] = recent + [now]
        path = by_id(body.get("file_id"), root)
        if os.path.isdir(path):
            raise Refusal(400, "文件夹不能直接下载。")
        size = os.path.getsize(path)
        if "expected_size" in body and int(body["expected_size"]) != size:
            raise Refusal(409, "文件已变化，请重新添加下载。")
        digest, grant, receipt = sha256(path), secrets.token_hex(16), secrets.token_hex(16)
        with lock:
            grants[grant] = {"path": path, "token": session["token"], "rejected": False}
            receipts[receipt] = {"token": session["token"], "size": size, "state": "issued"}
        return {"url": "https://d.pcs.baidu.com/file/%s/%s" % (grant, quote(os.path.basename(path))), "size": size,
                "sha256": digest, "identity": "%s-%s" % (file_id(path), digest[:16]), "receipt_id": receipt,
                "max_connections": session["max_connections"]}
    if action == "card.reports":
        return {"accepted": sum(count_report(session, r.get("receipt_id"), r.get("bytes", 0)) for r in body.get("reports") or [])}
    if action == "card.report":
        return {"accepted": count_report(session, body.get("receipt_id"), body.get("bytes", 0), body.get("state"))}
    if action == "card.submit":
        link = re.search(r"https?://pan\.baidu\.com/s/([\w-]+)", str(body.get("source") or ""))
        if not link:
            raise Refusal(400, "没有找到百度网盘分享链接，请粘贴完整分享文字。")
        share = os.path.join(DATA, "shares", link.group(1))
        if not os.path.isdir(share):
            raise Refusal(404, "分享不存在或已取消。")
        code = str(body.get("code") or "")
        found = re.search(r"提取码[:：\s]*(\w{4})", str(body.get("source")))
        if code == "" and found:
            code = found.group(1)
        if code != open(share + ".code", encoding="utf-8").read().strip():
            raise Refusal(403, "提取码错误，请检查后重试。")
        task = {"id": secrets.token_hex(16), "token": session["token"], "root": share}
        with lock:
            tasks[task["id"]] = task
        result = listing(share, "", 1, session["page_size"])
        result["id"] = task["id"]
        return result
    if action in ("card.list", "card.space.save"):
        task = tasks.get(str(body.get("id")))
        if task is None or task["token"] != session["token"]:
            raise Refusal(404, "分享任务不存在，请重新读取分享。")
        if action == "card.list":
            result = listing(task["root"], body.get("directory"), body.get("page"), session["page_size"])
            result["id"] = task["id"]
            return result
        chosen = [by_id(value, task["root"]) for value in body.get("file_ids") or []]
        target = inside(root, body.get("directory"))
        if not chosen:
            raise Refusal(400, "请选择要导入的文件。")

        def work():
            for path in chosen:
                copy = unique(os.path.join(target, os.path.basename(path)))
                shutil.copytree(path, copy) if os.path.isdir(path) else shutil.copyfile(path, copy)
            return "已导入 %d 项到我的空间。" % len(chosen)
        return operation(session, body.get("request_key"), work)
    raise Refusal(404, "未知操作：%s" % action)


def control(action, body):
    if action == "session":
        card_id = str(body["card_id"])
        if not re.fullmatch(r"[a-f0-9]{32}", card_id):
            raise Refusal(400, "card_id must be 32 hex digits")
        root = os.path.join(DATA, "space", card_id)
        os.makedirs(root, exist_ok=True)
        write_tree(root, body.get("files"))
        with lock:
            old = [s for s in sessions.values() if s["card_id"] == card_id]
            usage = old[0]["usage"] if old else {"downloaded_bytes": 0, "reported_files": 0, "failed_files": 0}
            sessions[body["token"]] = {
                "token": body["token"], "card_id": card_id, "root": root, "usage": usage, "log": old[0]["log"] if old else [],
                "expires_at": int(time.time()) + int(body.get("expires_in", 3600)), "tickets": [],
                "page_size": int(body.get("page_size", 100)), "plan_page_size": int(body.get("plan_page_size", 500)),
                "max_connections": int(body.get("max_connections", 4)), "quota_bytes": int(body.get("quota_bytes", 200 << 30)),
                "tickets_per_second": int(body.get("tickets_per_second", 50)), "throttle": int(body.get("throttle", 0)),
                "active": {}, "peak_files": 0, "peak_connections": {}, "served": {}}
        return {"ok": True, "root": root}
    if action == "share":
        share = os.path.join(DATA, "shares", str(body["share_id"]))
        os.makedirs(share, exist_ok=True)
        write_tree(share, body.get("files"))
        with open(share + ".code", "w", encoding="utf-8") as stream:
            stream.write(str(body["code"]))
        return {"ok": True}
    if action == "fault":
        with lock:
            faults[str(body["name"])] = dict(body)
        return {"ok": True}
    if action == "state":
        with lock:
            session = next(s for s in sessions.values() if s["card_id"] == body["card_id"])
            return {"usage": dict(session["usage"]), "log": list(session["log"]), "peak_files": session["peak_files"],
                    "peak_connections": dict(session["peak_connections"]), "served": dict(session["served"])}
    raise Refusal(404, "unknown control")


def picture(width=640, height=360):
    rows = b"".join(b"\0" + b"".join(struct.pack("BBB", 37 + x * 180 // width, 99 + y * 120 // height, 235)
                                      for x in range(width)) for y in range(height))
    chunk = lambda kind, data: struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def send(self, status, body, kind="application/json; charset=utf-8", headers=None):
        data = body if isinstance(body, bytes) else json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        for key, value in (headers or {}).items():
            self.send_header(key, value)
        self.end_headers()
        self.wfile.write(data)

    def refuse(self, error):
        headers = {"Retry-After": str(error.retry_after)} if error.retry_after is not None else {}
        self.send(error.status, {"error": str(error), "reason": error.reason}, headers=headers)

    def do_POST(self):
        host = self.headers.get("Host", "").split(":")[0]
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}") or {}
            if host != "portal.example":
                raise Refusal(404, "not here")
            if self.path.startswith("/_stub/"):
                return self.send(200, control(self.path[7:], body))
            if not self.path.startswith("/api/"):
                raise Refusal(404, "not here")
            action = self.path[5:]
            if action == "public.content":
                return self.send(200, {"content": {k: v for k, v in CONTENT.items() if k != "announcement"}})
            if action == "card.login":
                raise Refusal(403, "卡密验证未通过：此卡密不存在或已停用。")
            auth = self.headers.get("Authorization", "")
            with lock:
                session = sessions.get(auth[7:]) if auth.startswith("Bearer ") else None
            if session is None:
                raise Refusal(401, "登录已失效，请重新验证卡密。")
            if session["expires_at"] <= time.time():
                raise Refusal(401, "卡密已到期，请续费后重新登录。")
            self.send(200, api(action, body, session))
        except Refusal as error:
            self.refuse(error)
        except (ValueError, KeyError, TypeError) as error:
            self.refuse(Refusal(400, "请求无效：%s" % error))

    def do_GET(self):
        host = self.headers.get("Host", "").split(":")[0]
        if host == "yun.example" and self.path.startswith("/images/"):
            return self.send(200, picture(), "image/png")
        if host == "portal.example" and self.path == "/speedtest":
            return self.send(200, bytes(16 << 20), "application/octet-stream")
        match = re.fullmatch(r"/file/([a-f0-9]{32})/[^/]+", self.path)
        if host != "d.pcs.baidu.com" or not match:
            return self.refuse(Refusal(404, "not here"))
        with lock:
            grant = grants.get(match.group(1))
        if grant is None or grant["rejected"] or not os.path.isfile(grant["path"]):
            return self.refuse(Refusal(403, "下载地址已失效。"))
        fault = faults.get(os.path.basename(grant["path"]), {})
        if "status" in fault:
            return self.refuse(Refusal(int(fault["status"]), "下载节点暂时不可用。"))
        size = os.path.getsize(grant["path"])
        ranged = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", ""))
        start, end = (int(ranged.group(1)), int(ranged.group(2) or size - 1)) if ranged else (0, size - 1)
        end = min(end, size - 1)
        if start > end:
            return self.send(416, b"", headers={"Content-Range": "bytes */%d" % size})
        self.send_response(206 if ranged else 200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(end - start + 1))
        if ranged:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        self.end_headers()
        session = sessions.get(grant["token"], {"active": {}, "peak_connections": {}, "throttle": 0, "peak_files": 0, "served": {}})
        name = os.path.basename(grant["path"])
        with lock:
            # What the tests read back: how many files and connections were served at once.
            session["active"][name] = session["active"].get(name, 0) + 1
            session["peak_files"] = max(session["peak_files"], sum(1 for n in session["active"].values() if n))
            session["peak_connections"][name] = max(session["peak_connections"].get(name, 0), session["active"][name])
        try:
            self.stream(grant, fault, start, end - start + 1, session)
        finally:
            with lock:
                session["active"][name] -= 1

    def stream(self, grant, fault, start, left, session):
        name, throttle = os.path.basename(grant["path"]), session["throttle"]
        with open(grant["path"], "rb") as stream:
            stream.seek(start)
            began, sent = time.monotonic(), 0
            while left > 0:
                block = stream.read(min(65536, left))
                with lock:
                    # A reject_after fault cuts this grant once so many bytes of the file went out.
                    if "reject_after" in fault:
                        fault["sent"] = fault.get("sent", 0) + len(block)
                        if fault["sent"] >= int(fault["reject_after"]) and not fault.get("done"):
                            fault["done"] = grant["rejected"] = True
                    cut = grant["rejected"]
                if cut:
                    self.close_connection = True
                    return
                if throttle:  # paced before the block, so that the request ends with its last byte
                    time.sleep(max(0.0, began + sent / throttle - time.monotonic()))
                self.wfile.write(block)
                left, sent = left - len(block), sent + len(block)
                with lock:
                    session["served"][name] = session["served"].get(name, 0) + len(block)


def main():
    global DATA
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--home", default=os.environ.get("STUB_HOME", "/var/lib/ralnenex-stub"))
    parser.add_argument("--port", type=int, default=443)
    options = parser.parse_args()
    DATA = os.path.join(options.home, "data")
    shutil.rmtree(DATA, ignore_errors=True)
    os.makedirs(DATA)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(options.home, "server.pem"), os.path.join(options.home, "server.key"))
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.daemon_threads = True
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
