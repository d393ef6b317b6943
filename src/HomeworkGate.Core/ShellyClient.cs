/*
 * Talks to Shelly plugs over HTTP by host address. InfoAsync identifies a device from GET /shelly,
 * and CallAsync sends one RPC request and turns a missing answer, a 401, a non-JSON body or an
 * error object into ShellyException. The Wi-Fi, network and install helpers are all made of
 * CallAsync calls. InstallAsync keeps a fixed order: find or create the script, stop an existing
 * one, upload the code in pieces, enable it, set the switch to start off, then start it. FoundPlug
 * records a plug either seen as its own network or reached on the home Wi-Fi.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HomeworkGate.Core;

public sealed record ShellyInfo(string Id, string Model, int Gen = 2, bool AuthEnabled = false);

public sealed class ShellyException(string message, bool locked = false) : Exception(message)
{
    /// <summary>
    /// True only for a 401 answer, which marks a plug protected by its own password.
    /// </summary>
    public bool Locked { get; } = locked;
}

/// What a Shelly plug speaks: `GET /shelly`, the Gen2/Gen3 `POST /rpc` surface, and the
/// Wi-Fi client's status. Addressed by host; finding a plug is not done here.
public sealed class ShellyClient(HttpClient http)
{
    /// The address every plug runs its own network on, whatever its name.
    public static string OwnNetworkHost => Environment.GetEnvironmentVariable("HG_PLUG_HOST") ?? "192.168.33.1";

    /// Name of the script on the plug.
    public const string ScriptName = "Homework Gate";

    public async Task<ShellyInfo> InfoAsync(string host, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // The limit is five seconds by default. It is linked to the caller's token and shared by
        // the request and the body read.
        using var cts = Timed(timeout ?? TimeSpan.FromSeconds(5), ct);
        HttpResponseMessage response;
        // A timeout and a caller cancellation both surface as TaskCanceledException, so both end
        // up as the same not-answered error.
        try { response = await http.GetAsync($"http://{host}/shelly", cts.Token); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { throw new ShellyException($"Nothing answered at {host}."); }
        using (response)
        {
            JsonNode? doc = null;
            try
            { doc = JsonNode.Parse(await response.Content.ReadAsStringAsync(cts.Token)); }
            catch (JsonException) { }
            var id = doc?["id"]?.GetValue<string>();
            // An unparsable body leaves doc null and lands here as not a Shelly plug, as does any
            // non-200 status.
            if (response.StatusCode != HttpStatusCode.OK || string.IsNullOrEmpty(id))
                throw new ShellyException($"What answered at {host} isn’t a Shelly plug.");
            // The id is lower-cased; a missing model, generation or auth flag falls back to empty,
            // 2 and false.
            return new(id.ToLowerInvariant(), doc?["model"]?.GetValue<string>() ?? "",
                       doc?["gen"]?.GetValue<int>() ?? 2, doc?["auth_en"]?.GetValue<bool>() ?? false);
        }
    }

    public async Task<JsonObject> CallAsync(string host, string method, object? parameters = null, CancellationToken ct = default)
    {
        using var cts = Timed(TimeSpan.FromSeconds(10), ct);
        // Parameters default to an empty object; the @ is needed because params is a C# keyword.
        var body = JsonSerializer.Serialize(new { id = 1, src = "hg", method, @params = parameters ?? new { } });
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsync($"http://{host}/rpc",
                new StringContent(body, Encoding.UTF8, "application/json"), cts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { throw new ShellyException($"Nothing answered at {host}."); }
        using (response)
        {
            // This is checked before the body is read, so a password-protected plug reports Locked
            // rather than a parse error.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new ShellyException("The plug has a password of its own set.", locked: true);
            JsonObject? doc = null;
            try
            { doc = JsonNode.Parse(await response.Content.ReadAsStringAsync(cts.Token)) as JsonObject; }
            catch (JsonException) { }
            if (doc is null) throw new ShellyException($"The plug refused {method}: answered {(int)response.StatusCode} without JSON");
            if (doc["error"] is JsonObject error)
                throw new ShellyException($"The plug refused {method}: " + (error["message"]?.GetValue<string>() ?? $"error {error["code"]}"));
            // A reply without a result object gives an empty one, so callers reading fields get
            // null instead of an exception.
            return doc["result"] as JsonObject ?? new();
        }
    }

    /// Hand the plug the home Wi-Fi as its client network.
    public Task SetWifiAsync(string host, string ssid, string password, CancellationToken ct = default) => CallAsync(host, "Wifi.SetConfig", new
    {
        config = new
        {
            sta = new
            {
                ssid,
                pass = password,
                enable = true,
            },
        },
    }, ct);

    /// The Wi-Fi client's status and its address; the address is null until it has one.
    public async Task<(string Status, string? Address)> WifiStatusAsync(string host, CancellationToken ct = default)
    {
        var result = await CallAsync(host, "Wifi.GetStatus", null, ct);
        return (result["status"]?.GetValue<string>() ?? "", result["sta_ip"]?.GetValue<string>());
    }

    /// Switch the plug's own network off.
    public Task CloseOwnNetworkAsync(string host, CancellationToken ct = default) =>
        CallAsync(host, "Wifi.SetConfig", new { config = new { ap = new { enable = false } } }, ct);

    /// Put the program on the plug as a named script, replacing one of that name, and
    /// start it. Returns the script's id.
    public async Task<int> InstallAsync(string host, string script, CancellationToken ct = default)
    {
        var listed = await CallAsync(host, "Script.List", null, ct);
        var scripts = listed["scripts"] as JsonArray ?? new JsonArray();
        int id;
        // Reuses the id of the first script with this name and stops it before its code is
        // replaced.
        if (scripts.FirstOrDefault(s => s?["name"]?.GetValue<string>() == ScriptName)?["id"]?.GetValue<int>() is { } existing)
        {
            id = existing;
            await CallAsync(host, "Script.Stop", new { id }, ct);
        }
        else
        {
            var created = await CallAsync(host, "Script.Create", new { name = ScriptName }, ct);
            id = (created["id"] ?? throw new ShellyException("The plug refused Script.Create: no id came back")).GetValue<int>();
        }
        var index = 0;
        // Only the first piece has append false, which replaces the old code; later pieces add to
        // it. A 2,500-byte ASCII script goes up as 1,024, 1,024 and 452 bytes in three calls.
        foreach (var piece in Pieces(script)) await CallAsync(host, "Script.PutCode", new { id, code = piece, append = index++ > 0 }, ct);
        await CallAsync(host, "Script.SetConfig", new { id, config = new { enable = true } }, ct);
        // The script drives the switch, so the switch starts off.
        await CallAsync(host, "Switch.SetConfig", new { id = 0, config = new { initial_state = "off" } }, ct);
        await CallAsync(host, "Script.Start", new { id }, ct);
        return id;
    }

    /// Pieces of at most `bytes` UTF-8 bytes, cut between text elements so no character
    /// is split.
    public static List<string> Pieces(string text, int bytes = 1024)
    {
        var pieces = new List<string>();
        var current = new StringBuilder();
        var size = 0;
        // Walking text elements keeps combining sequences and surrogate pairs whole.
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            var element = (string)elements.Current;
            var width = Encoding.UTF8.GetByteCount(element);
            // The Length check keeps an element wider than the limit from leaving an empty piece;
            // that element goes into a piece of its own, larger than the limit. Empty text gives
            // no pieces.
            if (size + width > bytes && current.Length > 0)
            {
                pieces.Add(current.ToString());
                current.Clear();
                size = 0;
            }
            current.Append(element);
            size += width;
        }
        if (current.Length > 0) pieces.Add(current.ToString());
        return pieces;
    }

    /// <summary>
    /// The caller owns and disposes the returned source.
    /// </summary>
    static CancellationTokenSource Timed(TimeSpan after, CancellationToken ct)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(after);
        return cts;
    }
}

public sealed record FoundPlug(string Id, string Model, string? OwnNetwork, string? Host, string? AddedAs = null)
{
    /// <summary>
    /// A plug seen only as its network uses that SSID as both its id and its network, with no host
    /// yet.
    /// </summary>
    public static FoundPlug New(string ssid) => new(ssid, "", ssid, null);
    public static FoundPlug OnWifi(ShellyInfo info, string host, string addedAs) => new(info.Id, info.Model, null, host, addedAs);

    public bool IsNew => OwnNetwork is not null;

    public string Kind
    {
        get
        {
            var model = (Model + " " + Id).ToLowerInvariant();
            // Model and id are searched together in lower case and in this order, so a US or S4PL
            // match wins before the Plus fallback.
            if (model.Contains("plugus") || model.Contains("s4pl")) return "Shelly Plug US Gen4";
            if (model.Contains("plugsg3") || model.Contains("plugsg4")) return "Shelly Plug S";
            return model.Contains("plus") ? "Shelly Plus plug" : "Shelly plug";
        }
    }
}
