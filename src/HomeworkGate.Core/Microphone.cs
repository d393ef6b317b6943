/*
 * Maps the global and desktop-app consent values to a MicrophoneAccess: Deny at the global level
 * wins over Deny for desktop apps, and Allowed needs at least one value present, with neither
 * holding anything but Allow.
 */
namespace HomeworkGate.Core;

// The Windows privacy switches for the microphone: the one for everything and
// the one for desktop apps.
public static class Microphone
{
    public const string Key = "Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone";
    public const string DesktopAppsKey = "Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone\\NonPackaged";

    public static MicrophoneAccess Read(string? all, string? desktopApps)
    {
        if (Is(all, "Deny"))
        {
            return MicrophoneAccess.Off;
        }
        if (Is(desktopApps, "Deny"))
        {
            return MicrophoneAccess.DesktopAppsOff;
        }
        bool allAllowed = all is null || Is(all, "Allow");
        bool appsAllowed = desktopApps is null || Is(desktopApps, "Allow");
        // Example: all "Allow" with desktopApps null gives Allowed, while both null, or any word
        // besides Allow or Deny, gives Unknown.
        if (!(allAllowed && appsAllowed) || all is null && desktopApps is null)
        {
            return MicrophoneAccess.Unknown;
        }
        return MicrophoneAccess.Allowed;
    }

    private static bool Is(string? value, string word) =>
        string.Equals(value?.Trim(), word, StringComparison.OrdinalIgnoreCase);
}
