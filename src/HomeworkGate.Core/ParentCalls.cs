using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HomeworkGate.Core;

public sealed record ParentAsk(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("link")] string Link);

public sealed record ParentApproval(
    [property: JsonPropertyName("approved")] bool Approved,
    [property: JsonPropertyName("parent")] string Parent,
    [property: JsonPropertyName("until")] string? Until = null);

// The server turned a parent code down; ``Why`` is the short reason.
public sealed class ParentCodeRefused : Exception
{
    public ParentCodeRefused(string why, string message) : base(message)
    {
        Why = why;
    }

    public string Why { get; }
}

// A parent's approval, for as long as it holds.
public sealed record ParentSession(string Parent, DateTimeOffset Until)
{
    /// <summary>
    /// Not approved gives null. A server Until without an offset is read as UTC. A missing or
    /// unreadable Until falls back to start + Length; for example, now 12:00 UTC gives 12:05.
    /// </summary>
    public static ParentSession? From(ParentApproval answer, DateTimeOffset? now = null)
    {
        if (!answer.Approved)
        {
            return null;
        }
        DateTimeOffset start = now ?? DateTimeOffset.UtcNow;
        DateTimeOffset until = answer.Until is not null
            && DateTimeOffset.TryParse(answer.Until, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed)
                ? parsed
                : start + Length;
        return new ParentSession(answer.Parent, until);
    }

    /// <summary>
    /// Strictly before Until: at Until itself the session is over.
    /// </summary>
    public bool Active(DateTimeOffset? now = null) => (now ?? DateTimeOffset.UtcNow) < Until;

    public static readonly TimeSpan Length = TimeSpan.FromMinutes(5);
}

public static class ParentCalls
{
    /// <summary>
    /// Failures here throw HttpRequestException from EnsureSuccessStatusCode, not PrintRefused or
    /// ParentCodeRefused.
    /// </summary>
    public static async Task<ParentAsk?> AskParentAsync(this HttpClient http, string server, string token, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, server.TrimEnd('/') + "/api/device/parent-approval")
        {
            Content = JsonContent.Create(new { }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ParentAsk>(ct);
    }

    public static async Task<ParentApproval?> ParentApprovalAsync(this HttpClient http, string server, string token, long id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{server.TrimEnd('/')}/api/device/parent-approval/{id}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ParentApproval>(ct);
    }

    public static async Task<ParentApproval?> ParentCodeAsync(this HttpClient http, string server, string token, string code, CancellationToken ct = default) =>
        await (await PostCodeAsync(http, server.TrimEnd('/') + "/api/device/parent-code", token, code, ct)).Content.ReadFromJsonAsync<ParentApproval>(ct);

    public static async Task<string> ParentSignInAsync(this HttpClient http, string server, string token, string code, CancellationToken ct = default) =>
        (await (await PostCodeAsync(http, server.TrimEnd('/') + "/api/device/parent-sign-in", token, code, ct)).Content.ReadFromJsonAsync<SignInAnswer>(ct))!.Url;

    private static async Task<HttpResponseMessage> PostCodeAsync(HttpClient http, string url, string token, string code, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(new { code }),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            response = await http.SendAsync(request, ct);
        }
        catch (HttpRequestException e)
        {
            throw new ParentCodeRefused("unreachable", "The parent code wasn’t checked: no answer from Homework Gate (" + e.Message + "). Check the connection and try again.");
        }
        if (response.IsSuccessStatusCode)
        {
            return response;
        }
        // The server's wording is used for 429, 409 and anything unlisted. 404 and 403 always get
        // the fixed text.
        string? said = await Said(response, ct);
        // Why is one of: no_code, wrong, wait, nobody, unreachable.
        throw response.StatusCode switch
        {
            HttpStatusCode.NotFound => new ParentCodeRefused("no_code", "No parent code is set yet. A parent sets one on the parent page, under Devices."),
            HttpStatusCode.Forbidden => new ParentCodeRefused("wrong", "That’s not the parent code."),
            (HttpStatusCode)429 => new ParentCodeRefused("wait", said ?? "Too many wrong codes. Try again in a while."),
            HttpStatusCode.Conflict => new ParentCodeRefused("nobody", said ?? "The parent who set this code isn’t in the household any more."),
            _ => new ParentCodeRefused("unreachable", said ?? Unchecked((int)response.StatusCode)),
        };
    }

    private static string Unchecked(int status)
    {
        if (status >= 500)
        {
            // 502–504 are read as the server restarting. Any other 5xx is a fault on the server's
            // side.
            return status is >= 502 and <= 504
                ? "The parent code wasn’t checked: Homework Gate’s server isn’t answering right now (it may be restarting). Try again in a minute."
                : "The parent code wasn’t checked: something went wrong on our side, not this laptop’s connection. It’s been reported. Try again in a minute.";
        }
        // Statuses under 500 that aren't listed above just show their number.
        return $"The parent code wasn’t checked: Homework Gate turned it down ({status}).";
    }

    // The server's own wording, when its answer carries one.
    internal static async Task<string?> Said(HttpResponseMessage response, CancellationToken ct)
    {
        // A body that isn't JSON, including an empty one, gives null, and so does JSON without
        // "error".
        try
        {
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return document.RootElement.TryGetProperty("error", out JsonElement error) ? error.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record SignInAnswer([property: JsonPropertyName("url")] string Url);
}
