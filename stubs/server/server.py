#!/usr/bin/env python3
"""Stand-in for the Homework Gate server, which is not to be had here.

It answers every call the laptop makes (Api, ParentCalls, SetupForm's parent-code pairing) with real
state kept in a JSON file, and has the parent's side as plain HTTP calls:
  POST /parent/household {email, parent_code, child, nextdns_profile, local_filter}
  POST /parent/add       {email, code[, child]}        add a laptop by the code it shows
  POST /parent/lock      {email, locked, allow, block, assistant_allow, apps, app_lock, ...}
  POST /parent/approve   {email, id}                   approve a laptop's ask
  POST /parent/remove    {email, name}                 take a laptop out of the household
  POST /parent/offer     {version, build, file}        offer a newer build (served at /download/<build>)
  GET  /parent/household?email=...                     what the household holds
Start: python3 stubs/server/server.py [--port 5080] [--state FILE]; it binds 127.0.0.1.
"""
import argparse, datetime, email.parser, hashlib, html, json, os, re, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

READ_SECONDS = float(os.environ.get("HG_READ_SECONDS", "3"))
LOCK = threading.Lock()
STATE = {"households": {}, "devices": {}, "pairings": {}, "prints": {}, "asks": {}, "links": {}, "offer": None, "next": 1, "logs": []}
BASE = ""
STATE_FILE = ""


def save():
    with open(STATE_FILE + ".tmp", "w") as f:
        json.dump(STATE, f, indent=1)
    os.replace(STATE_FILE + ".tmp", STATE_FILE)


def next_id():
    STATE["next"] += 1
    return STATE["next"]


def now():
    return datetime.datetime.now(datetime.timezone.utc)


def free_rules(version="0"):
    return {"locked": False, "until": "", "why": "", "allow": [], "block": [], "assistant_allow": [],
            "check_again_seconds": 60, "version": version, "apps": [], "assistant_apps": [], "app_lock": False}


def pdf_title(data):
    if not data.startswith(b"%PDF"):
        return None
    found = re.search(rb"/Title\s*\((.*?)(?<!\\)\)", data, re.S)
    return found.group(1).decode("latin-1").replace("\\(", "(").replace("\\)", ")") if found else "New assignment"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        print("server:", fmt % args, flush=True)

    def answer(self, status, body=None, kind="application/json"):
        data = b"" if body is None else body if isinstance(body, bytes) else (
            body.encode() if isinstance(body, str) else json.dumps(body).encode())
        self.send_response(status)
        if data:
            self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def page(self, title, text):
        self.answer(200, f"<!doctype html><title>{html.escape(title)}</title><h1>{html.escape(title)}</h1>{text}", "text/html")

    def raw(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def body(self):
        data = self.raw().decode() or "{}"
        return json.loads(data) if data.lstrip().startswith("{") else {k: v[0] for k, v in parse_qs(data).items()}

    def device(self):
        token = self.headers.get("Authorization", "").removeprefix("Bearer ")
        return STATE["devices"].get(token)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        parts = url.path.strip("/").split("/")
        with LOCK:
            try:
                if parts[:2] == ["api", "devices"]:
                    return self.pairing(method, parts[3:])
                if parts[:2] == ["api", "device"]:
                    device = self.device()
                    if device is None:
                        return self.answer(401, {"error": "This laptop isn’t linked to a household."})
                    return self.device_call(method, parts[2:], device, STATE["households"][device["household"]])
                if parts[:2] == ["api", "plug"]:
                    house = next((h for h in STATE["households"].values() if parts[2] in h["plugs"]), None)
                    return self.answer(200, {"on": not house["rules"]["locked"]} if house else {"on": True})
                if parts[0] == "parent" and len(parts) > 1:
                    return self.parent(method, parts[1], query)
                if parts[:2] == ["v1", "logs"]:
                    if method == "POST":
                        STATE["logs"].append(self.raw().decode("latin-1"))
                        save()
                        return self.answer(200, b"", "application/x-protobuf")
                    return self.answer(200, STATE["logs"])
                if parts[0] == "download" and STATE["offer"]:
                    with open(STATE["offer"]["file"], "rb") as f:
                        return self.answer(200, f.read(), "application/octet-stream")
                return self.pages(url.path, query)
            except (KeyError, ValueError, json.JSONDecodeError) as e:
                return self.answer(400, {"error": f"Bad request: {e}"})

    def pairing(self, method, rest):
        if method == "POST" and not rest:
            code = "".join(secrets.choice("ABCDEFGHJKLMNPQRSTUVWXYZ23456789") for _ in range(6))
            poll = secrets.token_hex(12)
            STATE["pairings"][poll] = {"code": code, "name": self.body().get("name", ""), "token": None}
            save()
            return self.answer(200, {"code": code, "poll": poll, "link": f"{BASE}/add?code={code}"})
        if method == "POST" and rest == ["parent-code"]:
            body = self.body()
            pairing = STATE["pairings"].get(body.get("poll", ""))
            house = STATE["households"].get(body.get("email", "").strip().lower())
            if pairing is None:
                return self.answer(404, {"error": "That code has run out. Close setup and start again."})
            if house is None or not house["parent_code"] or house["parent_code"] != body.get("parentCode"):
                return self.answer(403, {"error": "That email and parent code don’t match a household."})
            link(pairing, house, house["child"])
            save()
            return self.answer(200, {})
        pairing = STATE["pairings"].get(rest[0]) if method == "GET" and rest else None
        if pairing is None:
            return self.answer(200, {"status": "expired", "token": None})
        return self.answer(200, {"status": "linked" if pairing["token"] else "waiting", "token": pairing["token"]})

    def device_call(self, method, rest, device, house):
        call = "/".join(rest)
        if call == "config":
            child = house["child"] if device["assigned"] else ""
            return self.answer(200, {"child": {"name": child} if child else None,
                                     "nextdns_profile": house["nextdns_profile"] or None, "local_filter": house["local_filter"]})
        if call == "print" and method == "POST":
            if not device["assigned"]:
                return self.answer(409, {"error": "Nobody uses this laptop yet."})
            message = email.parser.BytesParser().parsebytes(
                b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + self.raw())
            part = next(p for p in message.get_payload() if p.get_param("name", header="content-disposition") == "file")
            title = pdf_title(part.get_payload(decode=True))
            pid = next_id()
            STATE["prints"][str(pid)] = {"household": device["household"], "file": part.get_filename(), "title": title,
                                         "at": time.time()}
            save()
            return self.answer(200, {"id": pid, "title": "", "reading": True})
        if rest[0] == "print" and len(rest) == 2:
            job = STATE["prints"].get(rest[1])
            if job is None or job["household"] != device["household"]:
                return self.answer(404, {"error": "No such print."})
            if time.time() - job["at"] < READ_SECONDS:
                return self.answer(200, {"title": "", "reading": True})
            return self.answer(200, {"title": job["title"], "reading": False}) if job["title"] else self.answer(410, {"error": "Couldn’t read it."})
        if call == "check-in":
            body = self.body()
            device.update(seen=now().isoformat(), version=body.get("version"), build=body.get("build"))
            if body.get("report"):
                device["report"] = body["report"]
            save()
            return self.answer(200, house["rules"])
        if call == "update":
            offer, build = STATE["offer"], self.body().get("build", 0)
            if not offer or offer["build"] <= build:
                return self.answer(204)
            return self.answer(200, {k: offer[k] for k in ("version", "build", "sha256")} | {"url": f"{BASE}/download/{offer['build']}"})
        if call == "plugs" and method == "GET":
            return self.answer(200, list(house["plugs"].values()))
        if call == "plugs":
            body = self.body()
            replaced = body["shelly_id"] in house["plugs"]
            plug = {"shelly_id": body["shelly_id"], "name": body["name"], "what": body.get("what", "")}
            house["plugs"][body["shelly_id"]] = plug | {"model": body.get("model", "")}
            save()
            script = (f'let url = "{BASE}/api/plug/{body["shelly_id"]}";\n'
                      'function check() { Shelly.call("HTTP.GET", { url: url }, function (r) {\n'
                      '  if (r && r.code === 200) Shelly.call("Switch.Set", { id: 0, on: JSON.parse(r.body).on });\n'
                      '}); }\nTimer.set(60000, true, check);\ncheck();\n')
            return self.answer(200, {"device": plug, "script": script, "replaced": replaced})
        if call == "student-link":
            return self.answer(200, {"url": f"{BASE}/signin?t={one_time(device, 'student')}"})
        if call == "removed":
            del STATE["devices"][self.headers["Authorization"].removeprefix("Bearer ")]
            save()
            return self.answer(204)
        if call in ("parent-code", "parent-sign-in"):
            code = self.body().get("code", "")
            if not house["parent_code"]:
                return self.answer(404, {"error": "No parent code is set yet."})
            if house["wrong"] >= 5:
                return self.answer(429, {"error": "Too many wrong codes. Try again in a while."})
            if code != house["parent_code"]:
                house["wrong"] += 1
                save()
                return self.answer(403, {"error": "That’s not the parent code."})
            house["wrong"] = 0
            save()
            if call == "parent-sign-in":
                return self.answer(200, {"url": f"{BASE}/parent?t={one_time(device, 'parent')}"})
            return self.answer(200, approval(house))
        if call == "parent-approval" and method == "POST":
            aid = next_id()
            STATE["asks"][str(aid)] = {"household": device["household"], "approved": False}
            save()
            return self.answer(200, {"id": aid, "link": f"{BASE}/approve?id={aid}"})
        if rest[0] == "parent-approval" and len(rest) == 2:
            ask = STATE["asks"].get(rest[1])
            if ask is None or ask["household"] != device["household"]:
                return self.answer(404, {"error": "No such ask."})
            return self.answer(200, approval(house) if ask["approved"] else {"approved": False, "parent": ""})
        return self.answer(404, {"error": "No such call."})

    def parent(self, method, call, query):
        body = self.body() if method == "POST" else query
        if call == "offer":
            with open(body["file"], "rb") as f:
                sha = hashlib.sha256(f.read()).hexdigest()
            STATE["offer"] = {"version": body["version"], "build": int(body["build"]), "file": body["file"], "sha256": sha}
            save()
            return self.answer(200, STATE["offer"])
        key = body["email"].strip().lower()
        if call == "household" and method == "POST":
            STATE["households"][key] = {"email": key, "parent_code": body.get("parent_code", ""), "child": body.get("child", ""),
                                        "nextdns_profile": body.get("nextdns_profile", ""), "local_filter": bool(body.get("local_filter")),
                                        "rules": free_rules(), "plugs": {}, "wrong": 0}
            save()
            return self.answer(200, STATE["households"][key])
        house = STATE["households"].get(key)
        if house is None:
            return self.answer(404, {"error": "No household with that email."})
        if call == "household":
            devices = [{k: d.get(k) for k in ("name", "assigned", "seen", "report", "version", "build")}
                       for d in STATE["devices"].values() if d["household"] == key]
            prints = [p for p in STATE["prints"].values() if p["household"] == key]
            return self.answer(200, house | {"devices": devices, "prints": prints})
        if call == "add":
            pairing = next((p for p in STATE["pairings"].values() if p["code"] == body.get("code", "").strip().upper()), None)
            if pairing is None:
                return self.answer(404, {"error": "No laptop is showing that code."})
            link(pairing, house, body.get("child", house["child"]))
            save()
            return self.page("Added", "<p>The laptop is in your household. It finishes setting up by itself.</p>")
        if call == "lock":
            rules = free_rules(str(int(house["rules"]["version"]) + 1))
            rules.update({k: v for k, v in body.items() if k in rules and k != "version"})
            house["rules"] = rules
            save()
            return self.answer(200, rules)
        if call == "approve":
            STATE["asks"][str(body["id"])]["approved"] = True
            save()
            return self.page("Approved", "<p>The laptop carries on.</p>")
        if call == "remove":
            for token, d in list(STATE["devices"].items()):
                if d["household"] == key and d["name"] == body["name"]:
                    del STATE["devices"][token]
            save()
            return self.answer(200, {})
        return self.answer(404, {"error": "No such call."})

    def pages(self, path, query):
        if path == "/add":
            code = html.escape(query.get("code", ""))
            return self.page("Add a laptop", f'<form method="post" action="/parent/add"><input name="code" value="{code}">'
                             '<input name="email" placeholder="Your email"><button>Add it</button></form>')
        if path == "/approve":
            aid = html.escape(query.get("id", ""))
            return self.page("Approve", f'<form method="post" action="/parent/approve"><input type="hidden" name="id" value="{aid}">'
                             '<input name="email" placeholder="Your email"><button>Approve</button></form>')
        if path in ("/signin", "/parent"):
            who = STATE["links"].pop(query.get("t", ""), None)
            save()
            if who is None:
                return self.page("Sign in", "<p>That link has been used or run out.</p>")
            going = html.escape(query.get("next", "/"))
            return self.page(f"Signed in as {who}", f'<p><a href="{going}">Go on to {going}</a></p>')
        if path in ("/", "/inbox"):
            return self.page("Homework Gate", "<p>Tonight’s list and the inbox.</p>")
        return self.answer(404, {"error": "No such page."})


def link(pairing, house, child):
    token = secrets.token_hex(16)
    STATE["devices"][token] = {"household": house["email"], "name": pairing["name"], "assigned": bool(child)}
    if child:
        house["child"] = child
    pairing["token"] = token


def one_time(device, kind):
    t = secrets.token_urlsafe(12)
    house = STATE["households"][device["household"]]
    STATE["links"][t] = house["child"] if kind == "student" else house["email"]
    save()
    return t


def approval(house):
    until = (now() + datetime.timedelta(minutes=5)).isoformat()
    return {"approved": True, "parent": house["email"], "until": until}


def main():
    global BASE, STATE_FILE, STATE
    args = argparse.ArgumentParser()
    args.add_argument("--port", type=int, default=5080)
    args.add_argument("--state", default=os.path.join(os.environ.get("TMPDIR", "/tmp"), "homework-gate-server.json"))
    a = args.parse_args()
    STATE_FILE = a.state
    if os.path.exists(STATE_FILE):
        with open(STATE_FILE) as f:
            STATE = json.load(f)
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    BASE = f"http://127.0.0.1:{server.server_port}"
    print(f"Homework Gate stand-in server on {BASE}, state in {STATE_FILE}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
