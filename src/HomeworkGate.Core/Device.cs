/*
 * Persists which child and panel this machine belongs to as indented JSON in the device file under
 * places.Root, and reads it back. A missing, unreadable or malformed file gives null rather than
 * an exception. Saving writes a .tmp sibling and then moves it over the target, so an interrupted
 * write leaves the earlier file in place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HomeworkGate.Core;

/// <summary>
/// Which child's machine this is: where it lives, and what it is called in
/// the panel's own words.
/// </summary>
public sealed record Device(
    [property: JsonPropertyName("server")] string Server,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("child")] string Child,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("nextdns_profile")] string NextDnsProfile,
    [property: JsonPropertyName("web")] string Web = "https://panel.example",
    [property: JsonPropertyName("local_filter")] bool LocalFilter = false)
{
    /// <summary>
    /// Worked out from Child rather than stored, so JsonIgnore keeps it out of the saved file.
    /// </summary>
    [JsonIgnore]
    public bool Assigned => !string.IsNullOrEmpty(Child);

    public static Device? Load(Places places)
    {
        try
        {
            return JsonSerializer.Deserialize<Device>(File.ReadAllText(places.DeviceFile));
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(Places places)
    {
        Directory.CreateDirectory(places.Root);
        var path = places.DeviceFile;
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        File.Move(temp, path, overwrite: true);
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
