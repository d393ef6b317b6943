using System.Net;
using System.Text.Json;
using DnsClient;
using HomeworkGate.Core;
using Microsoft.Extensions.Logging;

namespace HomeworkGate;

/// <summary>
/// The machine's lock applied on this computer itself: a name resolver bound to this computer,
/// with the lock's own two lists — names it answers, and names it won't (so no connection is
/// ever made). This computer's adapters are pointed at it, and what they used before is
/// remembered so it can be put back.
/// </summary>
internal static class LocalFilter
{
    private const string ServiceName = "dnscrypt-proxy";

    public static string Dir => Path.Combine(Installer.InstallDir, "dns");
    private static string Exe => Path.Combine(Dir, "dnscrypt-proxy.exe");

    /// <summary>The resolver's program.</summary>
    public static string Program => Exe;

    private static string Toml => Path.Combine(Dir, ResolverConfig.ConfigFile);
    /// <summary>Where the lock rules are kept beside the resolver.</summary>
    public static string RulesFile => Path.Combine(Dir, "rules.json");
    public static string DeviceFile => Path.Combine(Dir, "device.json");
    private static string SavedDnsFile => Path.Combine(Dir, "saved-dns.json");

    /// <summary>Whether the direct-lock filter is installed at all (its program exists in the program folder).</summary>
    public static bool Installed => File.Exists(Exe);

    /// <summary>The filter's standing settings, written once: its configuration and the two list
    /// files, this computer's device record — then the resolver's service, set to start
    /// automatically and restart on failure.</summary>
    public static async Task InstallAsync(Device device)
    {
        Directory.CreateDirectory(Dir);
        // the service reads these; everyone may run it, no one may take its settings away
        Installer.Run("icacls", $"\"{Dir}\" /inheritance:r /grant:r *S-1-5-32-544:(OI)(CI)F *S-1-5-18:(OI)(CI)F *S-1-5-32-545:(OI)(CI)RX /Q");
        // a running service's own exe stays locked until it actually exits
        if (File.Exists(Exe)) Installer.Run(Exe, "-service stop", check: false, Dir);
        // The stop above only asks the service to stop, so wait until it has actually stopped
        // before its program is replaced.
        await Installer.WaitForServiceAsync(ServiceName, "STOPPED");
        // Retried because the program file can stay held for a moment even after the service
        // reports STOPPED.
        await Installer.RetryAsync(() => Installer.Extract("dnscrypt-proxy.exe", Exe));
        Installer.Extract("dnscrypt-proxy-LICENSE.txt", Path.Combine(Dir, "LICENSE.txt"));
        File.WriteAllText(Toml, ResolverConfig.Toml());
        // A reinstall keeps the lists already on disk, so only a first install writes the empty
        // lock.
        if (!File.Exists(Path.Combine(Dir, ResolverConfig.AllowedFile)))
            // until the machine's first push, start from an empty setup lock
            Write(new LockRules(false, null, "", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<AssistantAllow>(), 60, "setup"));
        File.WriteAllText(DeviceFile, JsonSerializer.Serialize(device));
        // With check: true, a configuration the resolver rejects ends the install here, before the
        // registered service is touched.
        Installer.Run(Exe, $"-config \"{Toml}\" -check", check: true, Dir);
        // Any earlier registration is removed first; the failure when there is none is ignored, so
        // the install below doesn't trip over an old one.
        Installer.Run(Exe, $"-config \"{Toml}\" -service uninstall", check: false, Dir);
        Installer.Run(Exe, $"-config \"{Toml}\" -service install", check: true, Dir);
        // Restarts after 5 s, 5 s, then 30 s; the failure count resets after 86400 s, which is one
        // day.
        Installer.Run("sc.exe", $"failure {ServiceName} reset= 86400 actions= restart/5000/restart/5000/restart/30000", check: false);
        Installer.Run("sc.exe", $"config {ServiceName} start= auto", check: false);
        Installer.Run(Exe, "-service start", check: false, Dir);
    }

    /// <summary>Two plain text files, rewritten only when they've changed. The assistant allowances don't
    /// fold into these two lists.</summary>
    public static void Write(LockRules rules)
    {
        // The lists are built for the current moment, so the same rules can give different files
        // on a later pass.
        var (allowed, blocked) = ResolverConfig.Files(rules, DateTimeOffset.UtcNow);
        WriteIfChanged(Path.Combine(Dir, ResolverConfig.AllowedFile), allowed);
        WriteIfChanged(Path.Combine(Dir, ResolverConfig.BlockedFile), blocked);
    }

    private static void WriteIfChanged(string path, string text)
    {
        if (File.Exists(path) && File.ReadAllText(path) == text) return;
        // Written beside the target and then moved over it, so a reader never sees a half-written
        // list.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Whether the resolver on this computer answers — a small question sent straight to
    /// it; a server failure or no answer counts as not answering.</summary>
    public static async Task<bool> AnswersAsync()
    {
        try
        {
            // No cache, so the answer comes from the service as it is now; with a 3 s timeout and
            // one retry, a dead resolver is noticed within a few seconds.
            var client = new LookupClient(new LookupClientOptions(IPAddress.Loopback)
                { UseCache = false, Timeout = TimeSpan.FromSeconds(3), Retries = 1, UseTcpFallback = false });
            // a name that's always in the allowed list, asked of our own service
            var answer = await client.QueryAsync("vendor-site.example", QueryType.A);
            // Only a server failure means down; a refused or blocked name still shows the resolver
            // is answering.
            return answer.Header.ResponseCode != DnsHeaderResponseCode.ServerFailure;
        }
        catch (Exception) { return false; }
    }

    public static void Restart() => Installer.Run(Exe, "-service restart", check: false, Dir);

    /// <summary>Point every connected adapter's DNS at the resolver — the adapters' previous
    /// settings are remembered, so they can be put back.</summary>
    public static void PointDnsHere()
    {
        // Adapters already on the loopback pair are skipped, so a later pass never saves our own
        // setting as the previous one. An adapter's setting is saved only the first time it is
        // seen. An empty static NameServer is recorded as 'automatic'. Saved entries are keyed by
        // interface index.
        Installer.PowerShell($$"""
            $saved = @{}
            if (Test-Path '{{SavedDnsFile}}') { (Get-Content '{{SavedDnsFile}}' -Raw | ConvertFrom-Json).PSObject.Properties | ForEach-Object { $saved[$_.Name] = $_.Value } }
            foreach ($a in Get-NetAdapter | Where-Object Status -eq 'Up') {
              $i = $a.ifIndex
              $now = (Get-DnsClientServerAddress -InterfaceIndex $i -ErrorAction SilentlyContinue | ForEach-Object ServerAddresses)
              if (($now -join ',') -eq '127.0.0.1,::1') { continue }
              if (-not $saved.ContainsKey("$i")) {
                $static = (Get-ItemProperty "HKLM:\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\$($a.InterfaceGuid)" -ErrorAction SilentlyContinue).NameServer
                $saved["$i"] = if ($static) { $static } else { 'automatic' }
              }
              Set-DnsClientServerAddress -InterfaceIndex $i -ServerAddresses ('127.0.0.1','::1')
            }
            $saved | ConvertTo-Json | Set-Content '{{SavedDnsFile}}'
            Clear-DnsClientCache
            """);
    }

    /// <summary>
    /// Puts back what PointDnsHere saved. Adapters that no longer exist are skipped, and the saved
    /// file is removed afterwards, so a second call does nothing.
    /// </summary>
    public static void RestoreDns()
    {
        if (!File.Exists(SavedDnsFile)) return;          // nothing of ours on this computer's setting
        Installer.PowerShell($$"""
            $saved = Get-Content '{{SavedDnsFile}}' -Raw | ConvertFrom-Json
            foreach ($p in $saved.PSObject.Properties) {
              $i = [int]$p.Name
              if (-not (Get-NetAdapter -InterfaceIndex $i -ErrorAction SilentlyContinue)) { continue }
              if ($p.Value -eq 'automatic') { Set-DnsClientServerAddress -InterfaceIndex $i -ResetServerAddresses }
              else { Set-DnsClientServerAddress -InterfaceIndex $i -ServerAddresses ($p.Value -split '[, ]+' | Where-Object { $_ }) }
            }
            Remove-Item '{{SavedDnsFile}}'
            Clear-DnsClientCache
            """, check: false);
    }

    public static void Uninstall()
    {
        // DNS goes back first; otherwise the adapters would be left pointing at a resolver that is
        // about to stop.
        RestoreDns();
        if (File.Exists(Exe))
        {
            Installer.Run(Exe, "-service stop", check: false, Dir);
            Installer.Run(Exe, "-service uninstall", check: false, Dir);
        }
    }
}
