// The bridge's OpenTelemetry setup (DESIGN.md §11): what did this PC just do and did anything fail,
// shipped as OpenTelemetry logs to OpenObserve on the server.
//
// Every entry carries the install's id and resource tags, so an install's whole story is one filter
// on hg.install_id away.
namespace HomeworkGate.Core;

using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;

/// <summary>
/// What the bridge bakes in for the shipper: where logs go, what token sits next to the URL
/// (DESIGN.md §11's pragmatic floor), and the identity and resource tags every entry carries.
/// </summary>
public sealed record TelemetryOptions(
    string Endpoint, string Headers,
    string ServiceName, string Version, string InstallId, string? Environment, string Arch);

/// <summary>What OpenTelemetry needs to know, having applied an operator's overrides from the environment.</summary>
public sealed record TelemetrySettings(Uri LogsEndpoint, string Headers);

/// <summary>Turns the baked-in defaults into what OpenTelemetry needs to know (DESIGN.md §11).</summary>
public static class Telemetry
{
    /// <summary>What this build is linked to: a development install ships it under another instrument name so the two do not share the graphs (DESIGN.md §11).</summary>
    public const string ProductionServer = "https://api.schoolprint.example";

    /// <summary>The environment this install reports as: the server the installer linked it to, or else the one given as an override (DESIGN.md §11).</summary>
    public static string EnvironmentFor(string? linkedServer, string? serverOverride)
    {
        // A linked server wins over the override, and neither means production. A trailing '/' is
        // trimmed and case is ignored, so "…example/" still counts as production.
        var server = (linkedServer ?? serverOverride ?? ProductionServer).TrimEnd('/');
        return string.Equals(server, ProductionServer, StringComparison.OrdinalIgnoreCase)
            ? "production" : "development";
    }

    /// <summary>
    /// This PC's architecture — <c>host.arch</c>, which every entity carries as per-entity vitals
    /// (DESIGN.md §11). x64 is what the installer is baked for: a 32-bit Windows refuses it.
    /// </summary>
    public static string Arch() => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>Every entry carries enough to answer "which PC, on which release, and did it do more than once" (DESIGN.md §11).</summary>
    public static IReadOnlyList<KeyValuePair<string, object>> Attributes(TelemetryOptions o) =>
    [
        new("hg.install_id", o.InstallId),
        new("deployment.environment", o.Environment!),
        new("os.type", "windows"),
        new("host.arch", o.Arch),
    ];

    /// <summary>
    /// What to ship to, or none. An operator's OpenTelemetry variables outrank what was baked in:
    /// pointing at a collector is an OpenTelemetry environment signal, not an install parameter.
    /// </summary>
    public static TelemetrySettings? Settings(TelemetryOptions baked, Func<string, string?> env)
    {
        Uri? logs = null;
        var logsEnv = Trimmed(env("OTEL_EXPORTER_OTLP_LOGS_ENDPOINT"));
        // A malformed value makes new Uri throw UriFormatException.
        if (logsEnv is not null) logs = new Uri(logsEnv); // the signal-specific variable is used as written (AddOtlpExporter's rule)
        else if ((Trimmed(env("OTEL_EXPORTER_OTLP_ENDPOINT")) ?? Trimmed(baked.Endpoint)) is { } baseUrl)
            logs = new Uri(baseUrl.TrimEnd('/') + "/v1/logs");
        // With all three sources blank, nothing is shipped.
        if (logs is null) return null;

        // The logs-specific headers variable stands alone — the two do not merge (AddOtlpExporter).
        var raw = Trimmed(env("OTEL_EXPORTER_OTLP_LOGS_HEADERS")) ?? Trimmed(env("OTEL_EXPORTER_OTLP_HEADERS")) ?? Trimmed(baked.Headers) ?? "";
        // Values are percent-decoded, so "Authorization=Basic%20abc" becomes "Authorization=Basic
        // abc".
        return new TelemetrySettings(logs, Uri.UnescapeDataString(raw));
    }

    /// <summary>
    /// Starts the pipeline, or returns null when there is nowhere to send (a PC this build was never
    /// pointed at). The factory buffers what the exporter cannot take yet, so the caller owns its
    /// disposal. <paramref name="wrap"/> decorates the exporter, so a caller can observe exports
    /// without reaching into OpenTelemetry.
    /// </summary>
    public static ILoggerFactory? Start(TelemetryOptions o, string? retryDir = null, Func<BaseExporter<LogRecord>, BaseExporter<LogRecord>>? wrap = null, Func<string, string?>? env = null)
    {
        var settings = Settings(o, env ?? Environment.GetEnvironmentVariable);
        if (settings is null) return null;

        // A batch the collector is briefly unreachable for is held in a directory and spent when the
        // collector is back — OpenTelemetry's own experimental retry (DESIGN.md §11). The environment
        // is read when the exporter is created, so it is set before that.
        if (retryDir is not null)
            try
            {
                Directory.CreateDirectory(retryDir);
                // These variables are process-wide, so every OTLP exporter created afterwards in
                // this process sees them as well.
                Environment.SetEnvironmentVariable("OTEL_DOTNET_EXPERIMENTAL_OTLP_RETRY", "disk");
                Environment.SetEnvironmentVariable("OTEL_DOTNET_EXPERIMENTAL_OTLP_DISK_RETRY_DIRECTORY_PATH", retryDir);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // No retry directory means no retry: the shipper still runs, sending what it can.

        var exporterOptions = new OtlpExporterOptions();
        Configure(exporterOptions, settings);
        BaseExporter<LogRecord> baseExporter = new OtlpLogExporter(exporterOptions);
        // Whatever wrap returns is what the batch processor exports through and owns.
        if (wrap is not null) baseExporter = wrap(baseExporter);

        return LoggerFactory.Create(b => b.AddOpenTelemetry(options =>
        {
            // This starts from an empty resource instead of the SDK default, so the resource
            // carries the service plus the tags from Attributes.
            options.SetResourceBuilder(ResourceBuilder.CreateEmpty()
                .AddService(o.ServiceName, serviceVersion: o.Version)
                .AddAttributes(Attributes(o)));
            options.IncludeFormattedMessage = true; // otherwise the body is a template: "Published event '{eventid}'" with no number in it — a timeline nobody reads (HTE-iktb)
            // Up to 2048 records are queued, exported every 5 s or whenever 512 are waiting, and
            // each export gets 30 s. Records arriving while the queue is full are dropped.
            options.AddProcessor(new BatchLogRecordExportProcessor(
                baseExporter,
                maxQueueSize: 2048, scheduledDelayMilliseconds: 5000, exporterTimeoutMilliseconds: 30000, maxExportBatchSize: 512));
        }).SetMinimumLevel(LogLevel.Information));
    }

    /// <summary>OTLP/HTTP with protobuf.</summary>
    public static void Configure(OtlpExporterOptions e, TelemetrySettings s)
    {
        e.Endpoint = s.LogsEndpoint;
        e.Protocol = OtlpExportProtocol.HttpProtobuf;
        e.Headers = s.Headers;
    }

    /// <summary>Export attempts waiting out an unreachable collector, for the trouble view: the only number a user can act on (DESIGN.md §11).</summary>
    public static int Held(string retryDir)
    {
        try
        {
            if (!Directory.Exists(retryDir)) return 0;
            // The disk retry's filenames: timestamp@exporter_endpoint.blob, and name.failed.blob once
            // discarded — which is gone anyway, the retry deletes those oldest-first.
            var names = Directory.EnumerateFiles(retryDir, "*", SearchOption.AllDirectories).Select(Path.GetFileName);
            return names.Count(n => n!.EndsWith(".blob", StringComparison.Ordinal) || n.Contains(".blob@", StringComparison.Ordinal));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; } // the PC answers "no", not "error"
    }

    /// <summary>
    /// A whitespace-only value counts as unset.
    /// </summary>
    internal static string? Trimmed(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim(); // the bridge's value rule
}
