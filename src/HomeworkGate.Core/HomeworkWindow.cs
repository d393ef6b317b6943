namespace HomeworkGate.Core;

/// <summary>
/// The decisions behind the homework window, without the window.
///
/// The window is the one part of the Windows Agent that a headless
/// environment cannot construct, and these were the part inside it that a
/// headless environment could not test: which page to restore, and which
/// pages it is allowed to open.
/// </summary>
public static class HomeworkWindow
{
    /// <summary>Is this page the panel rather than something we were sent to?</summary>
    /// <remarks>
    /// Anything that is not the panel is remembered as the return address, so
    /// that opening homework a second time puts her back in the document.
    /// </remarks>
    public static bool Ours(string? page, string? web)
    {
        return Uri.TryCreate(page, UriKind.Absolute, out var target)
            && Uri.TryCreate(web, UriKind.Absolute, out var panel)
            && target.Scheme == panel.Scheme
            && string.Equals(target.Host, panel.Host, StringComparison.OrdinalIgnoreCase)
            && target.Port == panel.Port;
    }

    /// <summary>Is this a link to the microphone or camera privacy settings?</summary>
    public static bool OpensSettings(string? uri)
    {
        // Prefix match, so longer links under either settings page also count. Null is false.
        return uri != null
            && (uri.StartsWith("ms-settings:privacy-microphone", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("ms-settings:privacy-webcam", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The browser's user agent with the Agent's own mark added once.</summary>
    public static string UserAgent(string browser, string version)
    {
        // The case-sensitive check keeps a repeated call from appending the mark a second time.
        if (!browser.Contains("HomeworkGateWindows/", StringComparison.Ordinal))
        {
            return browser + " HomeworkGateWindows/" + version;
        }
        return browser;
    }
}
