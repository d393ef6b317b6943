/*
 * Tracks each printed file through sending, waiting offline, being read, and ready or failed, and
 * turns a job into the two status lines shown for it. Sending opens or reuses a job, Waiting and
 * Sent move the newest matching unfinished job on, and Checked applies a later status poll only to
 * jobs still being read. Ready and Failed jobs stamp Done and stay listed until Closed removes
 * them.
 */
using System.Linq;

namespace HomeworkGate.Core;

public sealed class PrintJobs
{
    public const int UsualReadSeconds = 15;
    private readonly List<PrintJob> _jobs = [];

    public IReadOnlyList<PrintJob> All => _jobs;
    public IEnumerable<PrintJob> Reading => _jobs.Where(j => j.Step == PrintStep.Reading);

    /// We are about to POST the file.
    public PrintJob Sending(string file, DateTime now)
    {
        // A retry for the same file reuses its unfinished job, so Started stays at the first
        // attempt and the clock keeps counting from there.
        var job = _jobs.FirstOrDefault(j => j.File == file && j.Step is PrintStep.Sending or PrintStep.Waiting);
        if (job is null) _jobs.Add(job = new(file, now));
        job.Step = PrintStep.Sending;
        return job;
    }

    public void Waiting(string file)
    {
        var job = _jobs.LastOrDefault(j => j.File == file && j.Step == PrintStep.Sending);
        if (job is not null) job.Step = PrintStep.Waiting;
    }

    /// The upload answered. It names the draft and tells us whether the inbox has read it.
    public void Sent(string file, Printed printed, DateTime now)
    {
        var job = _jobs.LastOrDefault(j => j.File == file && j.Step is PrintStep.Sending or PrintStep.Waiting);
        if (job is null) return;
        job.Id = printed.Id;
        job.Title = printed.Title;
        if (printed.Reading) job.Step = PrintStep.Reading;
        else Read(job, printed.Title, now);
    }

    public void Checked(PrintJob job, PrintStatus? status, DateTime now)
    {
        if (job.Step != PrintStep.Reading) return;
        // A null status means the check found nothing, so the job fails and its clock stops.
        if (status is null) { job.Step = PrintStep.Failed; job.Done = now; }
        else if (!status.Reading) Read(job, status.Title, now);
    }

    static void Read(PrintJob job, string title, DateTime now)
    {
        job.Step = PrintStep.Ready;
        job.Title = title;
        job.Done = now;
    }

    public void Closed() => _jobs.RemoveAll(j => j.Step is PrintStep.Ready or PrintStep.Failed);

    /// First line and the grey line that sits under it. The timer counts up.
    /// Past the usual time we still say nothing is wrong.
    public static (string First, string Second) Line(PrintJob job, DateTime now)
    {
        var name = string.IsNullOrWhiteSpace(job.Title) || job.Title == "New assignment" ? "Your print" : $"“{job.Title}”";
        // Finished jobs measure up to Done, so the clock freezes there; a negative span shows as
        // zero. Example: 75 s gives 1:15.
        var seconds = (int)Math.Max(0, ((job.Done ?? now) - job.Started).TotalSeconds);
        var clock = $"{seconds / 60}:{seconds % 60:00}";
        // Reading switches to the slower wording only after 45 s, three times the usual figure it
        // quotes.
        return job.Step switch
        {
            PrintStep.Sending => ("Sending your print…", $"{clock} · going to your inbox"),
            PrintStep.Waiting => ("Waiting to send your print", "No connection right now. It sends by itself when there is."),
            PrintStep.Reading => ($"{name}: reading it…",
                                  seconds <= 45 ? $"{clock} · usually about {UsualReadSeconds} s"
                                                : $"{clock} · taking longer than usual (about {UsualReadSeconds} s)"),
            PrintStep.Ready => ($"{name} is in your inbox", "Put it on a day and give it its class there."),
            _ => ("Your print couldn’t be read", "Print it again. If it keeps happening, tell a parent."),
        };
    }
}
