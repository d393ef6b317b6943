// Stand-in for Windows' Wi-Fi (the ManagedNativeWifi package over the WLAN API): only the members that
// WindowsWifi calls, over a small JSON state file named by HG_WIFI_STATE that a run writes:
//   { "in_range": ["Home", "shellyplugsg3-a1b2c3"], "joined": "Home", "profiles": { "Home": "Home" } }
// No file means no Wi-Fi interface.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ManagedNativeWifi;

/// <summary>
/// Each method ignores the interface id and acts on one fixed interface, while the real library
/// passes that id to the WLAN API. SetProfile keeps only the profile name and SSID taken from the
/// XML. ConnectNetworkAsync succeeds whenever that SSID is listed as in range, with no key or
/// authentication check.
/// </summary>
public enum ActionResult { Success, AccessDenied, NotFound }

public enum ProfileType { AllUser, GroupPolicy, PerUser }

public enum BssType { Infrastructure, Independent, Any }

public sealed class NetworkIdentifier(string ssid)
{
    public override string ToString() => ssid;
}

public sealed class InterfaceInfo(Guid id) { public Guid Id { get; } = id; }

public sealed class CurrentConnectionInfo(string profileName, string ssid)
{
    public string ProfileName { get; } = profileName;
    public NetworkIdentifier Ssid { get; } = new(ssid);
}

public sealed class AvailableNetworkPack(string ssid) { public NetworkIdentifier Ssid { get; } = new(ssid); }

public static class NativeWifi
{
    private static readonly Guid Only = new("5f1e0c8e-0000-4000-8000-000000000001");
    private static string? File_ => Environment.GetEnvironmentVariable("HG_WIFI_STATE");

    private static JsonObject? Load() => File_ is { } f && File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f)) as JsonObject : null;

    private static void Save(JsonObject state) => File.WriteAllText(File_!, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    private static JsonObject Profiles(JsonObject state) => state["profiles"] as JsonObject ?? (JsonObject)(state["profiles"] = new JsonObject());

    public static IEnumerable<InterfaceInfo> EnumerateInterfaces() => Load() is null ? [] : [new InterfaceInfo(Only)];

    public static (ActionResult, CurrentConnectionInfo?) GetCurrentConnection(Guid id)
    {
        var state = Load();
        var joined = state?["joined"]?.GetValue<string>();
        if (string.IsNullOrEmpty(joined)) return (ActionResult.NotFound, null);
        var profile = Profiles(state!).FirstOrDefault(p => p.Value?.GetValue<string>() == joined).Key ?? joined!;
        return (ActionResult.Success, new CurrentConnectionInfo(profile, joined!));
    }

    /// <summary>
    /// This only waits 100 ms and scans nothing, while the real call asks the interfaces to scan.
    /// </summary>
    public static Task ScanNetworksAsync(TimeSpan timeout) => Task.Delay(100);

    public static (ActionResult, IEnumerable<AvailableNetworkPack>) EnumerateAvailableNetworks(Guid id) =>
        (ActionResult.Success, (Load()?["in_range"] as JsonArray ?? []).Select(n => new AvailableNetworkPack(n!.GetValue<string>())).ToList());

    public static bool SetProfile(Guid id, ProfileType type, string xml, string? security, bool overwrite)
    {
        var state = Load();
        var name = Regex.Match(xml, "<name>(.*?)</name>").Groups[1].Value;
        var ssid = Regex.Match(xml, "<SSID>.*?<name>(.*?)</name>", RegexOptions.Singleline).Groups[1].Value;
        if (state is null || name.Length == 0) return false;
        Profiles(state)[System.Net.WebUtility.HtmlDecode(name)] = System.Net.WebUtility.HtmlDecode(ssid);
        Save(state);
        return true;
    }

    public static bool DeleteProfile(Guid id, string profile)
    {
        var state = Load();
        if (state is null || !Profiles(state).Remove(profile)) return false;
        Save(state);
        return true;
    }

    public static async Task<bool> ConnectNetworkAsync(Guid id, string profile, BssType type, TimeSpan timeout)
    {
        await Task.Delay(200);
        var state = Load();
        var ssid = state is null ? null : Profiles(state)[profile]?.GetValue<string>();
        if (ssid is null || (state!["in_range"] as JsonArray ?? []).All(n => n?.GetValue<string>() != ssid)) return false;
        state["joined"] = ssid;
        Save(state);
        return true;
    }

    public static async Task<bool> DisconnectNetworkAsync(Guid id, TimeSpan timeout)
    {
        await Task.Delay(100);
        if (Load() is not { } state) return false;
        state["joined"] = "";
        Save(state);
        return true;
    }
}
