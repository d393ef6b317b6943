/*
 * Starts the Python server script on a free loopback port with its own temp state file, and waits
 * until it answers. It then gives tests the URL, one shared HttpClient and helpers that create
 * households and paired devices. Parent posts synchronously to the server's /parent/ calls and
 * throws on a non-success status. Dispose kills the process and disposes the client.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using HomeworkGate.Core;

namespace HomeworkGate.Tests;

/// The stand-in server (stubs/server) on a free loopback port, with a household the tests use.
public sealed class StandInServer : IDisposable
{
    /// <summary>
    /// Found once by walking up from the test binaries to the folder holding HomeworkGate.sln.
    /// </summary>
    public static readonly string Repo = FindRepo();
    public readonly string Url;
    public readonly HttpClient Http = new();
    private readonly Process _process;

    /// A free port on this machine, as host:port.
    public static string Loopback()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system choose; the port is read, then the listener is stopped so the
        // caller can bind it.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"127.0.0.1:{port}";
    }

    public StandInServer()
    {
        Url = "http://" + Loopback();
        // The port is the text after the URL's last colon.
        var port = Url.Split(':').Last();
        // A fresh state file per fixture, so each test class starts with an empty server.
        var state = Path.Combine(Path.GetTempPath(), $"hg-server-{Guid.NewGuid():N}.json");
        _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Repo, "stubs", "server", "server.py")}\" --port {port} --state \"{state}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Output is read asynchronously and discarded, so the redirected pipe never fills up.
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        // Tries GET / every 100 ms; once 100 tries have failed, the filter stops catching and the
        // constructor throws.
        for (var tries = 0; ; tries++)
        {
            try { Http.GetAsync(Url + "/").GetAwaiter().GetResult(); break; }
            catch (HttpRequestException) when (tries < 100) { Thread.Sleep(100); }
        }
    }

    public string Parent(string call, string json) =>
        Http.PostAsync(Url + "/parent/" + call, new StringContent(json, Encoding.UTF8, "application/json")).Result
            .EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;

    /// A new household, and a laptop paired into it the way setup pairs one: the saved device.
    public async Task<Device> LinkedAsync(Places places, string email, string parentCode = "2468", string child = "Sam")
    {
        Parent("household", $$"""{"email":"{{email}}","parent_code":"{{parentCode}}","child":"{{child}}"}""");
        var api = new Api(Http, Url);
        var begun = await api.StartPairingAsync("Sam’s laptop");
        // Before the parent adds the code the poll must be waiting; afterwards it must be linked
        // with a token.
        Assert.Equal("waiting", (await api.PollAsync(begun.Poll)).Status);
        Parent("add", $$"""{"email":"{{email}}","code":"{{begun.Code}}"}""");
        var poll = await api.PollAsync(begun.Poll);
        Assert.Equal("linked", poll.Status);
        var config = await api.ConfigAsync(poll.Token!);
        // Built from the config's child name, or empty when there is none, and its profile and
        // filter, then saved the way setup saves it.
        var device = new Device(Url, poll.Token!, config.Child?.Name ?? "", "Sam’s laptop", config.NextDnsProfile, Url, config.LocalFilter);
        device.Save(places);
        return device;
    }

    /// <summary>
    /// A unique folder per call; tests call Ensure where the folders must exist.
    /// </summary>
    public static Places TempPlaces() => new(Path.Combine(Path.GetTempPath(), "hg-test-" + Guid.NewGuid().ToString("N")));

    private static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "HomeworkGate.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public void Dispose()
    {
        try { _process.Kill(); } catch (InvalidOperationException) { }
        Http.Dispose();
    }
}
