using System.Text.Json.Nodes;
using HomeworkGate.Core;
using Microsoft.Extensions.Logging;

namespace HomeworkGate.Tests;

/// Updates, the uninstall's call to the server, and telemetry.
[Collection("program")]
public sealed class UpdatesTests(StandInServer server) : IClassFixture<StandInServer>
{
    [Fact]
    public async Task An_update_is_asked_for_and_an_unsigned_build_does_not_take_it()
    {
        var places = StandInServer.TempPlaces();
        await server.LinkedAsync(places, "update@example.com");
        Directory.CreateDirectory(Installer.InstallDir);
        // The installed program is plain text, so it has no signature for the updater to find.
        File.WriteAllText(Installer.InstalledExe, "this build, unsigned");

        Assert.Equal(0, await Updater.RunAsync(places));
        Assert.False(File.Exists(places.LogFile)); // nothing offered, nothing to say

        var build = Path.GetTempFileName();
        File.WriteAllText(build, "a newer build");
        // The $$ raw string makes only double braces interpolate, which keeps the JSON's single
        // braces literal; the offered file is a local temp path.
        server.Parent("offer", $$"""{"version":"1.1.0","build":7,"file":"{{build}}"}""");
        Assert.Equal(0, await Updater.RunAsync(places));
        Assert.Contains("update: 1.1.0 (7) is out, but this build isn't signed, so it doesn't update itself", File.ReadAllText(places.LogFile));
    }

    [Fact]
    public async Task A_removed_laptop_is_unlinked_on_the_server()
    {
        var device = await server.LinkedAsync(StandInServer.TempPlaces(), "removed@example.com");
        var api = new Api(server.Http, device.Server);
        await api.RemovedAsync(device.Token);
        // Once the device is marked removed, fetching config must fail with the unlinked flag set.
        Assert.True((await Assert.ThrowsAsync<PrintRefused>(() => api.ConfigAsync(device.Token))).Unlinked);
        Assert.Empty(JsonNode.Parse(await server.Http.GetStringAsync(server.Url + "/parent/household?email=removed@example.com"))!["devices"]!.AsArray());
    }

    [Fact]
    public async Task Log_lines_are_shipped_with_the_install_id()
    {
        var options = new TelemetryOptions("", "", "homework-gate-windows", "1.0", "install-1234", "development", "arm64");
        using (var logs = Telemetry.Start(options, env: name => name == "OTEL_EXPORTER_OTLP_ENDPOINT" ? server.Url : null)!)
        {
            var places = StandInServer.TempPlaces();
            places.Logger = logs.CreateLogger("homework-gate");
            places.Log("print: sent a page");
        }
        // This read happens after the using block has disposed the logger factory.
        var sent = await server.Http.GetStringAsync(server.Url + "/v1/logs");
        Assert.Contains("install-1234", sent);
        Assert.Contains("print: sent a page", sent);
        // With no endpoint in the environment, Start returns null instead of a factory.
        Assert.Null(Telemetry.Start(options, env: _ => null));
    }
}
