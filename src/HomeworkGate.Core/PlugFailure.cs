namespace HomeworkGate.Core;

/// <summary>A setup step that failed: what went wrong, and what to do about it.</summary>
public sealed class PlugFailure : Exception
{
    /// <summary>
    /// What is also the exception's Message. Fix is the next thing the person is told to do.
    /// </summary>
    public PlugFailure(PlugStep step, string what, string fix) : base(what)
    {
        Step = step;
        What = what;
        Fix = fix;
    }

    public PlugStep Step { get; }

    public string What { get; }

    public string Fix { get; }
}
