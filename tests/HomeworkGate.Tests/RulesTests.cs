/*
 * Checks the pure functions the jobs rest on, with fixed inputs and no server. Each test feeds a
 * fixed time, folder layout or string and compares the exact output. Now is one fixed instant, and
 * every expiry is an offset from it, so results never depend on the clock. Rules builds a
 * LockRules whose other fields stay the same each time, so only the lock state and the lists vary.
 */
using System.Security.Cryptography;
using System.Text;
using HomeworkGate.Core;

namespace HomeworkGate.Tests;

/// The rules the jobs rest on, one group each.
public sealed class RulesTests
{
    /// <summary>
    /// A fixed UTC instant; expiries below are built from it with AddMinutes.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 10, 18, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Only the lock flag, allow and block lists and app lists vary; "7" is the rules version that
    /// appears in the file headers, and AppLockOn is on.
    /// </summary>
    private static LockRules Rules(bool locked, string[] allow, string[] block, AssistantAllow[]? assistant = null,
        string[]? apps = null, AssistantApp[]? assistantApps = null) =>
        new(locked, "21:00", "homework", allow, block, assistant ?? [], 60, "7", apps, assistantApps, AppLockOn: true);

    [Fact]
    public void Resolver_files_follow_the_lock_and_drop_what_is_blocked_or_expired()
    {
        // The inputs cover capitals with a trailing dot, a name that is both allowed and blocked,
        // and a non-ASCII name. There are three assistant allowances: one already expired and two
        // still running.
        var rules = Rules(true, ["Khanacademy.org.", "tiktok.com", "bücher.de"], ["tiktok.com"],
            [new("gone.example", Now.AddMinutes(-1)), new("chat.example", Now.AddMinutes(10)), new("later.example", Now.AddMinutes(30))]);
        var (allowed, blocked) = ResolverConfig.Files(rules, Now);
        // Names come out lowercased and without the trailing dot, and the blocked name is dropped
        // from allow. The non-ASCII name is in its ASCII-compatible form, the expired assistant
        // entry is gone, and live ones follow the plain allow list. Both files start with the same
        // header.
        Assert.Equal("# Homework Gate: locked, rules 7\nkhanacademy.org\nxn--bcher-kva.de\nchat.example\nlater.example\n", allowed);
        // While locked, the block file starts with the wildcard *.* line before the named blocks;
        // when unlocked that line is absent.
        Assert.Equal("# Homework Gate: locked, rules 7\n*.*\ntiktok.com\n", blocked);
        Assert.DoesNotContain("*.*", ResolverConfig.Files(rules with { Locked = false }, Now).Blocked);
        // NextExpiry gives the soonest expiry still ahead (10 minutes on); an hour later all have
        // passed, so it gives null.
        Assert.Equal(Now.AddMinutes(10), ResolverConfig.NextExpiry(rules, Now));
        Assert.Null(ResolverConfig.NextExpiry(rules, Now.AddHours(1)));
    }

    [Fact]
    public void Resolver_names_are_cleaned_to_what_the_file_enforces()
    {
        // Clean trims, lowercases, drops a trailing dot and removes duplicates while keeping
        // first-seen order. It rejects a leading hyphen, a single-label name, an underscore and a
        // 64-character label, which is over the DNS limit of 63.
        Assert.Equal(["example.com", "a-b.example.org"],
            ResolverConfig.Clean([" Example.COM. ", "example.com", "-bad.com", "localhost", "a-b.example.org", "under_score.com", new string('a', 64) + ".com"]));
    }

    [Fact]
    public void App_lock_plan_allows_windows_the_browsers_and_the_parents_apps_and_blocks_their_encrypted_dns()
    {
        // A made-up Windows layout; Plan sees only the folders and files given here, never the
        // disk.
        var folders = new WindowsFolders(@"C:\Windows", @"C:\Program Files", @"C:\Program Files (x86)", @"C:\ProgramData",
            @"C:\Users\sam\AppData\Local", @"C:\Users\sam\AppData\Roaming");
        // The only files that exist: Plan receives files.Contains as its exists check and
        // Subfolders as its folder lister.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            @"C:\Windows\System32\svchost.exe", @"C:\Program Files\Google\Chrome\Application\chrome.exe",
            @"C:\Program Files (x86)\Microsoft\EdgeWebView\Application\120.0\msedgewebview2.exe",
            @"C:\Users\sam\AppData\Local\Microsoft\Teams\current\Teams.exe", @"C:\Program Files\Zoom\bin\Zoom.exe",
            @"C:\Games\game.exe", @"C:\Program Files\Tool\tool.exe",
        };
        // Lists the immediate subfolders of dir that lead to a known file. For example, C:\Program
        // Files gives its Google, Zoom and Tool subfolders but not Program Files (x86), because
        // that folder name has no backslash right after "Program Files".
        IEnumerable<string> Subfolders(string dir) => files.Where(f => f.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase))
            .Select(f => dir + "\\" + f.Substring(dir.Length + 1).Split('\\')[0]).Distinct();
        // Parent apps are named by folder name, full path and bare file name; the assistant app's
        // allowance ended five minutes before Now.
        var rules = Rules(true, [], [], apps: ["teams", @"C:\Games\game.exe", "tool.exe"], assistantApps: [new("zoom", Now.AddMinutes(-5))]);

        // The program's own executable is passed as a separate list.
        var plan = AppLock.Plan(rules, Now, folders, [@"C:\Program Files\Homework Gate\HomeworkGate.exe"], files.Contains, Subfolders);

        var allowed = plan.Allow.ToDictionary(a => a.Path, a => a.Publishers);
        Assert.True(plan.BlockOutbound);
        // The program itself, System and a browser under Program Files are allowed with no
        // publisher list.
        Assert.Empty(allowed[@"C:\Program Files\Homework Gate\HomeworkGate.exe"]);
        Assert.Empty(allowed["System"]);
        Assert.Empty(allowed[@"C:\Program Files\Google\Chrome\Application\chrome.exe"]);
        Assert.Contains(@"C:\Program Files (x86)\Microsoft\EdgeWebView\Application\120.0\msedgewebview2.exe", allowed.Keys);
        // An app under the user's AppData is allowed only with a publisher requirement attached.
        Assert.Equal(["Microsoft Corporation"], allowed[@"C:\Users\sam\AppData\Local\Microsoft\Teams\current\Teams.exe"]);
        Assert.Contains(@"C:\Program Files\Tool\tool.exe", allowed.Keys);
        Assert.DoesNotContain(@"C:\Games\game.exe", allowed.Keys); // outside the admin folders, with nobody to vouch for it
        Assert.DoesNotContain(@"C:\Program Files\Zoom\bin\Zoom.exe", allowed.Keys); // the allowance has ended
        // DohBlocks must list exactly the two browser programs found, in this order.
        Assert.Equal([@"C:\Program Files (x86)\Microsoft\EdgeWebView\Application\120.0\msedgewebview2.exe",
            @"C:\Program Files\Google\Chrome\Application\chrome.exe"], plan.DohBlocks.Select(b => b.Program));
        // Unlocked, the plan's fingerprint is "free".
        Assert.Equal("free", AppLock.Plan(rules with { Locked = false }, Now, folders, [], files.Contains, Subfolders).Fingerprint);
    }

    [Fact]
    public void Print_lines_name_the_print_and_count_up()
    {
        var jobs = new PrintJobs();
        var start = new DateTime(2026, 12, 10, 18, 0, 0);
        var job = jobs.Sending("a.pdf", start);
        // Elapsed time shows as m:ss, so 5 s gives 0:05.
        Assert.Equal(("Sending your print…", "0:05 · going to your inbox"), PrintJobs.Line(job, start.AddSeconds(5)));
        jobs.Waiting("a.pdf");
        // Once waiting, the first line no longer counts time.
        Assert.Equal("Waiting to send your print", PrintJobs.Line(job, start).First);
        jobs.Sent("a.pdf", new Printed(3, "New assignment", true), start);
        // After Sent the job is reading: at 45 s it says "usually about 15 s", and at 70 s it says
        // it is taking longer.
        Assert.Equal(("Your print: reading it…", "0:45 · usually about 15 s"), PrintJobs.Line(job, start.AddSeconds(45)));
        Assert.Equal("1:10 · taking longer than usual (about 15 s)", PrintJobs.Line(job, start.AddSeconds(70)).Second);
        // A status with a title turns the line into the inbox message, and later times don't
        // change it.
        jobs.Checked(job, new PrintStatus("Essay", false), start.AddSeconds(20));
        Assert.Equal(("“Essay” is in your inbox", "Put it on a day and give it its class there."), PrintJobs.Line(job, start.AddHours(1)));
        var lost = jobs.Sending("b.pdf", start);
        jobs.Sent("b.pdf", new Printed(4, "", true), start);
        // A null status marks the job as unreadable.
        jobs.Checked(lost, null, start);
        Assert.Equal("Your print couldn’t be read", PrintJobs.Line(lost, start).First);
        // Closed clears every job here, the finished one and the failed one alike.
        jobs.Closed();
        Assert.Empty(jobs.All);
    }

    [Fact]
    public void Script_pieces_keep_to_the_size_without_splitting_a_character()
    {
        // 1023 one-byte characters, then é, whose 2 bytes would cross the 1024-byte limit, then a
        // family emoji built from several code points joined by zero-width joiners.
        var text = new string('a', 1023) + "é" + "👩‍👩‍👧" + new string('b', 10);
        var pieces = ShellyClient.Pieces(text);
        Assert.Equal(text, string.Concat(pieces));
        // The first piece stops at 1023 bytes rather than split é, and é starts the next piece
        // together with the whole emoji sequence.
        Assert.Equal(new string('a', 1023), pieces[0]);
        Assert.All(pieces, p => Assert.True(Encoding.UTF8.GetByteCount(p) <= 1024));
        Assert.StartsWith("é👩‍👩‍👧", pieces[1]);
        // Empty text gives no pieces, not one empty piece.
        Assert.Empty(ShellyClient.Pieces(""));
    }

    [Theory]
    [InlineData("shellyplugsg3-a1b2c3", "", "Shelly Plug S")]
    [InlineData("shellyplugus-1", "S4PL-00116US", "Shelly Plug US Gen4")]
    [InlineData("shellyplusplugs-1", "SNPL-00112EU", "Shelly Plus plug")]
    [InlineData("shellyplug-s-1", "SHPLG-S", "Shelly plug")]
    public void A_found_plug_is_named_by_its_kind(string id, string model, string kind) =>
        Assert.Equal(kind, new FoundPlug(id, model, null, "10.0.0.5").Kind);

    [Fact]
    public void The_homework_window_knows_its_own_pages_settings_links_and_mark()
    {
        // Ours matches the scheme and host regardless of case, and rejects another port, http
        // instead of https, and a string with no scheme.
        Assert.True(HomeworkWindow.Ours("https://Panel.example/inbox?x=1", "https://panel.example"));
        Assert.False(HomeworkWindow.Ours("https://panel.example:8443/", "https://panel.example"));
        Assert.False(HomeworkWindow.Ours("http://panel.example/", "https://panel.example"));
        Assert.False(HomeworkWindow.Ours("docs.example/x", "https://panel.example"));
        // Only the microphone privacy page counts as a settings link, matched regardless of case.
        Assert.True(HomeworkWindow.OpensSettings("MS-SETTINGS:privacy-microphone"));
        Assert.False(HomeworkWindow.OpensSettings("ms-settings:privacy-location"));
        var once = HomeworkWindow.UserAgent("Mozilla/5.0", "1.2");
        Assert.Equal("Mozilla/5.0 HomeworkGateWindows/1.2", once);
        // The suffix is added once; a user agent already carrying it comes back unchanged, even
        // with a newer version.
        Assert.Equal(once, HomeworkWindow.UserAgent(once, "1.3"));
    }

    [Theory]
    [InlineData("Deny", "Allow", MicrophoneAccess.Off)]
    [InlineData(" allow ", "Deny", MicrophoneAccess.DesktopAppsOff)]
    [InlineData("Allow", null, MicrophoneAccess.Allowed)]
    [InlineData(null, null, MicrophoneAccess.Unknown)]
    [InlineData("Prompt", "Allow", MicrophoneAccess.Unknown)]
    public void Microphone_access_is_read_from_the_two_switches(string? all, string? apps, MicrophoneAccess expected) =>
        Assert.Equal(expected, Microphone.Read(all, apps));

    [Fact]
    public void Telemetry_settings_let_the_environment_outrank_what_was_baked_in()
    {
        // The baked header is percent-encoded and the baked endpoint ends in a slash.
        var baked = new TelemetryOptions("https://baked.example/", "Authorization=Basic%20abc", "hg", "1.0", "id", "production", "x64");
        Dictionary<string, string?> env = [];
        string? Env(string key) => env.TryGetValue(key, out var value) ? value : null;
        // With no environment, /v1/logs is appended to the baked endpoint and the header is
        // percent-decoded.
        Assert.Equal(("https://baked.example/v1/logs", "Authorization=Basic abc"),
            (Telemetry.Settings(baked, Env)!.LogsEndpoint.ToString(), Telemetry.Settings(baked, Env)!.Headers));
        // The general OTLP endpoint outranks the baked one and still gets /v1/logs appended.
        env["OTEL_EXPORTER_OTLP_ENDPOINT"] = "http://127.0.0.1:4318";
        env["OTEL_EXPORTER_OTLP_HEADERS"] = "a=1";
        Assert.Equal("http://127.0.0.1:4318/v1/logs", Telemetry.Settings(baked, Env)!.LogsEndpoint.ToString());
        // The logs-specific variables outrank both and are used as given, with no path added.
        env["OTEL_EXPORTER_OTLP_LOGS_ENDPOINT"] = "http://127.0.0.1:9999/custom";
        env["OTEL_EXPORTER_OTLP_LOGS_HEADERS"] = "b=2";
        var settings = Telemetry.Settings(baked, Env)!;
        Assert.Equal(("http://127.0.0.1:9999/custom", "b=2"), (settings.LogsEndpoint.ToString(), settings.Headers));
        // A blank baked endpoint with no environment turns telemetry off, giving null.
        Assert.Null(Telemetry.Settings(baked with { Endpoint = " " }, _ => null));
    }

    [Fact]
    public void Log_lines_keep_the_profile_and_account_name_out()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile path is replaced whatever its case.
        Assert.Equal("opened %USERPROFILE%/x.pdf", Places.Redact("opened " + profile.ToUpperInvariant() + "/x.pdf"));
        // The account name is replaced inside a path even when it is uppercased.
        Assert.Equal(@"C:\Users\%USERNAME%\Desktop", Places.Redact(@"C:\Users\" + Environment.UserName.ToUpperInvariant() + @"\Desktop"));
    }

    [Fact]
    public void An_update_matches_only_the_file_with_its_sha256()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "the new build");
        using var sha = SHA256.Create();
        var hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        // Matches accepts the digest in lowercase hex; after one more character is appended, the
        // original digest no longer matches.
        Assert.True(new UpdateOffer("2.0", 5, "http://127.0.0.1/x", hash.ToLowerInvariant()).Matches(file));
        File.AppendAllText(file, "!");
        Assert.False(new UpdateOffer("2.0", 5, "http://127.0.0.1/x", hash).Matches(file));
    }
}
