/*
 * Derives every gate path from one root folder and logs timestamped, level-tagged lines to a file
 * under that root and to an optional ILogger. Ensure creates the printed and outbox folders, but
 * Log creates the root itself before each append, so logging works before Ensure runs. Every line
 * passes through Redact first, so the file and the logger both get the redacted text.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace HomeworkGate.Core;

// Where the gate keeps its files, and its log.
public sealed class Places
{
    public Places(string root)
    {
        Root = root;
    }

    public string Root { get; }

    public string Printed => Path.Combine(Root, "printed");

    public string Outbox => Path.Combine(Root, "outbox");

    public string DeviceFile => Path.Combine(Root, "device.json");

    public string LogFile => Path.Combine(Root, "homework-gate.log");

    /// <summary>
    /// Root sits in the machine-wide program data folder, which all accounts share.
    /// </summary>
    public static Places Default() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HomeworkGate"));

    public void Ensure()
    {
        Directory.CreateDirectory(Printed);
        Directory.CreateDirectory(Outbox);
    }

    public ILogger? Logger { get; set; }

    // A log line never stops the caller: a file it cannot write, or a logger
    // that throws, is skipped.
    public void Log(string line, LogLevel level = LogLevel.Information)
    {
        line = Redact(line);
        try
        {
            Directory.CreateDirectory(Root);
            File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Tag(level)}{line}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        try
        {
            Logger?.Log(level, default, line, null, (s, _) => s);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Information and lower levels get no tag, so their lines carry only the timestamp.
    /// </summary>
    public static string Tag(LogLevel level) => level switch
    {
        LogLevel.Warning => "[warning] ",
        LogLevel.Error or LogLevel.Critical => "[error] ",
        _ => "",
    };

    // Keeps the user's profile path and account name out of the log.
    public static string Redact(string line)
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The length guards skip an empty or very short profile path or name, which would match
        // far too much of the line.
        if (profile.Length > 3)
        {
            line = Regex.Replace(line, Regex.Escape(profile), "%USERPROFILE%", RegexOptions.IgnoreCase);
        }
        string user = Environment.UserName;
        if (user.Length > 2)
        {
            line = Regex.Replace(line, Regex.Escape("\\Users\\" + user), "\\Users\\%USERNAME%", RegexOptions.IgnoreCase);
        }
        return line;
    }
}
