/*
 * Calls the core's Api, Spool, PrintJobs and ParentSession against the running server process,
 * chained the way the program chains them. Each test makes its own household through LinkedAsync
 * or Parent with a distinct email. Tests sharing the one server fixture therefore don't see each
 * other's households. Clock lets the print test move time forward instead of sleeping.
 */
using HomeworkGate.Core;

namespace HomeworkGate.Tests;

/// The core's jobs against the stand-in server, joined as the program joins them.
public sealed class ServerJobsTests(StandInServer server) : IClassFixture<StandInServer>
{
    /// <summary>
    /// A TimeProvider whose time changes only when a test sets Now.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task Pairing_ends_in_a_saved_device()
    {
        var places = StandInServer.TempPlaces();
        await server.LinkedAsync(places, "pair@example.com");
        // LinkedAsync already saved the device; loading it back must give the child, the
        // assignment flag and the server URL.
        var saved = Device.Load(places)!;
        Assert.Equal("Sam", saved.Child);
        Assert.True(saved.Assigned);
        Assert.Equal(server.Url, saved.Server);
    }

    [Fact]
    public async Task A_parent_code_pairs_the_laptop_and_a_wrong_one_is_refused()
    {
        server.Parent("household", """{"email":"code@example.com","parent_code":"1357","child":"Ada"}""");
        var api = new Api(server.Http, server.Url);
        var begun = await api.StartPairingAsync("Ada’s laptop");
        // Posts the parent code straight to the pairing endpoint with the poll id from
        // StartPairingAsync.
        async Task<HttpResponseMessage> Post(string code) => await server.Http.PostAsync(server.Url + "/api/devices/pair/parent-code",
            System.Net.Http.Json.JsonContent.Create(new { poll = begun.Poll, email = "code@example.com", parentCode = code }));
        // A wrong code is refused with 403 and the poll stays waiting; the right code links it.
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await Post("0000")).StatusCode);
        Assert.Equal("waiting", (await api.PollAsync(begun.Poll)).Status);
        Assert.True((await Post("1357")).IsSuccessStatusCode);
        Assert.Equal("linked", (await api.PollAsync(begun.Poll)).Status);
    }

    [Fact]
    public async Task A_printed_pdf_is_collected_sent_and_followed_until_it_is_in_the_inbox()
    {
        var places = StandInServer.TempPlaces();
        var device = await server.LinkedAsync(places, "print@example.com");
        places.Ensure();
        File.WriteAllText(Path.Combine(places.Printed, "job.pdf"), "%PDF-1.4\n1 0 obj << /Title (Fractions sheet) >> endobj\n%%EOF\n");
        File.WriteAllText(Path.Combine(places.Printed, "broken.pdf"), "not a pdf at all");
        var clock = new Clock();
        var spool = new Spool(places, clock);
        // Files written just now aren't collected; two seconds later both are, the broken one
        // included.
        Assert.Empty(spool.Collect());
        clock.Now += TimeSpan.FromSeconds(2);
        Assert.Equal(2, spool.Collect().Count);

        var api = new Api(server.Http, device.Server);
        var jobs = new PrintJobs();
        // Each file is sent, marked sent in the spool, then recorded with the server's reply, so
        // nothing stays pending.
        foreach (var file in spool.Pending())
        {
            jobs.Sending(file, DateTime.UtcNow);
            var printed = await api.PrintAsync(device.Token, file);
            Spool.Sent(file);
            jobs.Sent(file, printed, DateTime.UtcNow);
        }
        Assert.Empty(spool.Pending());
        Assert.All(jobs.All, j => Assert.Equal(PrintStep.Reading, j.Step));
        // Asks the server up to 60 times, 250 ms apart, until no job is still reading, passing
        // each status to Checked.
        for (var tries = 0; tries < 60 && jobs.Reading.Any(); tries++)
        {
            await Task.Delay(250);
            foreach (var job in jobs.Reading.ToList()) jobs.Checked(job, await api.PrintStatusAsync(device.Token, job.Id!.Value), DateTime.UtcNow);
        }
        var good = jobs.All.Single(j => j.File.EndsWith("job.pdf"));
        Assert.Equal(PrintStep.Ready, good.Step);
        Assert.Equal("“Fractions sheet” is in your inbox", PrintJobs.Line(good, DateTime.UtcNow).First);
        // The file that isn't a PDF ends up Failed.
        Assert.Equal(PrintStep.Failed, jobs.All.Single(j => j.File.EndsWith("broken.pdf")).Step);
    }

    [Fact]
    public async Task The_parent_code_is_checked_by_the_server()
    {
        var places = StandInServer.TempPlaces();
        var device = await server.LinkedAsync(places, "parent@example.com", parentCode: "9999");
        // The right code returns session data for that parent. A wrong code throws
        // ParentCodeRefused with "wrong", and a household with an empty parent code gives
        // "no_code".
        var session = ParentSession.From((await server.Http.ParentCodeAsync(device.Server, device.Token, "9999"))!);
        Assert.True(session!.Active());
        Assert.Equal("parent@example.com", session.Parent);
        Assert.Equal("wrong", (await Assert.ThrowsAsync<ParentCodeRefused>(() => server.Http.ParentCodeAsync(device.Server, device.Token, "1111"))).Why);

        var none = await server.LinkedAsync(StandInServer.TempPlaces(), "nocode@example.com", parentCode: "");
        Assert.Equal("no_code", (await Assert.ThrowsAsync<ParentCodeRefused>(() => server.Http.ParentCodeAsync(none.Server, none.Token, "1234"))).Why);
    }

    [Fact]
    public async Task A_check_in_after_the_laptop_was_removed_is_refused_as_unlinked()
    {
        var device = await server.LinkedAsync(StandInServer.TempPlaces(), "gone@example.com");
        var api = new Api(server.Http, device.Server);
        // Check-in succeeds while linked. After the parent removes the laptop, the same call
        // throws PrintRefused with Unlinked set.
        Assert.False((await api.CheckInAsync(device.Token, null, new AppInfo("1.0", 0))).Locked);
        server.Parent("remove", """{"email":"gone@example.com","name":"Sam’s laptop"}""");
        var refused = await Assert.ThrowsAsync<PrintRefused>(() => api.CheckInAsync(device.Token, null, new AppInfo("1.0", 0)));
        Assert.True(refused.Unlinked);
    }
}
