/*
 * Wraps the laptop's HTTP calls to the Homework Gate server and the JSON shapes they return. Every
 * public call goes through SendAsync, which joins the server base and the path, adds a Bearer
 * header when a token is given, and turns any non-success status into a PrintRefused carrying that
 * status and the server's message or a fallback. Pairing calls pass no token, since the laptop has
 * none yet; the device calls pass the saved device token. A 204 reply comes back as null, and most
 * callers assert non-null with `!`.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace HomeworkGate.Core;

// The server said no. ``Unlinked``: this laptop's token isn't linked to a household any more.
// A refusal is a failed request, so a caller that only knows those (setup's check of a laptop set
// up before) treats it as one.
public sealed class PrintRefused(HttpStatusCode status, string message) : HttpRequestException(message)
{
    /// <summary>
    /// Kept so callers can pick out one status, as PrintStatusAsync does with 410 Gone.
    /// </summary>
    public HttpStatusCode Status { get; } = status;

    /// <summary>
    /// True only for a 401 reply; any other refusal, 403 included, leaves it false.
    /// </summary>
    public bool Unlinked => Status == HttpStatusCode.Unauthorized;
}

/// <summary>
/// Id is the number later passed to PrintStatusAsync to follow this job.
/// </summary>
public sealed record Printed(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("reading")] bool Reading);

public sealed record PrintStatus(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("reading")] bool Reading);

public sealed record KnownPlug(
    [property: JsonPropertyName("shelly_id")] string ShellyId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("what")] string What);

public sealed record PlugAdded(
    [property: JsonPropertyName("device")] KnownPlug Device,
    [property: JsonPropertyName("script")] string Script,
    [property: JsonPropertyName("replaced")] bool Replaced);

// A link that signs the child in, then goes on to ``path`` on the site.
public sealed record StudentLink([property: JsonPropertyName("url")] string Url)
{
    /// <summary>
    /// A path of "/tonight" on a Url with no query gives Url + "?next=%2Ftonight", since
    /// EscapeDataString also encodes '/'. A Url that already has a query gets "&amp;next=..."
    /// instead. An empty or null path returns Url unchanged.
    /// </summary>
    public string To(string path) =>
        string.IsNullOrEmpty(path) ? Url : Url + (Url.Contains('?') ? "&" : "?") + "next=" + Uri.EscapeDataString(path);
}

public sealed record ChildName([property: JsonPropertyName("name")] string Name);

public sealed record DeviceConfig(
    [property: JsonPropertyName("child")] ChildName? Child,
    [property: JsonPropertyName("nextdns_profile")] string? NextDnsProfile,
    [property: JsonPropertyName("local_filter")] bool LocalFilter);

public sealed record Pairing(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("poll")] string Poll,
    [property: JsonPropertyName("link")] string? Link);

public sealed record PairingState(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("token")] string? Token);

// The laptop's calls to the Homework Gate server: pairing under /api/devices/pair, the rest
// under /api/device with the device's token.
public sealed class Api(HttpClient http, string server)
{
    public async Task<Printed> PrintAsync(string token, string file)
    {
        // The whole file is read into memory and always labelled application/pdf, whatever its
        // extension; the part is named "file" and carries the file's own name.
        var content = new MultipartFormDataContent();
        var pdf = new ByteArrayContent(File.ReadAllBytes(file));
        pdf.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        content.Add(pdf, "file", Path.GetFileName(file));
        return (await SendAsync<Printed>(HttpMethod.Post, "/api/device/print", token, content))!;
    }

    // Null once the server has given up reading it.
    public async Task<PrintStatus?> PrintStatusAsync(string token, long id)
    {
        // Only 410 Gone becomes null; every other refusal still throws.
        try
        {
            return await SendAsync<PrintStatus>(HttpMethod.Get, $"/api/device/print/{id}", token);
        }
        catch (PrintRefused r) when (r.Status == HttpStatusCode.Gone)
        {
            return null;
        }
    }

    /// <summary>
    /// The body is one JSON object with the report, which may be null, and this build's version and
    /// build number.
    /// </summary>
    public async Task<LockRules> CheckInAsync(string token, LockReport? report, AppInfo app) =>
        (await SendAsync<LockRules>(HttpMethod.Post, "/api/device/check-in", token, JsonContent.Create(new { report, version = app.Version, build = app.Build })))!;

    // Null when there is nothing newer.
    public Task<UpdateOffer?> UpdateAsync(string token, AppInfo app) =>
        SendAsync<UpdateOffer>(HttpMethod.Post, "/api/device/update", token, JsonContent.Create(app));

    public async Task<List<KnownPlug>> PlugsAsync(string token, CancellationToken ct = default) =>
        (await SendAsync<List<KnownPlug>>(HttpMethod.Get, "/api/device/plugs", token, ct: ct))!;

    /// <summary>
    /// The plug's id goes out as shelly_id, matching the name KnownPlug reads back.
    /// </summary>
    public async Task<PlugAdded> AddPlugAsync(string token, string name, string what, string shellyId, string model) =>
        (await SendAsync<PlugAdded>(HttpMethod.Post, "/api/device/plugs", token, JsonContent.Create(new { name, what, shelly_id = shellyId, model })))!;

    public async Task<StudentLink> StudentLinkAsync(string token) =>
        (await SendAsync<StudentLink>(HttpMethod.Post, "/api/device/student-link", token))!;

    public async Task<DeviceConfig> ConfigAsync(string token, CancellationToken ct = default) =>
        (await SendAsync<DeviceConfig>(HttpMethod.Get, "/api/device/config", token, ct: ct))!;

    /// <summary>
    /// No token is sent, so the server has only the laptop's name to go on.
    /// </summary>
    public async Task<Pairing> StartPairingAsync(string name, CancellationToken ct = default) =>
        (await SendAsync<Pairing>(HttpMethod.Post, "/api/devices/pair", null, JsonContent.Create(new { name }), ct))!;

    /// <summary>
    /// The poll value is escaped because it becomes a single path segment.
    /// </summary>
    public async Task<PairingState> PollAsync(string poll, CancellationToken ct = default) =>
        (await SendAsync<PairingState>(HttpMethod.Get, "/api/devices/pair/" + Uri.EscapeDataString(poll), null, ct: ct))!;

    /// <summary>
    /// Any body is read as object and thrown away; a refusal still throws PrintRefused.
    /// </summary>
    public Task RemovedAsync(string token) => SendAsync<object>(HttpMethod.Post, "/api/device/removed", token);

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, string? token, HttpContent? content = null, CancellationToken ct = default)
    {
        // TrimEnd keeps a server saved with a trailing '/' from producing "//api/...".
        using var request = new HttpRequestMessage(method, server.TrimEnd('/') + path) { Content = content };
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        using HttpResponseMessage response = await http.SendAsync(request, ct);
        // For a 503 with no message from ParentCalls.Said, the text is "Homework Gate turned it
        // down (503).".
        if (!response.IsSuccessStatusCode)
        {
            throw new PrintRefused(response.StatusCode,
                await ParentCalls.Said(response, ct) ?? $"Homework Gate turned it down ({(int)response.StatusCode}).");
        }
        // A 204 returns default without reading the body; any other success is deserialized as T.
        return response.StatusCode == HttpStatusCode.NoContent ? default : await response.Content.ReadFromJsonAsync<T>(ct);
    }
}
