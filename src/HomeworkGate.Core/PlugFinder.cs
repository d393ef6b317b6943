using System.Net.NetworkInformation;
using Zeroconf;

namespace HomeworkGate.Core;

/// <summary>
/// Looks for plugs on the network that's actually in front of us.
/// </summary>
public static class PlugFinder
{
    /// <summary>
    /// Finds the plugs that announce themselves over mDNS, by name and address, sorted by name.
    /// </summary>
    public static async Task<List<(string Name, string Host)>> BrowseAsync(double seconds = 2, CancellationToken ct = default)
    {
        var hosts = await ZeroconfResolver.ResolveAsync("_shelly._tcp.local.", TimeSpan.FromSeconds(seconds), retries: 2, retryDelayMilliseconds: 2000, cancellationToken: ct);
        var found = new List<(string Name, string Host)>();
        foreach (var host in hosts)
        {
            // Plugs that give no address are skipped.
            if (string.IsNullOrEmpty(host.IPAddress)) continue;
            var port = host.Services.Values.FirstOrDefault()?.Port ?? 80;
            // Lowercased so sorting and HostFor agree whatever case the plug announces. No name
            // and no id gives "".
            var name = (host.DisplayName ?? host.Id ?? "").ToLowerInvariant();
            found.Add((name, port == 80 ? host.IPAddress : $"{host.IPAddress}:{port}"));
        }
        return found.OrderBy(s => s.Name).ToList();
    }

    /// <summary>Whether a Wi-Fi network is a plug's own one.</summary>
    public static bool IsPlugNetwork(string? ssid)
    {
        // A null name is never a plug network.
        return ssid?.StartsWith("shelly", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>The plug's <c>.local</c> name.</summary>
    public static string HostFor(string name) => $"{name.ToLowerInvariant()}.local";
}
