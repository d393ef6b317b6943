namespace HomeworkGate;

using System.ComponentModel;
using HomeworkGate.Core;
using ManagedNativeWifi;

/// <summary>
/// Joining the plug's network, leaving it, and knowing what is there to join.
/// The radio and the OS are the wire here; the decisions sit in Core.
///
/// One Wi-Fi interface, because there is one. A houseful of radios is not a
/// case this game meets, and pretending otherwise would be making it up.
///
/// Homework mode is an open network, so joining is a profile with no key in
/// it.
/// </summary>
internal sealed class WindowsWifi : IWifiControl
{
    /// <summary>
    /// The profile already named after the plug, if there is one. Windows
    /// keeps a saved profile for a network you have been on and joins it
    /// quietly from then on; getting in the way of that would be rude.
    /// </summary>
    string? _homeProfile;
    string? _joinedProfile;

    /// <summary>
    /// True once Windows has said no at least once. Windows refuses a
    /// background process a Wi-Fi scan on its own now
    /// (<see cref="ActionResult"/>.AccessDenied) until Location is on, and the
    /// picker turns that from a silent empty list into a named reason.
    /// </summary>
    public bool Refused { get; private set; }

    static Guid? Interface()
        => NativeWifi.EnumerateInterfaces().FirstOrDefault()?.Id;

    public Task<string?> CurrentNetworkAsync()
    {
        if (Interface() is not { } id) return Task.FromResult<string?>(null);
        var (result, info) = NativeWifi.GetCurrentConnection(id);
        if (result != ActionResult.Success || info is null) return Task.FromResult<string?>(null);

        // Remember which profile is home before we start swapping them around.
        if (info.ProfileName != _joinedProfile) _homeProfile = info.ProfileName;
        return Task.FromResult<string?>(info.Ssid.ToString());
    }

    public async Task<List<string>> NearbyPlugNetworksAsync()
    {
        if (Interface() is not { } id) return [];

        try
        {
            await NativeWifi.ScanNetworksAsync(TimeSpan.FromSeconds(4));
            var (result, networks) = NativeWifi.EnumerateAvailableNetworks(id);
            // Each enumeration overwrites this, so a later successful scan sets it back to false.
            Refused = result == ActionResult.AccessDenied;
            return result != ActionResult.Success
                ? []
                : networks.Select(n => n.Ssid.ToString())
                        .Where(PlugFinder.IsPlugNetwork)
                        .Distinct()
                        .Order()
                        .ToList();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
                                      or Win32Exception)
        {
            Refused = true;
            return [];
        }
    }

    public async Task JoinAsync(string ssid)
    {
        if (Interface() is not { } id)
            throw new InvalidOperationException("Wi-Fi is off on this laptop.");

        // Called only for its side effect: it records the profile we are on now as home, before
        // ours replaces it.
        await CurrentNetworkAsync();

        // One profile name per SSID; with overwrite on, joining again replaces any leftover
        // profile rather than failing.
        var profile = $"Homework Gate setup {ssid}";

        if (!NativeWifi.SetProfile(id, ProfileType.PerUser, OpenProfile(profile, ssid), null, overwrite: true))
            throw new InvalidOperationException("Windows wouldn’t take the plug’s network.");

        // Set before connecting, so that LeaveAsync still deletes the profile when the connect
        // below fails.
        _joinedProfile = profile;

        if (!await NativeWifi.ConnectNetworkAsync(id, profile, BssType.Infrastructure, TimeSpan.FromSeconds(20)))
            throw new InvalidOperationException($"The network {ssid} isn’t there any more.");
    }

    public async Task LeaveAsync(string? home)
    {
        if (Interface() is not { } id) return;

        if (_joinedProfile is { } joined)
        {
            // The delete's result is not checked; the field is cleared either way, so a second
            // leave does not try again.
            NativeWifi.DeleteProfile(id, joined);
            _joinedProfile = null;
        }

        if (_homeProfile is { } profile)
            await NativeWifi.ConnectNetworkAsync(id, profile, BssType.Infrastructure, TimeSpan.FromSeconds(20));
        else
            await NativeWifi.DisconnectNetworkAsync(id, TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// The smallest profile Windows will join without asking: an open network,
    /// stored for this user.
    /// </summary>
    static string OpenProfile(string name, string ssid)
    {
        // The SSID goes in as the hex of its UTF-8 bytes, so a name with non-ASCII characters or
        // XML-special characters still matches exactly.
        var hex = Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(ssid));
        return $"""
            <?xml version="1.0"?>
            <WLANProfile xmlns="http://www.microsoft.com/networking/WLAN/profile/v1">
              <name>{System.Security.SecurityElement.Escape(name)}</name>
              <SSIDConfig><SSID><hex>{hex}</hex><name>{System.Security.SecurityElement.Escape(ssid)}</name></SSID></SSIDConfig>
              <connectionType>ESS</connectionType>
              <connectionMode>manual</connectionMode>
              <MSM><security>
                <authEncryption><authentication>open</authentication><encryption>none</encryption><useOneX>false</useOneX></authEncryption>
              </security></MSM>
            </WLANProfile>
            """;
    }
}
