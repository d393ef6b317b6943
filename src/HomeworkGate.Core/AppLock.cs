/*
 * Builds a firewall plan that lists which program files may reach the internet while lessons are
 * locked. Plan returns an open plan unless both lock flags are on. Otherwise it gathers, in this
 * order, the program's own files, the Windows needs, the base browsers, the parent's apps and any
 * unexpired assistant apps. Patterns are resolved through WindowsFolders.Expand and Find, using
 * the caller's exists and subfolders callbacks. A shared seen set keeps the first reason for each
 * path, and base-browser entries then get DohBlocks against the fixed resolver list.
 */
using System.Text.RegularExpressions;

namespace HomeworkGate.Core;

public sealed record DohBlock(string Program, IReadOnlyList<string> Addresses)
{
    /// <summary>
    /// Only the file name goes into the rule name, so msedge.exe from either Program Files folder
    /// gives the same name.
    /// </summary>
    public string RuleName => $"Homework Gate: no encrypted DNS for {AppLock.FileName(Program)}";
}

public sealed record FirewallPlan(bool BlockOutbound, IReadOnlyList<AllowedProgram> Allow,
    IReadOnlyList<DohBlock> DohBlocks)
{
    /// <summary>
    /// Lowercased, sorted paths joined by "|", then "#", then the DoH programs, so "B.exe","a.exe"
    /// and "a.exe","b.exe" match; reasons and publishers never enter it, and every open plan is
    /// "free".
    /// </summary>
    public string Fingerprint => BlockOutbound
        ? string.Join("|", Allow.Select(a => a.Path.ToLowerInvariant()).Order()) + "#"
          + string.Join("|", DohBlocks.Select(b => b.Program.ToLowerInvariant()).Order())
        : "free";
}

/// <summary>The computer's folders that the rules need to know about.</summary>
public sealed record WindowsFolders(string Windows, string ProgramFiles, string ProgramFilesX86,
    string ProgramData, string LocalAppData, string AppData)
{
    /// <summary>
    /// LocalAppData and AppData are not read here and default to "", so "%LocalAppData%\Google\..."
    /// expands to "\Google\...", which FullPath then rejects because its second character is not
    /// ':'.
    /// </summary>
    public static WindowsFolders Current(string? localAppData = null, string? appData = null) => new(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        localAppData ?? "", appData ?? "");

    /// <summary>
    /// Tokens are regex-escaped because "(x86)" holds metacharacters, and "$" in a folder is
    /// doubled so Regex.Replace reads it literally; matching ignores case, so "%WINDIR%" also
    /// expands.
    /// </summary>
    public string Expand(string path) => new[]
        {
            ("%windir%", Windows), ("%ProgramFiles(x86)%", ProgramFilesX86), ("%ProgramFiles%", ProgramFiles),
            ("%ProgramData%", ProgramData), ("%LocalAppData%", LocalAppData), ("%AppData%", AppData),
        }.Aggregate(path, (p, r) => Regex.Replace(p, Regex.Escape(r.Item1), r.Item2.Replace("$", "$$"), RegexOptions.IgnoreCase));

    /// <summary>Inside Windows, Program Files, or Program Files (x86).</summary>
    public bool AdminOnly(string path) => new[] { Windows, ProgramFiles, ProgramFilesX86 }
        .Where(r => !string.IsNullOrEmpty(r)).Any(root => path.StartsWith(root.TrimEnd('\\') + "\\",
            StringComparison.OrdinalIgnoreCase));
}

/// <summary>Which programs may reach the internet while lessons are on.</summary>
public static class AppLock
{
    /// <summary>
    /// Publisher names attached to allowed entries that live outside the admin-only folders.
    /// </summary>
    const string Microsoft = "Microsoft Corporation", Google = "Google LLC", Mozilla = "Mozilla Corporation";

    /// <summary>
    /// All disk access goes through exists and subfolders; folders supplies every root, so Plan
    /// reads nothing itself.
    /// </summary>
    public static FirewallPlan Plan(LockRules rules, DateTimeOffset now, WindowsFolders folders,
        IEnumerable<string> own, Func<string, bool> exists,
        Func<string, IEnumerable<string>> subfolders)
    {
        // Both flags must be on; otherwise BlockOutbound is false with empty lists, and
        // Fingerprint gives "free".
        if (!rules.Locked || !rules.AppLockOn) return new FirewallPlan(false, [], []);

        var allow = new List<AllowedProgram>();
        // Case-insensitive, so "C:\A.EXE" and "c:\a.exe" count once, and the first Add keeps its
        // reason and publishers.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only "System" and paths under Windows or either Program Files folder pass without a
        // publisher; a user-folder path with none is dropped.
        void Add(string path, string why, IReadOnlyList<string> publishers)
        {
            if (!seen.Add(path)) return;
            var outside = path != "System" && !folders.AdminOnly(path);
            // Removing the path again lets a later call for the same file, this time with
            // publishers, still add it.
            if (outside && publishers.Count == 0) { seen.Remove(path); return; }
            // Publishers are stored only for entries outside the admin-only folders; "System" and
            // admin-only paths carry an empty list.
            allow.Add(new AllowedProgram(path, why, path == "System" || !outside ? [] : publishers));
        }

        // The program's own files, before any parent's additions.
        foreach (var file in own) Add(file, "Homework Gate", []);

        // Always needed for Windows, updates, and system processes.
        foreach (var (pattern, why) in WindowsNeeds)
            foreach (var path in Find(folders.Expand(pattern), exists, subfolders,
                         keepAsIs: pattern == "System"))
                Add(path, why, [Microsoft]);

        // Accepts a Catalog key, an absolute .exe path, or a bare .exe name that is searched one
        // folder deep under both Program Files roots.
        void Matches(string app, string why)
        {
            if (Catalog.TryGetValue(app, out var hit))
            {
                // The reason reads like "chrome (browser)"; each version folder that holds the
                // file is added.
                foreach (var p in hit.Paths)
                    foreach (var path in Find(folders.Expand(p), exists, subfolders))
                        Add(path, app + " (" + why + ")", hit.Publishers);
            }
            else if (FullPath(app) && app.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // Added with no publishers, so this only survives when the path lies under an
                // admin-only folder.
                if (exists(app)) Add(app, why, []);
            }
            else if (app.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                     && app.IndexOfAny(['\\', '/']) < 0)
                foreach (var root in new[] { folders.ProgramFiles, folders.ProgramFilesX86 })
                    foreach (var path in Find(root.TrimEnd('\\') + "\\*\\" + app, exists, subfolders))
                        Add(path, why, []);
        }

        // Browsers come before the parent's list, so a shared path keeps the "browser" reason.
        foreach (var app in BaseApps) Matches(app, "browser");
        foreach (var app in rules.Apps ?? []) Matches(app, "parent's list");
        // An assistant app counts only while Until is later than now; expired entries are skipped.
        foreach (var a in (rules.AssistantApps ?? []).Where(a => a.Until > now))
            Matches(a.App, $"assistant, until {a.Until:HH:mm} UTC");

        // Matches on the file name alone, so a parent-listed chrome.exe elsewhere is also blocked
        // from DoH. Catalog[b] needs every BaseApps key to be in Catalog.
        var doh = allow.Where(a => BaseApps.Any(b =>
                Catalog[b].Paths.Any(p => FileName(p).Equals(FileName(a.Path),
                    StringComparison.OrdinalIgnoreCase))))
            .Select(a => new DohBlock(a.Path, DohAddresses)).ToList();
        return new FirewallPlan(true, allow, doh);
    }

    /// <summary>
    /// With no separator, LastIndexOfAny gives -1, so the whole string returns; a trailing
    /// separator gives "".
    /// </summary>
    public static string FileName(string path)
        => path[(path.LastIndexOfAny(['\\', '/']) + 1)..];

    /// <summary>
    /// Needs a drive letter, colon and backslash plus at least one more character, so a bare "C:\"
    /// fails, as does any path with ".." or "/".
    /// </summary>
    static bool FullPath(string path)
        => path.Length > 3 && char.IsAsciiLetter(path[0]) && path[1] == ':'
           && path[2] == '\\' && !path.Contains("..") && !path.Contains('/');

    /// <summary>An exact file, or the file in every version folder that has it when a
    /// folder in the path ends with *.</summary>
    static IEnumerable<string> Find(string path, Func<string, bool> exists,
        Func<string, IEnumerable<string>> subfolders, bool keepAsIs = false)
    {
        // The magic word, `System`, is not a path.
        if (keepAsIs) { yield return path; yield break; }
        // Unexpanded tokens and relative paths give no results.
        if (!FullPath(path)) yield break;
        // Only the first "*\" is treated as a wildcard.
        var wild = path.IndexOf("*\\", StringComparison.Ordinal);
        // A plain path is returned only if exists says so.
        if (wild < 0) { if (exists(path)) yield return path; yield break; }
        // Every version folder, in order.
        var cut = path.LastIndexOf('\\', wild);
        var parent = path[..cut];
        var prefix = path[(cut + 1)..wild];
        var rest = path[(wild + 2)..];
        // Sorting is by text, so "app-6.0.10" comes before "app-6.0.9".
        foreach (var folder in subfolders(parent)
                     .Where(f => FileName(f.TrimEnd('\\')).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                     .Order(StringComparer.OrdinalIgnoreCase))
        {
            var candidate = folder.TrimEnd('\\') + "\\" + rest;
            if (exists(candidate)) yield return candidate;
        }
    }

    /// <summary>Where to look for each program, and who makes it.</summary>
    public static readonly IReadOnlyDictionary<string, (string[] Paths, string[] Publishers)> Catalog =
        new Dictionary<string, (string[], string[])>(StringComparer.OrdinalIgnoreCase)
        {
            // Keys ignore case, and patterns use Expand's tokens; a folder ending in * marks a
            // version folder.
            ["edge"] = (new[] { @"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe",
                                @"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe" }, new[] { Microsoft }),
            ["webview2"] = (new[] { @"%ProgramFiles(x86)%\Microsoft\EdgeWebView\Application\*\msedgewebview2.exe" }, new[] { Microsoft }),
            ["chrome"] = (new[] { @"%ProgramFiles%\Google\Chrome\Application\chrome.exe",
                                  @"%ProgramFiles(x86)%\Google\Chrome\Application\chrome.exe",
                                  @"%LocalAppData%\Google\Chrome\Application\chrome.exe" }, new[] { Google }),
            ["firefox"] = (new[] { @"%ProgramFiles%\Mozilla Firefox\firefox.exe",
                                   @"%ProgramFiles(x86)%\Mozilla Firefox\firefox.exe",
                                   @"%LocalAppData%\Mozilla Firefox\firefox.exe" }, new[] { Mozilla }),
            ["zoom"] = (new[] { @"%ProgramFiles%\Zoom\bin\Zoom.exe",
                                @"%AppData%\Zoom\bin\Zoom.exe" },
                new[] { "Zoom Video Communications, Inc.", "Zoom Communications, Inc." }),
            ["teams"] = (new[] { @"%LocalAppData%\Microsoft\Teams\current\Teams.exe" }, new[] { Microsoft }),
            ["word"] = (new[] { @"%ProgramFiles%\Microsoft Office\root\Office16\WINWORD.EXE" }, new[] { Microsoft }),
            ["excel"] = (new[] { @"%ProgramFiles%\Microsoft Office\root\Office16\EXCEL.EXE" }, new[] { Microsoft }),
            ["powerpoint"] = (new[] { @"%ProgramFiles%\Microsoft Office\root\Office16\POWERPNT.EXE" }, new[] { Microsoft }),
            ["onenote"] = (new[] { @"%ProgramFiles%\Microsoft Office\root\Office16\ONENOTE.EXE" }, new[] { Microsoft }),
            ["geogebra"] = (new[] { @"%LocalAppData%\GeoGebra_6\app-*\GeoGebra.exe" }, new[] { "International GeoGebra Institute" }),
        };

    /// <summary>
    /// Each entry must be a Catalog key, because the DoH step indexes Catalog with it.
    /// </summary>
    public static readonly string[] BaseApps = ["edge", "webview2", "chrome", "firefox"];

    /// <summary>What Windows itself needs: services, sign-in, updates, and Microsoft
    /// Defender, whose version folder changes.</summary>
    public static readonly (string Pattern, string Why)[] WindowsNeeds =
    [
        (@"%windir%\System32\svchost.exe", "Windows services"),
        ("System", "Windows"),
        (@"%windir%\System32\lsass.exe", "Windows sign-in"),
        (@"%windir%\System32\wuauclt.exe", "Windows Update"),
        (@"%windir%\System32\usoclient.exe", "Windows Update"),
        (@"%windir%\System32\MoUsoCoreWorker.exe", "Windows Update"),
        (@"%windir%\System32\backgroundTaskHost.exe", "Windows"),
        (@"%ProgramData%\Microsoft\Windows Defender\Platform\*\MsMpEng.exe", "Microsoft Defender"),
        (@"%ProgramData%\Microsoft\Windows Defender\Platform\*\MpCmdRun.exe", "Microsoft Defender"),
    ];

    /// <summary>Public encrypted DNS resolvers.</summary>
    public static readonly string[] DohAddresses =
    [
        "1.1.1.1", "1.0.0.1", "2606:4700:4700::1111", "2606:4700:4700::1001",
        "8.8.8.8", "8.8.4.4", "2001:4860:4860::8888", "2001:4860:4860::8844",
        "9.9.9.9", "149.112.112.112", "2620:fe::fe", "2620:fe::9",
        "208.67.222.222", "208.67.220.220",
        "94.140.14.14", "94.140.15.15", "185.228.168.168", "185.228.169.168"
    ];
}
