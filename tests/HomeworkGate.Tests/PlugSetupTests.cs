/*
 * Drives PlugSetup.RunAsync end to end against a Python plug process and the shared HTTP server
 * fixture. It checks the steps setup reports, the plug's saved state file and the household the
 * server records. Each test writes a Wi-Fi state file and starts plug processes that read it
 * through environment variables. It then builds a PlugSetup for a freshly paired device through
 * SetupAsync. The environment variables are process-wide, so each Wifi or Plug call replaces what
 * earlier calls set. Dispose kills each plug process started, whether the test passed or not.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using HomeworkGate.Core;

namespace HomeworkGate.Tests;

/// PlugSetup.RunAsync with the Wi-Fi stand-in and the plug stand-in, against the stand-in server.
public sealed class PlugSetupTests(StandInServer server) : IClassFixture<StandInServer>, IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp folder and its
    /// own wifi.json and plug.json.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(StandInServer.TempPlaces().Root).FullName;
    /// <summary>
    /// Every plug process started by this instance, kept so Dispose can kill them.
    /// </summary>
    private readonly List<Process> _plugs = [];

    private string Wifi(string joined)
    {
        var file = Path.Combine(_dir, "wifi.json");
        // Two networks are in range and the given one is joined; an empty name means nothing is
        // joined. The triple-dollar raw string keeps the JSON braces literal, so only {{{joined}}}
        // is filled in.
        File.WriteAllText(file, $$$"""{"in_range":["Home","shellyplugsg3-a1"],"joined":"{{{joined}}}","profiles":{"Home":"Home"}}""");
        // The returned path is also what Plug hands to the plug process, so the laptop side and
        // the plug share one Wi-Fi file.
        Environment.SetEnvironmentVariable("HG_WIFI_STATE", file);
        return file;
    }

    /// A plug stand-in; returns its Wi-Fi address.
    private string Plug(string wifi, params string[] options)
    {
        // Two free ports: own is exported as HG_PLUG_HOST, and address is returned as the plug's
        // Wi-Fi address.
        var (own, address) = (StandInServer.Loopback(), StandInServer.Loopback());
        Environment.SetEnvironmentVariable("HG_PLUG_HOST", own);
        var plug = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(StandInServer.Repo, "stubs", "plug", "plug.py")}\" --id shellyplugsg3-a1 " +
            $"--own {own} --address {address} --password secret --wifi-state \"{wifi}\" --state \"{Path.Combine(_dir, "plug.json")}\" " + string.Join(" ", options))
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Recorded before reading output, so Dispose still kills the process if the read below
        // fails.
        _plugs.Add(plug);
        plug.StandardOutput.ReadLine(); // it says where it answers once it does
        return address;
    }

    /// <summary>
    /// Pairs a new household, then returns the list the progress callback fills together with a
    /// deferred run. A test can therefore assert on the steps after awaiting, or hand Run to
    /// Assert.ThrowsAsync. The last constructor argument ignores its input and pauses 100 ms.
    /// </summary>
    private async Task<(List<string> Steps, Func<Task<PlugAdded?>> Run)> SetupAsync(string email, PlugPlan plan)
    {
        var device = await server.LinkedAsync(StandInServer.TempPlaces(), email);
        var steps = new List<string>();
        var setup = new PlugSetup(new ShellyClient(server.Http), new WindowsWifi(), new Api(server.Http, server.Url), device.Token, _ => Task.Delay(100));
        // Each report is stored as "<step> <state>", for example "Join Done"; tests filter out the
        // "Working" entries and compare only the rest.
        return (steps, () => setup.RunAsync(plan, (step, state, _) => steps.Add($"{step} {state}")));
    }

    /// <summary>
    /// The file is parsed again on every access, so each read sees the plug's current state.
    /// </summary>
    private JsonNode PlugState => JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "plug.json")))!;

    [Fact]
    public async Task A_new_plug_is_given_the_wifi_added_and_given_the_script()
    {
        var wifi = Wifi("Home");
        Plug(wifi);
        var (steps, run) = await SetupAsync("newplug@example.com", new PlugPlan(FoundPlug.New("shellyplugsg3-a1"), "Living room", "the TV", "secret"));
        var added = await run();
        // For a new plug, six steps must finish in this exact order, each reported Done.
        Assert.Equal(["Join Done", "Wifi Done", "Back Done", "Find Done", "Add Done", "Script Done"], steps.Where(s => !s.EndsWith("Working")));
        // Setup must leave the laptop joined to the home network again.
        Assert.Equal("Home", JsonNode.Parse(File.ReadAllText(wifi))!["joined"]!.GetValue<string>());
        var plug = PlugState;
        Assert.Equal(added!.Script, plug["scripts"]!["1"]!["code"]!.GetValue<string>());
        Assert.True(plug["scripts"]!["1"]!["running"]!.GetValue<bool>());
        // The script is installed and running, the switch's initial state is off, and the plug's
        // own access point is disabled.
        Assert.Equal("off", plug["switch"]!["initial_state"]!.GetValue<string>());
        Assert.False(plug["ap_enabled"]!.GetValue<bool>());
        // The room name from the plan appears in what the server returns for the household.
        Assert.Contains("\"Living room\"", server.Http.GetStringAsync(server.Url + "/parent/household?email=newplug@example.com").Result);
    }

    [Fact]
    public async Task A_plug_on_the_wifi_is_added_and_given_the_script()
    {
        var host = Plug(Wifi("Home"), "--on-wifi");
        var info = await new ShellyClient(server.Http).InfoAsync(host);
        var (steps, run) = await SetupAsync("oldplug@example.com", new PlugPlan(FoundPlug.OnWifi(info, host, null), "Bedroom", "the console"));
        // A plug already on Wi-Fi starts at Find, skipping the first three steps, and is not
        // reported as replacing another.
        Assert.False((await run())!.Replaced);
        Assert.Equal(["Find Done", "Add Done", "Script Done"], steps.Where(s => !s.EndsWith("Working")));
        Assert.True(PlugState["ap_enabled"]!.GetValue<bool>() == false && PlugState["scripts"]!["1"] is not null);
    }

    [Fact]
    public async Task Setup_stops_with_what_went_wrong_and_its_fix()
    {
        // Local helper that pairs a fresh household per case, so each failure is checked against
        // its own server state.
        async Task<PlugFailure> Fails(string email, PlugPlan plan) => await Assert.ThrowsAsync<PlugFailure>((await SetupAsync(email, plan)).Run);
        var fresh = FoundPlug.New("shellyplugsg3-a1");

        // Nothing is joined at the start, so setup stops at the Join step.
        Plug(Wifi(""));
        Assert.Equal(PlugStep.Join, (await Fails("offline@example.com", new PlugPlan(fresh, "TV", "", "secret"))).Step);

        var wifi = Wifi("Home");
        // The wrong Wi-Fi password fails at the Wifi step, and the laptop still ends up joined to
        // Home afterwards.
        var wrong = await Fails("wrongpass@example.com", new PlugPlan(fresh, "TV", "", "not it"));
        Assert.Equal((PlugStep.Wifi, "The plug didn’t join Home."), (wrong.Step, wrong.What));
        Assert.Equal("Home", JsonNode.Parse(File.ReadAllText(wifi))!["joined"]!.GetValue<string>());

        // A plug started with --auth gets past Find and Add but fails at Script, and the fix tells
        // the parent to turn authentication off.
        var locked = Plug(Wifi("Home"), "--on-wifi", "--auth");
        var info = await new ShellyClient(server.Http).InfoAsync(locked);
        var own = await Fails("auth@example.com", new PlugPlan(FoundPlug.OnWifi(info, locked, null), "TV", ""));
        Assert.Equal(PlugStep.Script, own.Step);
        Assert.Contains("turn Authentication off", own.Fix);

        var host = Plug(Wifi("Home"), "--on-wifi");
        // Built by hand instead of through SetupAsync, because the laptop has to be removed
        // between pairing and running.
        var device = await server.LinkedAsync(StandInServer.TempPlaces(), "unlinked@example.com");
        server.Parent("remove", """{"email":"unlinked@example.com","name":"Sam’s laptop"}""");
        var setup = new PlugSetup(new ShellyClient(server.Http), new WindowsWifi(), new Api(server.Http, server.Url), device.Token, _ => Task.Delay(100));
        var unlinked = await Assert.ThrowsAsync<PlugFailure>(() => setup.RunAsync(new PlugPlan(FoundPlug.OnWifi(info, host, null), "TV", ""), (_, _, _) => { }));
        Assert.Equal((PlugStep.Add, "This laptop isn’t linked to Homework Gate any more."), (unlinked.Step, unlinked.What));
    }

    public void Dispose()
    {
        // Kill can throw InvalidOperationException; it is ignored so the remaining processes are
        // still killed.
        foreach (var plug in _plugs) try { plug.Kill(); } catch (InvalidOperationException) { }
    }
}
