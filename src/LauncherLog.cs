/*
 * Appends timestamped INFO and ERROR lines to a log file next to the launcher. Every write goes
 * through one lock and swallows its own failures.
 */
using System.IO;

namespace OTLauncher;

public static class LauncherLog
{
    /// <summary>
    /// Serializes appends from concurrent callers in this process so lines do not interleave.
    /// </summary>
    private static readonly object SyncRoot = new();
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "launcher.log");

    public static void Info(string message)
    {
        Write("INFO", message);
    }

    public static void Error(string message, Exception? exception = null)
    {
        // The exception's full text, including its stack trace, goes on the following lines under
        // the same entry.
        Write("ERROR", exception is null ? message : $"{message}{Environment.NewLine}{exception}");
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (SyncRoot)
            {
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never break the launcher.
        }
    }
}
