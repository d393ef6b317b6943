/*
 * Defines the lock state with its time-limited assistant domain and app allowances, and stores it
 * as indented JSON at a path the caller supplies. Load gives null for a missing, unreadable or
 * malformed file. Save creates the parent directory, writes a .tmp sibling and moves it over the
 * target.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HomeworkGate.Core;

/// <summary>
/// Until is an absolute instant with its offset, unlike LockRules.Until, which is kept as a string.
/// </summary>
public sealed record AssistantAllow(
    [property: JsonPropertyName("domain")] string Domain,
    [property: JsonPropertyName("until")] DateTimeOffset Until);

/// <summary>
/// Same shape as AssistantAllow, keyed by app name instead of domain.
/// </summary>
public sealed record AssistantApp(
    [property: JsonPropertyName("app")] string App,
    [property: JsonPropertyName("until")] DateTimeOffset Until);

/// <summary>What the Agent writes down so the gate holds across network changes and restarts.</summary>
public sealed record LockRules(
    [property: JsonPropertyName("locked")] bool Locked,
    [property: JsonPropertyName("until")] string Until,
    [property: JsonPropertyName("why")] string Why,
    [property: JsonPropertyName("allow")] IReadOnlyList<string> Allow,
    [property: JsonPropertyName("block")] IReadOnlyList<string> Block,
    [property: JsonPropertyName("assistant_allow")] IReadOnlyList<AssistantAllow> AssistantAllow,
    [property: JsonPropertyName("check_again_seconds")] int CheckAgainSeconds,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("apps")] IReadOnlyList<string>? Apps = null,
    [property: JsonPropertyName("assistant_apps")] IReadOnlyList<AssistantApp>? AssistantApps = null,
    [property: JsonPropertyName("app_lock")] bool AppLockOn = false)
{
    /// <summary>
    /// Used only when writing; Load reads with default options and matches names through the
    /// JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Null when missing, so the caller decides what no rules means.</summary>
    public static LockRules? Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<LockRules>(File.ReadAllText(path));
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(string path)
    {
        // The temp file is written beside the target, so that directory must exist first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        // overwrite: true lets a later Save replace an existing file instead of throwing.
        File.Move(temp, path, overwrite: true);
    }
}
