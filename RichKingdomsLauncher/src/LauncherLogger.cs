using System;
using System.IO;
using System.Text;

namespace RichKingdoms.Launcher;

/// <summary>
/// Writes timestamped text entries to launcher.log inside the given directory.
/// Best-effort: any IO error is silently swallowed so launcher behavior is
/// unaffected when the log file is locked or the directory is unwritable.
/// </summary>
public sealed class LauncherLogger
{
    private readonly string _logPath;
    private readonly bool _verbose;
    private readonly object _lock = new();

    public LauncherLogger(string updatesRoot, bool verbose = false)
    {
        // Runs before any write so the first append has a directory to go into; failure here
        // throws from the constructor, unlike writes.
        Directory.CreateDirectory(updatesRoot);
        _logPath = Path.Combine(updatesRoot, "launcher.log");
        _verbose = verbose;
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message) => Write("ERROR", message);

    public void Verbose(string message)
    {
        if (_verbose)
        {
            Write("VERB", message);
        }
    }

    /// <summary>
    /// The timestamp is taken before the lock, so under contention lines may land slightly out of
    /// time order.
    /// </summary>
    private void Write(string level, string message)
    {
        string line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z [{level}] {message}";
        // Serialises appends so lines from the UI thread and the worker do not interleave within
        // the file.
        lock (_lock)
        {
            try
            {
                File.AppendAllText(_logPath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // Logging is best-effort.
            }
        }
    }
}
