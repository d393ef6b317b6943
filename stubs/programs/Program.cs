// Stand-ins for the third-party programs the Windows build carries: the printer (printer.exe, run as
// HomeworkGatePrinter.exe), the resolver (dnscrypt-proxy.exe) and the NextDNS client (nextdns.exe).
// One assembly; what it does follows the name it was saved under.
//  - printer: answers on the Url of its appsettings.json (127.0.0.1:8631) and writes each printed
//    document (the PDF in the request) into the JobsPath there.
//  - dnscrypt-proxy: "-service install|start|stop|restart|uninstall" through sc.exe, "-check", and, run
//    with -config alone, answers DNS on 127.0.0.1:53 following allowed-names.txt and blocked-names.txt.
//  - nextdns: records install and uninstall in nextdns.log beside it.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

var self = Environment.GetCommandLineArgs()[0];
var dir = Path.GetDirectoryName(Path.GetFullPath(self))!;
var name = Path.GetFileName(self).ToLowerInvariant();
if (name.Contains("printer")) return Printer(dir);
if (name.Contains("nextdns"))
{
    File.AppendAllText(Path.Combine(dir, "nextdns.log"), $"{DateTime.Now:s} {string.Join(" ", args)}\n");
    Console.WriteLine(args.FirstOrDefault() == "install" ? "NextDNS installed and activated" : "NextDNS " + args.FirstOrDefault());
    return 0;
}
var config = args.SkipWhile(a => a != "-config").Skip(1).FirstOrDefault() ?? Path.Combine(dir, "dnscrypt-proxy.toml");
var service = args.SkipWhile(a => a != "-service").Skip(1).FirstOrDefault();
if (args.Contains("-check")) { Console.WriteLine(File.Exists(config) ? "Configuration successfully checked" : "No config"); return File.Exists(config) ? 0 : 1; }
if (service is not null)
{
    string Sc(string a) { using var p = Process.Start(new ProcessStartInfo("sc.exe", a) { UseShellExecute = false })!; p.WaitForExit(); return a; }
    if (service == "install") Sc($"create dnscrypt-proxy binPath= \"\\\"{Path.GetFullPath(self)}\\\" -config \\\"{Path.GetFullPath(config)}\\\"\" start= auto");
    if (service is "stop" or "restart") Sc("stop dnscrypt-proxy");
    if (service is "start" or "restart") Sc("start dnscrypt-proxy");
    if (service == "uninstall") Sc("delete dnscrypt-proxy");
    return 0;
}
return Resolve(Path.GetDirectoryName(Path.GetFullPath(config))!);

static int Printer(string dir)
{
    var settings = File.ReadAllText(Path.Combine(dir, "appsettings.json"));
    string Setting(string key) => Regex.Match(settings, $"\"{key}\":\\s*\"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value.Replace("\\\\", "\\");
    var listener = new HttpListener();
    listener.Prefixes.Add(Setting("Url").TrimEnd('/') + "/");
    listener.Start();
    var count = 0;
    while (true)
    {
        var context = listener.GetContext();
        if (context.Request.HttpMethod == "POST")
        {
            using var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            var bytes = body.ToArray();
            var start = Encoding.ASCII.GetString(bytes).IndexOf("%PDF", StringComparison.Ordinal);
            if (start >= 0)
            {
                var jobs = Setting("JobsPath");
                Directory.CreateDirectory(jobs);
                var path = Path.Combine(jobs, $"job-{DateTime.Now:HHmmss}-{++count}.pdf");
                File.WriteAllBytes(path + ".part", bytes.Skip(start).ToArray());
                File.Move(path + ".part", path);
                Console.WriteLine("printed " + path);
            }
            context.Response.StatusCode = start >= 0 ? 200 : 400;
        }
        var answer = Encoding.UTF8.GetBytes("Homework Gate printer\n");
        context.Response.OutputStream.Write(answer, 0, answer.Length);
        context.Response.Close();
    }
}

static int Resolve(string dir)
{
    using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.TryParse(Environment.GetEnvironmentVariable("HG_DNS_PORT"), out var port) ? port : 53));
    Console.WriteLine("resolver: answering on " + udp.Client.LocalEndPoint);
    while (true)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        var query = udp.Receive(ref from);
        var labels = new List<string>();
        var at = 12;
        while (query[at] != 0) { labels.Add(Encoding.ASCII.GetString(query, at + 1, query[at])); at += query[at] + 1; }
        var question = string.Join(".", labels).ToLowerInvariant();
        var type = (query[at + 1] << 8) | query[at + 2];
        var end = at + 5;
        var listed = (string file) => File.Exists(Path.Combine(dir, file)) && File.ReadAllLines(Path.Combine(dir, file))
            .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
            .Any(p => p.Contains('*') ? Regex.IsMatch(question, "^" + Regex.Escape(p).Replace("\\*", ".*") + "$") : question == p || question.EndsWith("." + p));
        var answers = new List<IPAddress>();
        int code;
        if (!listed("allowed-names.txt") && listed("blocked-names.txt")) code = 5; // refused
        else
        {
            try { answers = Dns.GetHostAddresses(question).Where(a => a.AddressFamily == AddressFamily.InterNetwork && type == 1).ToList(); code = 0; }
            catch (SocketException) { code = 3; } // no such name
        }
        var reply = new List<byte>(query.Take(end));
        reply[2] = (byte)(0x80 | (query[2] & 0x01)); reply[3] = (byte)(0x80 | code);
        reply[6] = 0; reply[7] = (byte)answers.Count; reply[8] = reply[9] = reply[10] = reply[11] = 0;
        foreach (var a in answers) reply.AddRange(new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4 }.Concat(a.GetAddressBytes()));
        udp.Send(reply.ToArray(), reply.Count, from);
        Console.WriteLine($"resolver: {question} -> {(code == 5 ? "refused" : code == 3 ? "no such name" : string.Join(",", answers))}");
    }
}
