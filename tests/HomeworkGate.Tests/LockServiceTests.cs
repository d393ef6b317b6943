/*
 * Drives LockService passes and Firewall.Apply against the StandInServer fixture and a Python
 * script linked on PATH as sc.exe, powershell.exe and icacls. That script records what it was
 * asked in windows.json, which the Windows property reads back for the assertions. The class
 * shares the xUnit collection "program", so its tests don't run in parallel with the others in it.
 * This matters because PATH, the environment and Firewall's remembered plan are process-wide. The
 * constructor rebuilds this setup and frees the firewall before every test.
 */
using System.Text.Json.Nodes;
using HomeworkGate.Core;

namespace HomeworkGate.Tests;

/// The lock service and the firewall, with Windows' programs and the resolver played by the stand-ins.
[Collection("program")]
public sealed class LockServiceTests : IClassFixture<StandInServer>
{
    private readonly StandInServer server;
    /// <summary>
    /// A fresh folder per test instance, holding the links and windows.json.
    /// </summary>
    private readonly string _windows = Directory.CreateDirectory(StandInServer.TempPlaces().Root).FullName;

    public LockServiceTests(StandInServer server)
    {
        this.server = server;
        // Windows' programs on PATH, and the resolver's program where setup puts it, as stubs/run does.
        foreach (var program in new[] { "sc.exe", "powershell.exe", "icacls" })
            Shell("ln", $"-sf \"{Path.Combine(StandInServer.Repo, "stubs", "windows", "windows.py")}\" \"{Path.Combine(_windows, program)}\"");
        // The ':' separator is Unix's. Putting the folder first makes these links win over any
        // other program of the same name.
        Environment.SetEnvironmentVariable("PATH", _windows + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The same folder Windows reads windows.json from.
        Environment.SetEnvironmentVariable("HG_STUBS_STATE", _windows);
        Directory.CreateDirectory(LocalFilter.Dir);
        // programs.py is copied to where LocalFilter.Program expects the resolver, then made
        // executable.
        File.Copy(Path.Combine(StandInServer.Repo, "stubs", "programs", "programs.py"), LocalFilter.Program, overwrite: true);
        Shell("chmod", $"+x \"{LocalFilter.Program}\"");
        // Resets outbound to Allow and sets the remembered plan to "free", so a plan left from an
        // earlier test can't make Apply return false.
        Firewall.Free();
    }

    /// <summary>
    /// Waits for each command so the links and permissions exist before the next step.
    /// </summary>
    private static void Shell(string program, string args) => System.Diagnostics.Process.Start(program, args)!.WaitForExit();

    private JsonNode Windows => JsonNode.Parse(File.ReadAllText(Path.Combine(_windows, "windows.json")))!;

    [Fact]
    public async Task A_pass_checks_in_writes_the_name_files_saves_the_rules_and_reports()
    {
        // Saved into LocalFilter.Dir, the folder PassAsync loads the device from.
        var device = await server.LinkedAsync(new Places(LocalFilter.Dir), "lock@example.com");
        var ends = DateTimeOffset.UtcNow.AddSeconds(30);
        server.Parent("lock", $$"""{"email":"lock@example.com","locked":true,"why":"homework","allow":["khanacademy.org"],"block":["tiktok.com"],"app_lock":true,"assistant_allow":[{"domain":"chatgpt.com","until":"{{ends:O}}"}]}""");
        var service = new LockService(StandInServer.TempPlaces());

        // Two passes: the first check-in sends the "starting" report, and the second sends the
        // report the first pass built. That is why the household page shows "locked: homework".
        await service.PassAsync(DateTimeOffset.UtcNow);
        var wait = await service.PassAsync(DateTimeOffset.UtcNow);

        // The allowance ends 30 seconds on, so the wait is at most 31 seconds plus slack for
        // elapsed time, not the minute-long check-again interval.
        Assert.InRange(wait.TotalSeconds, 1, 32); // it wakes when the allowance ends, not a minute later
        // The allow list comes first, then the assistant domain while its allowance lasts.
        Assert.Equal("# Homework Gate: locked, rules 1\nkhanacademy.org\nchatgpt.com\n", File.ReadAllText(Path.Combine(LocalFilter.Dir, ResolverConfig.AllowedFile)));
        Assert.Equal("# Homework Gate: locked, rules 1\n*.*\ntiktok.com\n", File.ReadAllText(Path.Combine(LocalFilter.Dir, ResolverConfig.BlockedFile)));
        Assert.Equal("1", LockRules.Load(LocalFilter.RulesFile)!.Version);
        Assert.Equal("Block", Windows["firewall"]!["outbound"]!.GetValue<string>());
        var report = JsonNode.Parse(await server.Http.GetStringAsync(server.Url + "/parent/household?email=lock@example.com"))!["devices"]![0]!["report"]!;
        Assert.Equal((true, "1", "locked: homework"), (report["locked"]!.GetValue<bool>(), report["version"]!.GetValue<string>(), report["detail"]!.GetValue<string>()));
    }

    [Fact]
    public async Task Without_the_server_a_pass_runs_on_the_saved_rules()
    {
        // The token "gone" and this loopback server make the check-in fail, so the pass falls back
        // to the rules saved next.
        new Device("http://" + StandInServer.Loopback(), "gone", "Sam", "Sam’s laptop", null!).Save(new Places(LocalFilter.Dir));
        new LockRules(true, "21:00", "homework", ["wikipedia.org"], [], [], 60, "9").Save(LocalFilter.RulesFile);

        // No expiry in these rules, so the wait is Max(5, 60) = 60 seconds.
        Assert.Equal(60, (await new LockService(StandInServer.TempPlaces()).PassAsync(DateTimeOffset.UtcNow)).TotalSeconds);

        Assert.Equal("# Homework Gate: locked, rules 9\nwikipedia.org\n", File.ReadAllText(Path.Combine(LocalFilter.Dir, ResolverConfig.AllowedFile)));
        Assert.StartsWith("# Homework Gate: locked, rules 9\n*.*\n", File.ReadAllText(Path.Combine(LocalFilter.Dir, ResolverConfig.BlockedFile)));
    }

    [Fact]
    public void The_firewall_applies_a_plan_once_and_lets_out_only_what_is_vouched_for()
    {
        // A plain temp file has no signature, so the entry that requires a publisher gets no rule.
        var unsigned = Path.GetTempFileName();
        var plan = new FirewallPlan(true,
            [new AllowedProgram("System", "Windows", []), new AllowedProgram(unsigned, "teams (parent's list)", ["Microsoft Corporation"]),
             new AllowedProgram(@"C:\Program Files\Google\Chrome\Application\chrome.exe", "chrome (browser)", [])],
            [new DohBlock(@"C:\Program Files\Google\Chrome\Application\chrome.exe", AppLock.DohAddresses)]);

        Assert.True(Firewall.Apply(plan));
        // Only the entries without a required publisher get allow rules, followed by the DNS block
        // rule.
        Assert.Equal(["Homework Gate: Windows", "Homework Gate: chrome (browser)", "Homework Gate: no encrypted DNS for chrome.exe"],
            Windows["firewall"]!["rules"]!.AsArray().Select(r => r!.GetValue<string>()));
        Assert.Equal("Block", Windows["firewall"]!["outbound"]!.GetValue<string>());
        // A copied Allow list gives the same fingerprint, so Apply reports that nothing changed.
        Assert.False(Firewall.Apply(plan with { Allow = [.. plan.Allow] }));

        // A plan that doesn't block outbound goes through Free, which sets outbound back to Allow.
        Assert.True(Firewall.Apply(new FirewallPlan(false, [], [])));
        Assert.Equal("Allow", Windows["firewall"]!["outbound"]!.GetValue<string>());
    }
}
