/*
 * Exercises SetupForm, ParentCodeForm and TrayContext without showing them. The tests reach
 * private fields and async methods through reflection and check labels, saved files and the log.
 * All reflection and polling goes through the Field, Call and Until helpers. A renamed private
 * member makes GetField or GetMethod return null, and the test then fails with a
 * NullReferenceException. The tests change HG_SERVER and a registry key shared by the whole
 * process. The "program" collection keeps these tests from running in parallel with others in that
 * collection.
 */
using System.Reflection;
using HomeworkGate.Core;
using System.Windows.Forms;
using Microsoft.Win32;

namespace HomeworkGate.Tests;

/// The program's own classes doing their jobs against the stand-in server, under Mono and Xvfb.
[Collection("program")]
public sealed class ProgramJobsTests : IClassFixture<StandInServer>
{
    private readonly StandInServer server;

    public ProgramJobsTests(StandInServer server)
    {
        this.server = server;
        // No message loop runs here, so the forms' awaits go on without one.
        WindowsFormsSynchronizationContext.AutoInstall = false;
    }

    /// <summary>
    /// Only private instance members are matched; public or static members are not found with these
    /// flags.
    /// </summary>
    private const BindingFlags Inside = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Reads a private field and casts it to T; a missing field or a wrong type throws.
    /// </summary>
    private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Inside)!.GetValue(o)!;

    /// <summary>
    /// Invokes a private instance method and casts its return value to Task, so it only suits
    /// methods returning a Task.
    /// </summary>
    private static Task Call(object o, string name, params object[] args) => (Task)o.GetType().GetMethod(name, Inside)!.Invoke(o, args)!;

    /// <summary>
    /// Checks every 100 ms, up to seconds*10 times (300 checks over about 30 s by default). It then
    /// asserts once more, so a timeout shows as a failed assertion.
    /// </summary>
    private static async Task Until(Func<bool> done, int seconds = 30)
    {
        for (var waited = 0; !done() && waited < seconds * 10; waited++) await Task.Delay(100);
        Assert.True(done());
    }

    [Fact]
    public async Task Setup_shows_a_code_and_saves_the_device_once_a_parent_adds_it()
    {
        Environment.SetEnvironmentVariable("HG_SERVER", server.Url);
        server.Parent("household", """{"email":"setup@example.com","parent_code":"1111","child":"Noor"}""");
        var places = StandInServer.TempPlaces();
        using var setup = new SetupForm(places, "Noor’s laptop");
        // The wait starts without being awaited, so the test can read the pair code meanwhile and
        // have the parent add it; false is the method's single argument.
        var waiting = (Task<Device?>)setup.GetType().GetMethod("WaitForParentAsync", Inside)!.Invoke(setup, [false])!;
        // The code field stays empty until the server has handed out a code.
        await Until(() => Field<string>(setup, "_pairCode").Length > 0);
        server.Parent("add", $$"""{"email":"setup@example.com","code":"{{Field<string>(setup, "_pairCode")}}"}""");
        var device = await waiting;
        Assert.Equal("Noor", device!.Child);
        // Device compares by value, so this shows setup saved exactly what it returned.
        Assert.Equal(device, Device.Load(places));
    }

    [Fact]
    public async Task Setup_carries_on_when_the_server_is_too_slow()
    {
        var slow = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); // takes the call, never answers
        slow.Start();
        // Both HG_SERVER and the saved device point at the silent listener, so every call setup
        // makes hangs until the timeout set below.
        Environment.SetEnvironmentVariable("HG_SERVER", "http://" + slow.LocalEndpoint);
        var places = StandInServer.TempPlaces();
        new Device("http://" + slow.LocalEndpoint, "token", "Sam", "Sam’s laptop", "").Save(places);
        using var setup = new SetupForm(places, "Sam’s laptop");
        // Shortens the form's HttpClient timeout to one second, so each hanging call ends quickly.
        Field<HttpClient>(setup, "_http").Timeout = TimeSpan.FromSeconds(1);
        // A laptop linked before goes back to who is setting it up; pairing says that it stopped.
        Assert.Null(await (Task<Device?>)setup.GetType().GetMethod("StillLinkedAsync", Inside)!.Invoke(setup, [])!);
        // Pairing against the silent listener must end in a status starting with "Setup stopped"
        // rather than hanging.
        await Call(setup, "PairAsync", false);
        Assert.StartsWith("Setup stopped", Field<Label>(setup, "_status").Text);
        slow.Stop();
    }

    [Fact]
    public async Task The_parent_code_form_lets_a_parent_through_and_says_why_it_does_not()
    {
        var places = StandInServer.TempPlaces();
        var device = await server.LinkedAsync(places, "gate@example.com", parentCode: "4242");
        // ParentCodeForm's constructor is non-public, so it is created through Activator with the
        // same binding flags.
        using var form = (ParentCodeForm)Activator.CreateInstance(typeof(ParentCodeForm), Inside, null, [places, device, "remove Homework Gate", false], null)!;
        Field<TextBox>(form, "_code").Text = "1234";
        await Call(form, "CheckAsync");
        // A wrong code leaves the form open and explains the refusal; the right code closes it
        // with OK.
        Assert.Equal("That’s not the parent code.", Field<Label>(form, "_said").Text);
        Field<TextBox>(form, "_code").Text = "4242";
        await Call(form, "CheckAsync");
        Assert.Equal(DialogResult.OK, form.DialogResult);

        // A page where the answer should be, as a captive portal gives.
        using var misled = (ParentCodeForm)Activator.CreateInstance(typeof(ParentCodeForm), Inside, null, [places, device with { Server = server.Url + "/inbox?" }, "remove Homework Gate", false], null)!;
        Field<TextBox>(misled, "_code").Text = "4242";
        // The form must report that it couldn't reach the server, not that the code was wrong.
        await Call(misled, "CheckAsync");
        Assert.StartsWith("Couldn’t reach Homework Gate", Field<Label>(misled, "_said").Text);
    }

    [Fact]
    public async Task The_tray_sends_what_is_printed_follows_it_and_notices_an_unlinked_laptop()
    {
        var places = StandInServer.TempPlaces();
        await server.LinkedAsync(places, "tray@example.com");
        // The folders are created before the PDF is written into Printed.
        places.Ensure();
        using var tray = new TrayContext(places);
        File.WriteAllText(Path.Combine(places.Printed, "job.pdf"), "%PDF-1.4\n1 0 obj << /Title (Book report) >> endobj\n%%EOF\n");
        var jobs = Field<PrintJobs>(tray, "_jobs");
        // The tray is driven by calling its tick directly, up to 80 times 250 ms apart (about 20
        // s), until a job reaches Ready.
        for (var tries = 0; tries < 80 && !jobs.All.Any(j => j.Step == PrintStep.Ready); tries++)
        {
            await Call(tray, "TickAsync");
            await Task.Delay(250);
        }
        // The line uses the title read from the PDF.
        Assert.Equal("“Book report” is in your inbox", PrintJobs.Line(jobs.All.Single(), DateTime.UtcNow).First);

        server.Parent("remove", """{"email":"tray@example.com","name":"Sam’s laptop"}""");
        // The minimum value makes the next tick check in at once, and that check-in finds the
        // laptop removed.
        tray.GetType().GetField("_checkInAt", Inside)!.SetValue(tray, DateTime.MinValue);
        await Call(tray, "TickAsync");
        await Until(() => Field<NotifyIcon>(tray, "_icon").Text == "Homework Gate: not linked");
    }

    [Fact]
    public async Task Tonights_list_opens_signed_in_where_there_is_no_web_view()
    {
        var places = StandInServer.TempPlaces();
        await server.LinkedAsync(places, "list@example.com");
        using var tray = new TrayContext(places);
        // Open is called with an empty argument; the log must then show the browser fallback and a
        // signed-in open.
        tray.GetType().GetMethod("Open", Inside)!.Invoke(tray, [""]);
        await Until(() => File.ReadAllText(places.LogFile).Contains("homework: opened signed in"));
        Assert.Contains("no web view on this laptop, opening the browser", File.ReadAllText(places.LogFile));
    }

    [Fact]
    public void Microphone_access_is_read_and_logged()
    {
        // Deny is written before the tray is built, since the tray logs microphone access in its
        // constructor. The finally block removes the key so later tests find no value.
        using (var key = Registry.CurrentUser.CreateSubKey(Core.Microphone.Key)!) key.SetValue("Value", "Deny");
        try
        {
            var places = StandInServer.TempPlaces();
            using var tray = new TrayContext(places);
            Assert.Contains("[warning] voice: windows microphone access Off", File.ReadAllText(places.LogFile));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(Core.Microphone.Key, throwOnMissingSubKey: false); }
    }
}
