// The OS seams (DESIGN.md §6), so the orchestration above them is testable with fakes. What the
// shell shows (PlugStep) lives here so the platform implementations can speak it.
namespace HomeworkGate.Core;

/// <summary>The gate's Wi-Fi, and nothing else.</summary>
public interface IWifiControl
{
    /// <summary>The network the NIC is on now, or "" when it is on none (DESIGN.md §6).</summary>
    Task<string> CurrentNetworkAsync();

    /// <summary>The plugs a plugless machine can see over the air — "plug*"/"hws*", nothing less open (DESIGN.md §6).</summary>
    Task<List<string>> NearbyPlugNetworksAsync();

    /// <summary>Joins the gate only; opening networks are refused (DESIGN.md §4 invariants).</summary>
    Task JoinAsync(string ssid);

    /// <summary>Back to what <paramref name="home"/> was — or off Wi-Fi when it was none (DESIGN.md §6).</summary>
    Task LeaveAsync(string home);
}

/// <summary>What the prep shell shows (DESIGN.md §9); states, not output text.</summary>
public enum PlugStep { Join, Wifi, Back, Find, Add, Script }

/// <summary>One plug-stage step's state in the prep shell's checklist (DESIGN.md §9).</summary>
public enum PlugStepState { Working, Done, Failed }

/// <summary>What DevicesFlow's onStep callback names — fixed identifiers, deliberately not localizable display strings (DESIGN.md §17).</summary>
public enum PrintStep { Sending, Waiting, Reading, Ready, Failed }

/// <summary>Windows's microphone availability, three ways (DESIGN.md §6) — the proof is a reading, not an install.</summary>
public enum MicrophoneAccess { Allowed, Off, DesktopAppsOff, Unknown }
