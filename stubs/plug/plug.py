#!/usr/bin/env python3
"""Stand-in for a Shelly plug (a device): GET /shelly and POST /rpc with the methods ShellyClient calls.
A new plug answers on its own network's address (--own, what HG_PLUG_HOST points the program at) until
it is given a Wi-Fi that is in range (the Wi-Fi stand-in's state file) with the right password; then it
answers on its Wi-Fi address (--address) too and announces _shelly._tcp there by mDNS. --on-wifi starts
it on the Wi-Fi already. It keeps its Wi-Fi settings, scripts and switch in --state.
  python3 stubs/plug/plug.py --id shellyplugsg3-a1b2c3 --own 127.0.0.2:80 --address 127.0.0.3:80 \
      --password secret --wifi-state /tmp/wifi.json --state /tmp/plug.json [--on-wifi] [--auth]
"""
import argparse, json, os, socket, struct, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

A = None
STATE = {}
LOCK = threading.Lock()


def save():
    with open(A.state, "w") as f:
        json.dump(STATE, f, indent=1)


def in_range(ssid):
    try:
        with open(A.wifi_state) as f:
            return ssid in json.load(f).get("in_range", [])
    except (OSError, ValueError):
        return False


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        print(f"plug {A.id}:", fmt % args, flush=True)

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path != "/shelly":
            return self.answer(404, {})
        self.answer(200, {"id": A.id, "model": A.model, "gen": 2, "auth_en": A.auth})

    def do_POST(self):
        call = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if A.auth:
            return self.answer(401, {"code": 401, "message": "Unauthorized"})
        method, params = call.get("method"), call.get("params") or {}
        with LOCK:
            try:
                result = rpc(method, params)
            except KeyError as e:
                return self.answer(200, {"id": call.get("id"), "error": {"code": -105, "message": f"Argument {e} not found"}})
            save()
        self.answer(200, {"id": call.get("id"), "src": A.id, "result": result})


def rpc(method, params):
    scripts = STATE["scripts"]
    if method == "Wifi.SetConfig":
        config = params["config"]
        if "sta" in config:
            STATE["sta"] = config["sta"]
            joins = in_range(config["sta"]["ssid"]) and config["sta"].get("pass") == A.password
            if joins and not STATE["on_wifi"]:
                STATE["on_wifi"] = True
                serve(A.address)
        if "ap" in config:
            STATE["ap_enabled"] = config["ap"]["enable"]
            with open(A.wifi_state) as f:
                wifi = json.load(f)
            wifi["in_range"] = [n for n in wifi.get("in_range", []) if n != A.id or STATE["ap_enabled"]]
            with open(A.wifi_state, "w") as f:
                json.dump(wifi, f)
        return {"restart_required": False}
    if method == "Wifi.GetStatus":
        return {"status": "got ip", "sta_ip": A.address} if STATE["on_wifi"] else {"status": "disconnected", "sta_ip": None}
    if method == "Script.List":
        return {"scripts": [{"id": int(i), "name": s["name"], "enable": s["enable"], "running": s["running"]} for i, s in scripts.items()]}
    if method == "Script.Create":
        sid = str(max([int(i) for i in scripts] + [0]) + 1)
        scripts[sid] = {"name": params["name"], "code": "", "enable": False, "running": False}
        return {"id": int(sid)}
    script = scripts[str(params["id"])] if method.startswith("Script.") else None
    if method == "Script.PutCode":
        script["code"] = (script["code"] if params.get("append") else "") + params["code"]
        return {"len": len(script["code"])}
    if method == "Script.SetConfig":
        script["enable"] = params["config"]["enable"]
        return {"restart_required": False}
    if method in ("Script.Start", "Script.Stop"):
        script["running"] = method == "Script.Start"
        return {"was_running": not script["running"]}
    if method == "Switch.SetConfig":
        STATE["switch"].update(params["config"])
        return {"restart_required": False}
    raise KeyError(method)


def serve(address):
    host, port = address.rsplit(":", 1)
    threading.Thread(target=ThreadingHTTPServer((host, int(port)), Handler).serve_forever, daemon=True).start()


def name(text):
    return b"".join(bytes([len(p)]) + p.encode() for p in text.split(".")) + b"\0"


def announce():
    """Answers mDNS questions for _shelly._tcp.local with this plug's PTR, SRV and A records."""
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    udp.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEPORT, 1)
    udp.bind(("", 5353))
    try:
        udp.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, socket.inet_aton("224.0.0.251") + socket.inet_aton("127.0.0.1"))
    except OSError as e:
        print(f"plug {A.id}: no mDNS here ({e})", flush=True)
        return
    service, instance, target = "_shelly._tcp.local", f"{A.id}._shelly._tcp.local", f"{A.id}.local"
    host, port = A.address.rsplit(":", 1)
    while True:
        query, sender = udp.recvfrom(1500)
        if not STATE["on_wifi"] or name(service) not in query[12:]:
            continue
        record = lambda n, kind, data: name(n) + struct.pack(">HHIH", kind, 1, 120, len(data)) + data
        answers = [record(service, 12, name(instance)),
                   record(instance, 33, struct.pack(">HHH", 0, 0, int(port)) + name(target)),
                   record(target, 1, socket.inet_aton(host))]
        udp.sendto(query[:2] + b"\x84\x00" + struct.pack(">HHHH", 0, len(answers), 0, 0) + b"".join(answers), sender)


def main():
    global A, STATE
    args = argparse.ArgumentParser()
    for option in ("--id", "--own", "--address", "--wifi-state", "--state"):
        args.add_argument(option, required=True)
    args.add_argument("--model", default="S3PL-00112EU")
    args.add_argument("--password", default="")
    args.add_argument("--on-wifi", action="store_true")
    args.add_argument("--auth", action="store_true")
    A = args.parse_args()
    STATE = {"on_wifi": A.on_wifi, "sta": None, "ap_enabled": not A.on_wifi, "scripts": {}, "switch": {}}
    save()
    threading.Thread(target=announce, daemon=True).start()
    serve(A.address if A.on_wifi else A.own)
    print(f"plug {A.id} on {A.address if A.on_wifi else A.own}", flush=True)
    while True:
        time.sleep(3600)


if __name__ == "__main__":
    main()
