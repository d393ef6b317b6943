using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace HomeworkGate.Core;

// This build: the version before any '+', and the build number, which is 0 for a developer build.
public sealed record AppInfo(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build")] int Build)
{
    public static AppInfo Of(Assembly assembly)
    {
        // The '+' and anything after it is dropped, so "1.4.2+abc" gives "1.4.2". Without the
        // informational attribute the assembly version is used, and without that an empty string.
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
            ?? assembly.GetName().Version?.ToString() ?? "";
        var build = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "Build")?.Value;
        // A missing or non-numeric "Build" metadata value gives 0, the developer-build number.
        return new AppInfo(version, int.TryParse(build, out var number) ? number : 0);
    }
}

// A newer build the server offers, and the SHA-256 its file must have.
public sealed record UpdateOffer(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build")] int Build,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256)
{
    public bool Matches(string path)
    {
        using var sha = SHA256.Create();
        using var file = File.OpenRead(path);
        // Convert.ToHexString writes upper case, so the comparison ignores case to accept an offer
        // whose sha256 is lower case.
        return string.Equals(Convert.ToHexString(sha.ComputeHash(file)), Sha256, StringComparison.OrdinalIgnoreCase);
    }
}

// A program the firewall lets out while the lock is on; Publishers are the signers it must have (none: anyone).
public sealed record AllowedProgram(string Path, string Why, IReadOnlyList<string> Publishers);
