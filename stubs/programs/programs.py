#!/usr/bin/env python3
"""Stand-ins for the third-party programs the Windows build carries: the printer (printer.exe, run as
HomeworkGatePrinter.exe), the resolver (dnscrypt-proxy.exe) and the NextDNS client (nextdns.exe).
What it does follows the name it was saved under.
 - printer: answers on the Url of its appsettings.json (127.0.0.1:8631) and writes each printed
   document (the PDF in what is sent to it) into the JobsPath there.
 - dnscrypt-proxy: "-service install|start|stop|restart|uninstall" through sc.exe, "-check", and, run
   with -config alone, answers DNS on 127.0.0.1:53 (HG_DNS_PORT) following allowed-names.txt and
   blocked-names.txt beside its config: a blocked name is refused, any other is looked up here.
 - nextdns: records install and uninstall in nextdns.log beside it.
"""
import fnmatch, json, os, shlex, socket, struct, subprocess, sys, time
from http.server import BaseHTTPRequestHandler, HTTPServer

SELF = os.path.abspath(sys.argv[0])
HERE = os.path.dirname(SELF)
NAME = os.path.basename(SELF).lower()


def printer():
    with open(os.path.join(HERE, "appsettings.json")) as f:
        settings = json.load(f)
    jobs = settings["Printer"]["JobsPath"]
    url = settings["Kestrel"]["Endpoints"]["Http"]["Url"]
    host, port = url.split("//")[1].split(":")

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            self.answer(200)

        def do_POST(self):
            body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            start = body.find(b"%PDF")
            if start >= 0:
                os.makedirs(jobs, exist_ok=True)
                path = os.path.join(jobs, time.strftime("job-%H%M%S-") + str(time.time_ns() % 1000000) + ".pdf")
                with open(path + ".part", "wb") as f:
                    f.write(body[start:])
                os.replace(path + ".part", path)
                print("printed", path, flush=True)
            self.answer(200 if start >= 0 else 400)

        def answer(self, status):
            self.send_response(status)
            self.send_header("Content-Length", "22")
            self.end_headers()
            self.wfile.write(b"Homework Gate printer\n")

    HTTPServer((host, int(port)), Handler).serve_forever()


def listed(name, path):
    try:
        with open(path) as f:
            patterns = [l.strip() for l in f if l.strip() and not l.startswith("#")]
    except OSError:
        return False
    return any(fnmatch.fnmatch(name, p) if "*" in p else name == p or name.endswith("." + p) for p in patterns)


def resolve(folder):
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind(("127.0.0.1", int(os.environ.get("HG_DNS_PORT", "53"))))
    print("resolver: answering on", udp.getsockname(), flush=True)
    while True:
        query, sender = udp.recvfrom(512)
        at, labels = 12, []
        while query[at]:
            labels.append(query[at + 1:at + 1 + query[at]].decode("ascii", "replace"))
            at += query[at] + 1
        name, kind = ".".join(labels).lower(), struct.unpack(">H", query[at + 1:at + 3])[0]
        addresses, code = [], 0
        if listed(name, os.path.join(folder, "blocked-names.txt")) and not listed(name, os.path.join(folder, "allowed-names.txt")):
            code = 5  # refused
        else:
            try:
                addresses = [] if kind != 1 else sorted({a[4][0] for a in socket.getaddrinfo(name, None, socket.AF_INET)})
            except socket.gaierror:
                code = 3  # no such name
        header = query[:2] + bytes([0x80 | (query[2] & 1), 0x80 | code]) + struct.pack(">HHHH", 1, len(addresses), 0, 0)
        answers = b"".join(b"\xc0\x0c\x00\x01\x00\x01\x00\x00\x00\x3c\x00\x04" + socket.inet_aton(a) for a in addresses)
        udp.sendto(header + query[12:at + 5] + answers, sender)
        print(f"resolver: {name} -> {['answered', '', '', 'no such name', '', 'refused'][code]} {' '.join(addresses)}", flush=True)


def dnscrypt(args):
    config = args[args.index("-config") + 1] if "-config" in args else "dnscrypt-proxy.toml"
    # Under Mono the install folder is relative, and the program runs in its own folder: look there too.
    config = os.path.abspath(config if os.path.exists(config) else os.path.join(HERE, os.path.basename(config)))
    if "-check" in args:
        print("Configuration successfully checked" if os.path.exists(config) else "No configuration")
        return 0 if os.path.exists(config) else 1
    if "-service" in args:
        verb = args[args.index("-service") + 1]
        steps = {"install": [f'create dnscrypt-proxy binPath= "\\"{SELF}\\" -config \\"{config}\\"" start= auto'],
                 "start": ["start dnscrypt-proxy"], "stop": ["stop dnscrypt-proxy"],
                 "restart": ["stop dnscrypt-proxy", "start dnscrypt-proxy"], "uninstall": ["delete dnscrypt-proxy"]}[verb]
        for step in steps:
            subprocess.run(["sc.exe"] + shlex.split(step))
        return 0
    resolve(os.path.dirname(config))


def main():
    if "printer" in NAME:
        return printer()
    if "nextdns" in NAME:
        with open(os.path.join(HERE, "nextdns.log"), "a") as f:
            f.write(time.strftime("%Y-%m-%dT%H:%M:%S ") + " ".join(sys.argv[1:]) + "\n")
        print("NextDNS " + " ".join(sys.argv[1:2]))
        return 0
    return dnscrypt(sys.argv[1:])


if __name__ == "__main__":
    sys.exit(main())
