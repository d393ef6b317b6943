/*
 * Records one print job: its file and start time are fixed at creation, and its step, id, title
 * and finish time are set only within this assembly.
 */
namespace HomeworkGate.Core;

public sealed class PrintJob
{
    public PrintJob(string file, DateTime started)
    {
        File = file;
        Started = started;
        Title = "";
    }

    public string File { get; }

    public DateTime Started { get; }

    public PrintStep Step { get; internal set; }

    public long? Id { get; internal set; }

    public string Title { get; internal set; }

    public DateTime? Done { get; internal set; }
}
