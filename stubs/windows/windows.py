#!/usr/bin/env python3
"""Stand-ins for the Windows programs that Homework Gate runs: sc.exe, icacls, powershell.exe,
schtasks.exe, cmd.exe, explorer.exe, and the shell's URL opener (xdg-open under Mono). Each is a link
to this file, which stubs/run makes. Each logs its call to $HG_STUBS_STATE/windows.log and keeps what Windows would keep
(services, printers, DNS, firewall rules, tasks) in $HG_STUBS_STATE/windows.json. It answers as Windows
does where the program reads the answer; `sc start` launches the registered program.
"""
import base64, json, os, re, shlex, shutil, signal, subprocess, sys, time, urllib.request

HOME = os.environ.get("HG_STUBS_STATE", "/tmp/homework-gate-windows")
STATE_FILE = os.path.join(HOME, "windows.json")


def log(line):
    os.makedirs(HOME, exist_ok=True)
    with open(os.path.join(HOME, "windows.log"), "a") as f:
        f.write(time.strftime("%H:%M:%S ") + line.rstrip() + "\n")


def load():
    try:
        with open(STATE_FILE) as f:
            return json.load(f)
    except (OSError, ValueError):
        return {"services": {}, "printers": [], "dns": "automatic", "firewall": {"outbound": "Allow", "rules": []}, "tasks": []}


def save(state):
    os.makedirs(HOME, exist_ok=True)
    with open(STATE_FILE + ".tmp", "w") as f:
        json.dump(state, f, indent=1)
    os.replace(STATE_FILE + ".tmp", STATE_FILE)


def running(service):
    try:
        os.kill(service.get("pid") or 0, 0)
        return bool(service.get("pid"))
    except OSError:
        return False


def pid_of(service):
    """mono-service writes its own pid into its lock file once it runs."""
    if service.get("lock") and os.path.exists(service["lock"]):
        with open(service["lock"]) as f:
            return int(f.read().strip() or 0)
    return service.get("pid")


def sc(args):
    state = load()
    verb, name = args[0], args[1] if len(args) > 1 else ""
    options = {args[i].rstrip("=").lower(): args[i + 1] for i in range(2, len(args) - 1, 2) if args[i].endswith("=")}
    services = state["services"]
    service = services.get(name)
    if verb not in ("create",) and service is None:
        print(f"[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.")
        return 1060
    if verb == "create" or verb == "config":
        services.setdefault(name, {"state": "STOPPED"}).update({k: v for k, v in options.items() if k in ("binpath", "start", "displayname")})
    elif verb == "query":
        service["pid"] = pid_of(service)
        up = running(service)
        print(f"SERVICE_NAME: {name}\n        STATE              : {'4  RUNNING' if up else '1  STOPPED'}")
    elif verb == "start":
        if not running(service):
            command = shlex.split(service["binpath"])
            command[0] = os.path.abspath(command[0])
            if "--service" in command:
                # The lock service: Mono runs a ServiceBase only inside mono-service, from the assembly.
                service["lock"] = os.path.join(HOME, name + ".lock")
                subprocess.run(["mono-service", f"-l:{service['lock']}", f"-d:{os.getcwd()}",
                                os.environ.get("HG_ASSEMBLY", command[0])] + command[1:])
                time.sleep(1)
                service["pid"] = pid_of(service)
            else:
                with open(command[0], "rb") as f:
                    first = f.readline()
                runner = first[2:].decode().split() if first.startswith(b"#!") else ["mono"]
                out = open(os.path.join(HOME, name + ".out"), "a")
                service["pid"] = subprocess.Popen(runner + command, stdout=out, stderr=out, start_new_session=True,
                                                  cwd=os.path.dirname(os.path.abspath(command[0]))).pid
        print(f"SERVICE_NAME: {name}\n        STATE              : 2  START_PENDING")
    elif verb == "stop":
        pid = pid_of(service)
        if pid and running({"pid": pid}):
            os.kill(pid, signal.SIGTERM)
            for _ in range(50):
                if not running({"pid": pid}):
                    break
                time.sleep(0.1)
        service["pid"] = None
        print(f"SERVICE_NAME: {name}\n        STATE              : 3  STOP_PENDING")
    elif verb == "delete":
        del services[name]
    save(state)
    return 0


def powershell(args):
    script = base64.b64decode(args[args.index("-EncodedCommand") + 1]).decode("utf-16-le")
    body = script.split("try {", 1)[-1].rsplit("} catch {", 1)[0].strip()
    log("powershell:\n    " + body.replace("\n", "\n    "))
    state = load()
    for name in re.findall(r"Add-Printer -Name '([^']+)'", body):
        if name not in state["printers"]:
            state["printers"].append(name)
    for name in re.findall(r"^Remove-Printer -Name '([^']+)'", body, re.M):
        state["printers"] = [p for p in state["printers"] if p != name]
    if "-ServerAddresses ('127.0.0.1','::1')" in body:
        state["dns"] = "here"
    elif "Set-DnsClientServerAddress" in body:
        state["dns"] = "automatic"
    for path in re.findall(r"Set-Content '([^']+)'", body):
        with open(path, "w") as f:
            f.write('{"1": "automatic"}')
    for path in re.findall(r"^Remove-Item '([^']+)'", body, re.M):
        if os.path.exists(path):
            os.remove(path)
    firewall = state["firewall"]
    if "Remove-NetFirewallRule -Group" in body:
        firewall["rules"] = []
    firewall["rules"] += re.findall(r"New-NetFirewallRule .*?-DisplayName '((?:[^']|'')*)'", body)
    for action in re.findall(r"-DefaultOutboundAction (\w+)", body):
        firewall["outbound"] = action
    save(state)
    for name in re.findall(r"if \(Get-Printer -Name '([^']+)'[^)]*\) \{ 'yes' \}", body):
        if name in state["printers"]:
            print("yes")
    return 0


def schtasks(args):
    state = load()
    name = args[args.index("/tn") + 1]
    state["tasks"] = [t for t in state["tasks"] if t != name] + ([name] if "/create" in args else [])
    save(state)
    return 0


def cmd(args):
    folder = re.search(r'rmdir /s /q "?([^"]+)"?', " ".join(args))
    if folder:
        time.sleep(3)
        shutil.rmtree(folder.group(1), ignore_errors=True)
        log(f"cmd.exe: removed {folder.group(1)}")
    return 0


def opener(args):
    """The browser: a page on this machine is fetched and its title logged."""
    url = args[-1].strip('"')
    if re.match(r"https?://(127\.0\.0\.1|localhost)[:/]", url):
        try:
            with urllib.request.urlopen(url, timeout=5) as page:
                title = re.search(r"<title>(.*?)</title>", page.read().decode("utf-8", "replace"))
                log(f"browser: {url} -> {page.status} {title.group(1) if title else ''}")
        except OSError as e:
            log(f"browser: {url} -> {e}")
    else:
        log(f"browser: {url} (not on this machine, not fetched)")
    return 0


def main():
    program = os.path.basename(sys.argv[0]).lower()
    args = sys.argv[1:]
    if program != "cmd.exe" or "rmdir" not in " ".join(args):
        log(f"{program} {' '.join(shlex.quote(a) for a in args)}" if program != "powershell.exe" else "powershell.exe")
    handler = {"sc.exe": sc, "powershell.exe": powershell, "schtasks.exe": schtasks, "cmd.exe": cmd,
               "explorer.exe": opener, "xdg-open": opener}.get(program)
    return handler(args) if handler else 0


if __name__ == "__main__":
    sys.exit(main())
