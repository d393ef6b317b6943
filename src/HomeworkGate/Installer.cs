using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using HomeworkGate.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace HomeworkGate;

/// <summary>What the software needs on this computer — the printer, the browser's DNS setting, the
/// outside list — and what goes back on an uninstall.</summary>
internal static class Installer
{
    public const string PrinterName = "Homework Gate";
    private const string ServiceName = "HomeworkGatePrinter";
    public const string LockServiceName = "HomeworkGateLock";
    private const string PrinterUrl = "http://127.0.0.1:8631";
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "HomeworkGate";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\HomeworkGate";
    private const string NextDnsVersion = "1.47.3";

    /// <summary>Where the printer's program lives: a <c>printer</c> folder beside the installed app.</summary>
    private static string PrinterDir => Path.Combine(InstallDir, "printer");
    private static string PrinterExe => Path.Combine(PrinterDir, "HomeworkGatePrinter.exe");

    /// <summary>The printer's program, for the service command line and removals.</summary>
    public static string PrinterProgram => PrinterExe;
    private static string StartMenuShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), PrinterName + ".lnk");

    /// <summary>What the installer puts beside the app, beside the printer, and in the menu.</summary>
    public static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), PrinterName);
    public static string InstalledExe => Path.Combine(InstallDir, "HomeworkGate.exe");

    /// <summary>Where the NextDNS client is kept.</summary>
    private static string NextDnsExe => Path.Combine(InstallDir, "nextdns", @"nextdns.exe");

    /// <summary>The folders for everything HomeworkGate keeps under the machine — what's printed, the
    /// log — where SYSTEM and people both write; one grant covers everything kept under the root.</summary>
    public static void PrepareFolders(Places places)
    {
        places.Ensure();
        // (OI)(CI): the printer reports as SYSTEM while signed-in users print — files under the tree can
        // arrive as SYSTEM, and the running user must still be able to read them. Inherited down the tree.
        Run("icacls", $"\"{places.Root}\" /grant *S-1-5-32-545:(OI)(CI)M /T /Q", check: true);
    }

    /// <summary>The printer: unpacked into <c>printer\</c> beside the app, and from there a Windows
    /// service (one small program, HTTP to the queue and the printer, nothing else), then the one
    /// printer it answers for.</summary>
    public static async Task InstallPrinterAsync(Places places, HttpClient http)
    {
        Directory.CreateDirectory(PrinterDir);
        // A file is locked while its program runs, and this runs while the printer may be running (a
        // reinstall). Stop first; then extract until the write gets through.
        await StopPrinterAsync();
        // Only the exe gets retries, since it is the file a running or just-stopped service holds.
        // The text files are written once.
        await RetryAsync(() => Extract("printer.exe", PrinterExe));
        Extract("printer-LICENSE.txt", Path.Combine(PrinterDir, "LICENSE.txt"));
        Extract("printer-THIRD-PARTY-NOTICES.txt", Path.Combine(PrinterDir, "THIRD-PARTY-NOTICES.txt"));
        // The path goes into a JSON string, so each backslash is doubled: C:\Data becomes
        // C:\\Data.
        var jobs = places.Printed.Replace("\\", @"\\");
        File.WriteAllText(Path.Combine(PrinterDir, "appsettings.json"), $$"""
            {
              "Logging": { "LogLevel": { "Default": "Warning" } },
              "Kestrel": { "Endpoints": { "Http": { "Url": "{{PrinterUrl}}" } } },
              "Printer": {
                "Name": "HomeworkGate", "DnsSdName": "Homework Gate", "Discovery": false, "JobsPath": "{{jobs}}",
                "Location": "This computer", "Manufacturer": "Homework Gate", "Model": "Homework Gate",
                "MakeAndModel": "Homework Gate"
              },
              "AllowedHosts": "*"
            }
            """);
        File.WriteAllText(Path.Combine(PrinterDir, "appsettings.Production.json"),
            $$"""{ "Kestrel": { "Endpoints": { "Http": { "Url": "{{PrinterUrl}}" } } } }""");

        // create or update, so an update moves the service to the new copy
        if (Run("sc.exe", $"query {ServiceName}", check: false).Contains("FAILED 1060"))
            Run("sc.exe", $"create {ServiceName} binPath= \"\\\"{PrinterExe}\\\"\" start= auto DisplayName= \"Homework Gate printer\"", check: true);
        else Run("sc.exe", $"config {ServiceName} binPath= \"\\\"{PrinterExe}\\\"\" start= auto", check: true);
        Run("sc.exe", $"description {ServiceName} \"Receives what is printed to Homework Gate on this computer.\"", check: false);
        // if the program ever ends, start it again
        Run("sc.exe", $"failure {ServiceName} reset= 86400 actions= restart/5000/restart/5000/restart/30000", check: false);
        Run("sc.exe", $"start {ServiceName}", check: false);
        // the printer is only added once the service answers
        if (!await WaitUntilAsync(() => AnswersAsync(http), TimeSpan.FromSeconds(40)))
            throw new InvalidOperationException("The Homework Gate printer service didn't start (nothing answered on 127.0.0.1:8631).");
        PowerShell($$"""
            $existing = Get-Printer -Name '{{PrinterName}}' -ErrorAction SilentlyContinue
            if ($existing -and $existing.PortName -notlike '*8631*') { Remove-Printer -Name '{{PrinterName}}' }
            if (-not (Get-Printer -Name '{{PrinterName}}' -ErrorAction SilentlyContinue)) {
              Add-Printer -Name '{{PrinterName}}' -IppURL '{{PrinterUrl}}/ipp/print'
            }
            """);
    }

    /// <summary>Copies a program or file carried inside this one to the given path.</summary>
    internal static void Extract(string resource, string path)
    {
        using var from = typeof(Installer).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"This build doesn't include {resource}: publish it for a Windows architecture.");
        using var to = File.Create(path);
        from.CopyTo(to);
    }

    /// <summary>Let go of the printer's program: ask for a clean stop — and if the service still has not
    /// ended, end its programs; the assurance is that the file is free, not that a service ended clean.</summary>
    private static async Task StopPrinterAsync()
    {
        Run("sc.exe", $"stop {ServiceName}", check: false);
        // Absent (1060) counts as stopped, so a first install doesn't wait the full 20 s.
        await WaitUntilAsync(() => { var s = Run("sc.exe", $"query {ServiceName}", check: false);
            return s.Contains("STOPPED") || s.Contains("1060"); }, TimeSpan.FromSeconds(20));
        // The service's process name is the exe name without .exe, HomeworkGatePrinter, so this
        // catches a copy that sc left running.
        foreach (var p in Process.GetProcessesByName(ServiceName))
            try { p.Kill(); p.WaitForExit(5000); } catch { }
    }

    /// <summary>Keep trying while the file is held by something else (a program or an antivirus
    /// scanner still mid-read): try, wait a second, go on.</summary>
    internal static async Task RetryAsync(Action work)
    {
        // Tries 0 to 9 wait one second on an IOException. The eleventh attempt's error propagates,
        // so the wait is about 10 s at most.
        for (var tries = 0; ; tries++)
            try { work(); return; }
            catch (IOException) when (tries < 10) { await Task.Delay(1000); }
    }

    private static bool Running() =>
        Run("sc.exe", $"query {ServiceName}", check: false).Contains("RUNNING");

    private static async Task<bool> AnswersAsync(HttpClient http)
    {
        // A refused connection, an error status or a timeout all read as "not yet", and polling
        // goes on.
        try { return (await http.GetAsync(PrinterUrl + "/")).IsSuccessStatusCode; }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) { return false; }
    }

    private static Task<bool> WaitUntilAsync(Func<bool> ready, TimeSpan limit) =>
        WaitUntilAsync(() => Task.FromResult(ready()), limit);

    private static async Task<bool> WaitUntilAsync(Func<Task<bool>> ready, TimeSpan limit)
    {
        // Checked against the UTC clock, so a local time change can't stretch or cut the wait. A
        // slow check can run past the limit once. A timeout returns false and never throws.
        var until = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < until)
        {
            if (await ready()) return true;
            await Task.Delay(500);
        }
        return false;
    }

    /// <summary>Whether a service has reached the state asked for — polled, because a stopped service's
    /// exe stays locked an instant after Service Control Manager says it stopped.
    /// Removed counts for a stop — the service isn't there to wait for.</summary>
    internal static Task<bool> WaitForServiceAsync(string name, string state) =>
        WaitUntilAsync(() => { var s = Run("sc.exe", $"query {name}", check: false);
            // Matched as substrings of sc's text output, for example "STOPPED" or "RUNNING".
            return s.Contains(state) || (state == "STOPPED" && s.Contains("1060")); }, TimeSpan.FromSeconds(20));

    /// <summary>The filter the published computer list runs on this computer.</summary>
    public static async Task InstallLocalFilterAsync(Device device)
    {
        // nextdns binds 127.0.0.1:53 and our resolver binds it too — a second would die binding; take it
        // away if the computer used to be the list's computer
        RemoveNextDns();
        await LocalFilter.InstallAsync(device);
        if (Run("sc.exe", $"query {LockServiceName}", check: false).Contains("FAILED 1060"))
            Run("sc.exe", $"create {LockServiceName} binPath= \"\\\"{InstalledExe}\\\" --service\" start= auto DisplayName= \"Homework Gate lock\"", check: true);
        else
        {
            // stop (ended or not), wait for it to be gone before repointing the exe: sc stop returns
            // before the exe is actually let go
            Run("sc.exe", $"stop {LockServiceName}", check: false);
            // The result is ignored: after 20 s the config is changed whether or not the service
            // has stopped.
            await WaitForServiceAsync(LockServiceName, "STOPPED");
            Run("sc.exe", $"config {LockServiceName} binPath= \"\\\"{InstalledExe}\\\" --service\" start= auto", check: true);
        }
        Run("sc.exe", $"description {LockServiceName} \"Follows tonight's lock: which sites answer on this computer.\"", check: false);
        Run("sc.exe", $"failure {LockServiceName} reset= 86400 actions= restart/5000/restart/5000/restart/30000", check: false);
    }

    /// <summary>Start the lock service, if the filter it follows is installed.</summary>
    public static void StartLockService()
    {
        if (LocalFilter.Installed) Run("sc.exe", $"start {LockServiceName}", check: false);
    }

    /// <summary>Stop the lock service, wait for it to let go of its program, and start it again —
    /// if the filter is installed.</summary>
    public static void RestartLockService()
    {
        if (!LocalFilter.Installed) return;
        Run("sc.exe", $"stop {LockServiceName}", check: false);
        // Blocks the caller for up to 20 s.
        WaitForServiceAsync(LockServiceName, "STOPPED").GetAwaiter().GetResult();
        Run("sc.exe", $"start {LockServiceName}", check: false);
    }

    /// <summary>The running printer only knows what it was extracted with. When this installer carries a
    /// different copy, replace the same file directly; the service points at this path, so no service
    /// re-registration is required.</summary>
    public static async Task RefreshPrinterAsync(Places places)
    {
        using var carried = typeof(Installer).Assembly.GetManifestResourceStream("printer.exe");
        // Nothing is done when this build carries no printer or the printer was never installed.
        if (carried is null || !File.Exists(PrinterExe)) return;
        // Compared as SHA-256 hex strings; an identical copy means no stop and no restart.
        var fresh = Convert.ToHexString(await SHA256.HashDataAsync(carried));
        using (var installed = File.OpenRead(PrinterExe))
            if (Convert.ToHexString(await SHA256.HashDataAsync(installed)) == fresh) return;
        places.Log("update: a new printer program; restarting the printer", LogLevel.Information);
        await StopPrinterAsync();
        await RetryAsync(() => Extract("printer.exe", PrinterExe));
        Run("sc.exe", $"start {ServiceName}", check: false);
    }

    /// <summary>Take the direct lock off this computer: its service, its firewall rules and the
    /// resolver with the DNS setting that pointed at it.</summary>
    private static void RemoveLocalFilter()
    {
        Run("sc.exe", $"stop {LockServiceName}", check: false);
        // Deleted only after the stop wait, so the delete doesn't leave a service marked for
        // deletion that is still running.
        WaitForServiceAsync(LockServiceName, "STOPPED").GetAwaiter().GetResult();
        Run("sc.exe", $"delete {LockServiceName}", check: false);
        Firewall.Free();
        LocalFilter.Uninstall();
    }

    /// <summary>Unlock this computer now: stop the lock service, free the firewall and put the DNS
    /// setting back, without waiting for the next lock refresh.</summary>
    public static void UnlockNow()
    {
        Run("sc.exe", $"stop {LockServiceName}", check: false);
        WaitForServiceAsync(LockServiceName, "STOPPED").GetAwaiter().GetResult();
        Firewall.Free();
        LocalFilter.RestoreDns();
    }

    /// <summary>Take an older NextDNS installation out, through its own uninstall.</summary>
    private static void RemoveNextDns()
    {
        if (File.Exists(NextDnsExe)) Run(NextDnsExe, "uninstall", check: false);
    }

    /// <summary>Installs the NextDNS client for the given profile in place of the local filter,
    /// downloading it first if it isn't there yet.</summary>
    public static async Task InstallNextDnsAsync(string profile, HttpClient http)
    {
        RemoveLocalFilter();
        Directory.CreateDirectory(Path.GetDirectoryName(NextDnsExe)!);
        if (!File.Exists(NextDnsExe))
        {
            var url = $"https://github.com/nextdns/nextdns/releases/download/v{NextDnsVersion}/nextdns_{NextDnsVersion}_windows_amd64.zip";
            // The GUID keeps two downloads from sharing one temp file.
            var zip = Path.Combine(Path.GetTempPath(), $"nextdns-{NextDnsVersion}-{Guid.NewGuid():N}.zip");
            await File.WriteAllBytesAsync(zip, await http.GetByteArrayAsync(url));
            // First throws when the archive holds no nextdns.exe, so nothing is installed.
            using (var archive = ZipFile.OpenRead(zip))
                archive.Entries.First(e => e.Name.Equals("nextdns.exe", StringComparison.OrdinalIgnoreCase))
                    .ExtractToFile(NextDnsExe, overwrite: true);
            try { File.Delete(zip); } catch (IOException) { }
        }
        // Any earlier install, with perhaps another profile, is taken out first. Its failure is
        // ignored.
        Run(NextDnsExe, "uninstall", check: false);
        // Quotes and backslashes are stripped so the profile stays one quoted argument: ab"c
        // becomes "abc". A null profile gives "".
        var quoted = "\"" + (profile ?? "").Replace("\"", "").Replace("\\", "") + "\"";
        Run(NextDnsExe, "install -profile " + quoted + " -report-client-info -auto-activate", check: true);
    }

    /// <summary>Browsers on this computer keep their own way of finding names and ignore the
    /// setting above — so they're told to follow it instead, through the machine's browser
    /// policies in the registry (HKLM\SOFTWARE\Policies\...).</summary>
    public static void LockBrowserDns()
    {
        foreach (var (sub, name, value, kind) in BrowserPolicies)
        {
            using var key = Registry.LocalMachine.CreateSubKey(sub)!;
            key.SetValue(name, value, kind);
        }
    }

    /// <summary>
    /// Firefox needs two values under one key. Removal deletes each value by name and leaves the
    /// keys.
    /// </summary>
    private static readonly (string Sub, string Name, object Value, RegistryValueKind Kind)[] BrowserPolicies =
    [
        (@"SOFTWARE\Policies\Google\Chrome", "DnsOverHttpsMode", "off", RegistryValueKind.String),
        (@"SOFTWARE\Policies\Microsoft\Edge", "DnsOverHttpsMode", "off", RegistryValueKind.String),
        (@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Enabled", 0, RegistryValueKind.DWord),
        (@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Locked", 1, RegistryValueKind.DWord),
    ];

    private static void UnlockBrowserDns()
    {
        foreach (var (sub, name, _, _) in BrowserPolicies)
        {
            using var key = Registry.LocalMachine.OpenSubKey(sub, writable: true);
            // A key that was never written is null and is skipped.
            key?.DeleteValue(name, throwOnMissingValue: false);
        }
    }

    /// <summary>Move the program from wherever it was installed to where everything expects it
    /// (every other copy is stopped first, so nothing is running from the old place), start it
    /// with this computer, and put it somewhere a family member can find and remove it.</summary>
    public static void InstallApp()
    {
        Directory.CreateDirectory(InstallDir);
        var running = Environment.ProcessPath!;
        // Windows paths ignore case. Running from the install path already skips the copy, which
        // would otherwise be a copy onto itself.
        if (!string.Equals(Path.GetFullPath(running), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase))
        {
            StopOtherCopies();
            // after the stop, a file can still be in use for a moment (its antivirus scanner); keep trying
            for (int tries = 0; ; tries++)
                try { File.Copy(running, InstalledExe, overwrite: true); break; }
                catch (IOException) when (tries < 10) { Thread.Sleep(500); }
        }
        using (var key = Registry.LocalMachine.CreateSubKey(RunKey)!)
            key.SetValue(RunValue, $"\"{InstalledExe}\" --tray");
        RegisterInstalled();
        Updater.Schedule();
        PowerShell($"""
            $s = (New-Object -ComObject WScript.Shell).CreateShortcut('{StartMenuShortcut.Replace("'", "''")}')
            $s.TargetPath = '{InstalledExe.Replace("'", "''")}'
            $s.Description = '{PrinterName}'
            $s.Save()
            """, check: false);
    }

    /// <summary>The entry Settings → Apps lists — with its version, so it tells the truth about being
    /// up to date. Internal — the updater re-registers after moving to a new program.</summary>
    internal static void RegisterInstalled()
    {
        using var key = Registry.LocalMachine.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", PrinterName);
        key.SetValue("DisplayVersion", Updater.Me.Version);
        key.SetValue("Publisher", PrinterName);
        key.SetValue("DisplayIcon", InstalledExe);
        key.SetValue("InstallLocation", InstallDir);
        key.SetValue("URLInfoAbout", "https://vendor-site.example");
        key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The size is in KB and counts the exe only: a 52,428,800-byte exe gives 51,200.
        var kb = new FileInfo(InstalledExe).Length / 1024;
        key.SetValue("EstimatedSize", (int)kb, RegistryValueKind.DWord);
    }

    private static void StopOtherCopies()
    {
        var mine = Environment.ProcessId;
        var launcher = LauncherId;
        foreach (var p in Process.GetProcessesByName(RunValue))
        {
            if (p.Id == mine || p.Id == launcher) continue;     // never this run, never the launcher handing it over
            try { p.Kill(); p.WaitForExit(5000); } catch { }
        }
    }

    /// <summary>The process that launched this one, which is never stopped; -1 when there is none.</summary>
    public static int LauncherId { get; set; } = -1;

    /// <summary>Everything this installed, removed — everything it wrote: the printer's files and their
    /// program and jobs, the lock and its filter, the browsers' DNS settings, and the shortcut.</summary>
    public static void Uninstall(Places places)
    {
        var device = Device.Load(places);
        if (device is not null)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // The server is told with a 10 s limit. Any failure is swallowed so the uninstall
                // still runs offline.
                new Api(http, device.Server).RemovedAsync(device.Token).GetAwaiter().GetResult();
            }
            catch { /* the machine already counts this computer as gone — that's what uninstalling means */ }
        }
        Updater.Unschedule();
        // the filter and the DNS it pointed at go first, while the program can still set them back
        RemoveLocalFilter();
        // other running copies hold the program's files — stop them first
        StopOtherCopies();
        // The printer goes before its service, so Windows isn't left with a printer whose port
        // answers nothing.
        PowerShell($"Remove-Printer -Name '{PrinterName}' -ErrorAction SilentlyContinue", check: false);
        Run("sc.exe", $"stop {ServiceName}", check: false);
        Run("sc.exe", $"delete {ServiceName}", check: false);
        RemoveNextDns();
        using (var key = Registry.LocalMachine.OpenSubKey(RunKey, writable: true))
            key?.DeleteValue(RunValue, throwOnMissingValue: false);
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        UnlockBrowserDns();
        try { File.Delete(StartMenuShortcut); } catch (IOException) { }
        try { Directory.Delete(places.Root, recursive: true); } catch (IOException) { }
        // this program can't delete itself while it's running — a command removes the install folder
        // a few seconds after it exits
        Process.Start(new ProcessStartInfo("cmd.exe",
            $"/c timeout /t 3 /nobreak > nul & rmdir /s /q \"{InstallDir}\"")
        { UseShellExecute = false, CreateNoWindow = true });
    }

    public static bool PrinterInstalled() =>
        PowerShell($"if (Get-Printer -Name '{PrinterName}' -ErrorAction SilentlyContinue) {{ 'yes' }}", check: false).Contains("yes");

    /// <summary>
    /// Runs a script in PowerShell with errors stopping it; a failure is written to stdout as an
    /// 'ERROR: ' line with the message and the line it came from, and the script exits with 1.
    /// </summary>
    internal static string PowerShell(string script, bool check = true)
    {
        // Stop turns every cmdlet error into the catch below. Silent progress cuts most of the
        // CLIXML noise on stderr.
        var wrapped = """
            $ProgressPreference = 'SilentlyContinue'
            $ErrorActionPreference = 'Stop'
            try {
            """ + "\n" + script + "\n" + """
            } catch {
              [Console]::Out.WriteLine('ERROR: ' + $_.Exception.Message + ' (' + $_.InvocationInfo.Line.Trim() + ')')
              exit 1
            }
            """;
        // -EncodedCommand takes Base64 of UTF-16LE (Encoding.Unicode), so the script needs no
        // command-line quoting.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
        return Run("powershell.exe", $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -OutputFormat Text -EncodedCommand {encoded}", check);
    }

    internal static string Run(string file, string args, bool check = true, string? workingDir = null)
    {
        var info = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        if (workingDir is not null) info.WorkingDirectory = workingDir;
        using var process = Process.Start(info)!;
        // Stderr is read asynchronously while stdout is read in full. Otherwise a full stderr pipe
        // could stall the child and this wait together.
        var errorTask = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // PowerShell writes its progress to stderr as a CLIXML <Objs> block — never treat it as the error
        var error = string.Join("\n", errorTask.Result.Split('\n')
            .Where(l => !l.StartsWith("#< CLIXML") && !l.TrimStart().StartsWith("<Objs")));
        if (check && process.ExitCode != 0)
        {
            // a PowerShell script tells us the real reason on stdout, as its last 'ERROR: ' line
            var said = output.Split('\n').LastOrDefault(l => l.StartsWith("ERROR: "))?.Trim();
            // The message is the last ERROR: line when there is one, otherwise all the output
            // trimmed.
            throw new InvalidOperationException(Path.GetFileName(file) + ": " + (said ?? (output + error).Trim()));
        }
        // Only stdout is returned. With check false, a nonzero exit comes back as ordinary output.
        return output;
    }
}
