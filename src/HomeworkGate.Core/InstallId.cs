// The install id — DESIGN.md §11's naming for each PC. Started by the handshake, recorded by the
// observability pipeline, filtered in OpenObserve. No PII otherwise: paths stay out of every log.
namespace HomeworkGate.Core;

/// <summary>The install's id — a GUID written at first run, kept beside the data (DESIGN.md §11).</summary>
public static class InstallId
{
    /// <summary>The id in the store, creating it on first use. "unknown" if the store refuses the write.</summary>
    public static string Get(Places places)
    {
        var path = Path.Combine(places.Root, "install-id");
        try
        {
            // A file that exists but does not hold a GUID is overwritten with a new id rather than
            // reported.
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var existing)) return existing.ToString();
            // On first run the data root may not exist yet.
            Directory.CreateDirectory(places.Root);
            var id = Guid.NewGuid().ToString();
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return "unknown"; }
    }
}
