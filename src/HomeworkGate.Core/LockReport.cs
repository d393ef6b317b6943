using System.Text.Json.Serialization;

namespace HomeworkGate.Core;

// What the laptop tells the server about its lock.
public sealed record LockReport(
    [property: JsonPropertyName("dns")] string Dns,
    [property: JsonPropertyName("detail")] string Detail,
    [property: JsonPropertyName("locked")] bool? Locked,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("apps")] string Apps = "");
