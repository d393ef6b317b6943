// The print spool's intake (DESIGN.md §8) — shared, OS-free: the bridge and the prep PC run the
// same code against their own directories, and the tests drive it against a temp directory. This
// file knows nothing about sockets, drivers, or Windows.
//
// printed/ is filled by the virtual printer; the bridge sorts each finished job into outbox/ under a
// timestamped name, which — not the driver's name — is what lands as file.pdf, so clicking any
// trailing job still produces a single, identifiable upload. We wait for the driver to release the
// spool file (a write lock) and for its size to hold steady across a quiet period before taking it;
// a job still being drawn is left alone and retried next time.
namespace HomeworkGate.Core;

/// <summary>Watches <c>printed/</c> and moves each finished job into <c>outbox/</c> (DESIGN.md §8).</summary>
/// <remarks>OS-free: the bridge and the prep PC run the same code against their own directories, and
/// the tests drive it against a temp directory.</remarks>
public sealed class Spool(Places places, TimeProvider? clock = null)
{
    private readonly Places _places = places;
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    // What was in printed/ on the previous pass, with its length and when it settled there. A file
    // must hold the same length across a quiet period before we take it (DESIGN.md §8).
    private readonly Dictionary<string, (long Length, DateTimeOffset At)> _seen = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How long a file must hold the same size before we take it.</summary>
    public TimeSpan Settle { get; init; } = TimeSpan.FromSeconds(1.5);

    /// <summary>One pass: move every job that has finished into outbox/. Returns the paths it took.</summary>
    public IReadOnlyList<string> Collect()
    {
        if (!Directory.Exists(_places.Printed)) return [];
        // One reading per pass, so every job moved in this pass gets the same timestamp prefix,
        // and the settle check compares against it.
        var now = _clock.GetUtcNow();
        var taken = new List<string>();
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Ordinal order keeps the pass deterministic, and jobs moved together then differ only by
        // their original name.
        foreach (var path in Directory.GetFiles(_places.Printed, "*.pdf").Order(StringComparer.Ordinal))
        {
            present.Add(path);
            long length;
            try { length = new FileInfo(path).Length; }
            catch (IOException) { continue; } // gone between the listing and here

            // The first sighting only records the file, so a job is never taken on the pass that
            // finds it.
            if (!_seen.TryGetValue(path, out var s) || s.Length != length)
            {
                _seen[path] = (length, now); // new, or still growing: start (or restart) the clock
                continue;
            }
            // With Settle at 1.5 s, a file first seen at t=0 is taken on the first pass at t≥1.5
            // where its length still matches. An empty file is never taken.
            if (length == 0 || now - s.At < Settle) continue; // not settled yet

            // The driver releases its handle at EndDoc on a good run; if it holds the file, it is
            // still drawing it — wait for the next pass.
            try { using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { continue; }

            Directory.CreateDirectory(_places.Outbox);
            // The yyyyMMdd-HHmmss-fff prefix makes ordinal name order follow move order, which
            // Pending relies on for oldest first.
            var dest = Path.Combine(_places.Outbox, $"{now:yyyyMMdd-HHmmss-fff}-{Path.GetFileName(path)}");
            File.Move(path, dest); // same volume (DESIGN.md "Where things live"), so rename-atomic
            _seen.Remove(path);
            taken.Add(dest);
        }

        // Drops files no longer listed, so a file that comes back starts its clock again.
        foreach (var gone in _seen.Keys.Where(k => !present.Contains(k)).ToList()) _seen.Remove(gone);
        return taken;
    }

    /// <summary>Everything waiting in outbox/, oldest first. A job beyond the first is the student
    /// clicking Print a second time (DESIGN.md §8).</summary>
    public IReadOnlyList<string> Pending()
        => Directory.Exists(_places.Outbox)
            ? Directory.GetFiles(_places.Outbox, "*.pdf").Order(StringComparer.Ordinal).ToList()
            : [];

    /// <summary>Takes a job over the wire: it is sent, so it leaves the spool (DESIGN.md §8).</summary>
    public static void Sent(string path) => File.Delete(path);
}
