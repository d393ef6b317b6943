using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Core = HomeworkGate.Core;

namespace HomeworkGate;

/// <summary>
/// Keeps the agent current: it asks the site what is newest and takes it only if the file's hash matches what the
/// site names and it is signed by the same publisher as the build installed now. An unsigned build names no
/// publisher, so it does not update itself: a developer's machine is not a school laptop.
/// </summary>
static class Updater
{
    /// <summary>The scheduled task that runs the update check.</summary>
    public const string TaskName = "Homework Gate update";

    /// <summary>What is running now: the number compared against the installed record to know an update has happened.</summary>
    public static readonly Core.AppInfo Me = Core.AppInfo.Of(typeof(Updater).Assembly);

    /// <summary>
    /// Downloads are kept in their own folder under the install folder, and each is deleted once
    /// installed or refused.
    /// </summary>
    private static string Dir => Path.Combine(Installer.InstallDir, "updates");
    /// <summary>
    /// The installed copy is moved here rather than overwritten, so it can be put back if copying
    /// the new build fails.
    /// </summary>
    private static string Previous => Installer.InstalledExe + ".old";

    /// <summary>What is installed: a separate file, because the copy on the disk is what is about to change.</summary>
    public static string InstalledFile => Path.Combine(Installer.InstallDir, "installed.json");

    public static async Task<int> RunAsync(Core.Places places)
    {
        var device = Core.Device.Load(places);
        // With no linked device or no installed copy there is nothing to update. The run still
        // returns 0 so the scheduled task doesn't record a failure.
        if (device is null || !File.Exists(Installer.InstalledExe)) return 0;

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        Core.UpdateOffer? offer;
        // A device that is no longer linked ends the run quietly. Network and parse errors are
        // only logged, because the task tries again in fifteen minutes.
        try { offer = await new Core.Api(http, device.Server).UpdateAsync(device.Token, Me); }
        catch (Core.PrintRefused by) when (by.Unlinked) { return 0; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        { places.Log("update: couldn't ask the server: " + e.Message, LogLevel.Warning); return 0; }
        if (offer is null) return 0;

        // Taken from the installed copy before anything is downloaded; the download must name this
        // same publisher.
        var publisher = Signature.Publisher(Installer.InstalledExe);
        if (publisher is null)
        {
            // An unsigned build has nobody to compare the signature against, and this laptop is not a place to find out.
            places.Log($"update: {offer.Version} ({offer.Build}) is out, but this build isn't signed, so it doesn't update itself",
                LogLevel.Information);
            return 0;
        }

        places.Log($"update: {Me.Version} ({Me.Build}) to {offer.Version} ({offer.Build}), downloading",
            LogLevel.Information);
        Directory.CreateDirectory(Dir);
        var downloaded = Path.Combine(Dir, $"HomeworkGate-{offer.Build}.exe");
        try
        {
            // The streams close before the hash is checked, so the hash is taken over the complete
            // written file.
            using (var from = await http.GetStreamAsync(offer.Url))
            using (var to = File.Create(downloaded))
                await from.CopyToAsync(to);

            if (!offer.Matches(downloaded)) return Refuse(places, downloaded, $"update: {offer.Build} doesn't match the feed's SHA-256; not installed");
            // A valid signature isn't enough on its own: the publisher must also equal the
            // installed build's.
            if (!Signature.Trusted(downloaded) || Signature.Publisher(downloaded) != publisher)
                return Refuse(places, downloaded, $"update: {offer.Build} isn't signed by {publisher}; not installed");

            // A failed delete is ignored, since the move below overwrites the old copy anyway.
            try { File.Delete(Previous); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            File.Move(Installer.InstalledExe, Previous, overwrite: true);
            // Copied rather than moved, so the download is still there if the copy fails partway.
            try { File.Copy(downloaded, Installer.InstalledExe); }
            catch
            {
                // The original error is then rethrown, so an IO failure is logged and the run
                // returns 1.
                File.Move(Previous, Installer.InstalledExe);   // put it back before anything tries to run "a" copy
                throw;
            }
            File.Delete(downloaded);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            places.Log($"update: {offer.Build} failed: {e.Message}", LogLevel.Error);
            // Cleanup after a failure ignores any error of its own.
            try { File.Delete(downloaded); } catch (Exception) { }
            return 1;
        }

        // The new build finishes the update: the printer, the lock service, and its record.
        using var after = Process.Start(new ProcessStartInfo(Installer.InstalledExe, "--after-update")
            { UseShellExecute = false, CreateNoWindow = true })!;
        // Waits at most 3 minutes (180000 ms). On a timeout there is no exit code, so -1 is
        // logged.
        if (!after.WaitForExit(180000) || after.ExitCode != 0)
            places.Log($"update: {offer.Build} is in place but didn't finish setting up (exit {(after.HasExited ? after.ExitCode : -1)})",
                LogLevel.Error);
        // Still 0: the new build is in place even if its own setup failed.
        return 0;
    }

    /// <summary>
    /// Logs the reason, deletes the rejected file ignoring errors, and returns 1.
    /// </summary>
    private static int Refuse(Core.Places places, string file, string why)
    {
        places.Log(why, LogLevel.Error);
        try { File.Delete(file); } catch (Exception) { }
        return 1;
    }

    /// <summary>
    /// What the newly installed build does when an update has just put it in place: finish what the installer would
    /// have done, and remember what is there now so the tray notices the next run and moves into it.
    /// </summary>
    public static async Task<int> AfterUpdateAsync(Core.Places places)
    {
        try
        {
            await Installer.RefreshPrinterAsync(places);
            Installer.RestartLockService();
            Installer.RegisterInstalled();
            // The record is written last, only after the printer, the lock service and
            // registration have all succeeded, so the tray never moves into a half-set-up build.
            File.WriteAllText(InstalledFile, JsonSerializer.Serialize(Me));
            places.Log($"update: now {Me.Version} ({Me.Build})", LogLevel.Information);
            return 0;
        }
        catch (Exception e)
        {
            places.Log($"update: finishing {Me.Build} failed: {e.Message}", LogLevel.Error);
            return 1;
        }
    }

    /// <summary>Whether a long-lived tray has been replaced underneath it by an update it hasn't lived through.</summary>
    public static bool NewerInstalled()
    {
        try
        {
            var installed = JsonSerializer.Deserialize<Core.AppInfo>(File.ReadAllText(InstalledFile));
            // Only a strictly higher build counts. A missing, unreadable or empty record means the
            // tray keeps running.
            return installed is not null && installed.Build > Me.Build;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Writes this build's record and schedules the task that runs `HomeworkGate --update` from here on.
    /// </summary>
    public static void Schedule()
    {
        // Records the build being scheduled, so a tray started from it doesn't treat it as newer
        // than itself.
        File.WriteAllText(InstalledFile, JsonSerializer.Serialize(Me));
        var xml = Path.Combine(Path.GetTempPath(), "homework-gate-update.xml");
        // Written as UTF-16 to match the declared encoding; `$$` keeps single braces literal. It
        // runs as SYSTEM, 2 minutes after boot and every 15 minutes. IgnoreNew stops checks from
        // overlapping, and the 30-minute limit leaves room for the 10-minute download timeout.
        File.WriteAllText(xml, $$"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo><Description>Keeps Homework Gate current.</Description></RegistrationInfo>
              <Triggers>
                <BootTrigger><Enabled>true</Enabled><Delay>PT2M</Delay></BootTrigger>
                <TimeTrigger><StartBoundary>2026-01-01T00:00:00</StartBoundary><Enabled>true</Enabled>
                  <Repetition><Interval>PT15M</Interval></Repetition></TimeTrigger>
              </Triggers>
              <Principals><Principal id="system"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <StartWhenAvailable>true</StartWhenAvailable>
                <RunOnlyIfNetworkAvailable>true</RunOnlyIfNetworkAvailable>
                <ExecutionTimeLimit>PT30M</ExecutionTimeLimit>
              </Settings>
              <Actions Context="system"><Exec><Command>"{{Installer.InstalledExe}}"</Command><Arguments>--update</Arguments></Exec></Actions>
            </Task>
            """, Encoding.Unicode);
        // /f replaces an existing task of the same name. The temporary XML is deleted even if
        // schtasks fails.
        try { Installer.Run("schtasks.exe", $"/create /tn \"{TaskName}\" /xml \"{xml}\" /f"); }
        finally { File.Delete(xml); }
    }

    public static void Unschedule() => Installer.Run("schtasks.exe", $"/delete /tn \"{TaskName}\" /f", false);
}
