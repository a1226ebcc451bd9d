using System;
using System.IO;

namespace VelvaRel.Services;

/// <summary>
/// The launcher's log file, %LocalAppData%\Belnetor\launcher.log: one timestamped line per call.
/// Callers log from inside their catch blocks, so a failed write is swallowed, never thrown.
/// </summary>
public static class FileLog
{
    /// <summary>Logs a step; the detail, when given, follows the message.</summary>
    public static void Action(string message, string? detail) =>
        Append(detail is null ? message : message + " | " + detail);

    /// <summary>Logs a warning.</summary>
    public static void Warn(string message) => Append("WARN " + message);

    private static void Append(string line)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belnetor");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "launcher.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
        catch { /* the log must never break the step it records */ }
    }
}
