/*
 * Appends timestamped lines to a daily log file, filtered by a minimum level read once from an
 * environment variable. The first write in the process also deletes logs older than 14 days. Any
 * failure while logging is swallowed, so callers never see an exception.
 */
using System;
using System.Globalization;
using System.IO;

namespace RenvaLin.Server;

public static class McpLogger
{
    private static readonly object Gate = new();
    /// <summary>
    /// An unset or unknown value gives 2, which is the WARN level.
    /// </summary>
    private static readonly int MinimumLevel = ParseLevel(Environment.GetEnvironmentVariable("ELTENO_MCP_LOG_LEVEL"));
    private static bool _retentionApplied;

    private static string LogDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ELTENO", "MCP", "logs");

    public static void Info(string message) => Write("INFO", message, null);

    public static void Debug(string message) => Write("DEBUG", message, null);

    public static void Warn(string message, Exception? exception = null) => Write("WARN", message, exception);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        // With the default minimum of 2, Info (1) and Debug (0) are dropped, while Warn and Error
        // are written.
        if (LevelValue(level) < MinimumLevel) return;
        try
        {
            var directory = LogDirectory;
            Directory.CreateDirectory(directory);
            ApplyRetention(directory);
            // The name uses the local date, so output rolls over to a new file at local midnight.
            var path = Path.Combine(directory, string.Format(
                CultureInfo.InvariantCulture, "elteno-mcp-{0:yyyyMMdd}.log", DateTime.Now));
            var line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:HH:mm:ss.fff} [{1}] {2}{3}",
                DateTime.Now,
                level,
                message,
                exception is null ? string.Empty : Environment.NewLine + exception);
            // The lock serialises appends between threads of this process.
            lock (Gate) File.AppendAllText(path, line + Environment.NewLine);
        }
        catch (Exception)
        {
        }
    }

    private static int ParseLevel(string? level) => level?.Trim().ToUpperInvariant() switch
    {
        "DEBUG" => 0,
        "INFO" => 1,
        "ERROR" => 3,
        _ => 2
    };

    /// <summary>
    /// Any unrecognised level string ranks as 3, the same as ERROR.
    /// </summary>
    private static int LevelValue(string level) => level switch
    {
        "DEBUG" => 0,
        "INFO" => 1,
        "WARN" => 2,
        _ => 3
    };

    private static void ApplyRetention(string directory)
    {
        lock (Gate)
        {
            if (_retentionApplied) return;
            // The flag is set before the scan, so a failed deletion is not retried, and retention
            // runs at most once per process.
            _retentionApplied = true;
            foreach (var file in Directory.GetFiles(directory, "elteno-mcp-*.log"))
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-14))
                    File.Delete(file);
        }
    }
}
