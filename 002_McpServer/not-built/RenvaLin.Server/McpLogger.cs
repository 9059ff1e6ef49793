using System;
using System.Globalization;
using System.IO;

namespace RenvaLin.Server;

/// <summary>
/// Best-effort plain-text logger for the MCP server.
/// Files land in %LocalAppData%\ELTENO\MCP\logs\elteno-mcp-YYYYMMDD.log
/// and rotate by calendar day; files older than 14 days are removed once per process.
///
/// Writing is try/catch-wrapped: logging must never throw into
/// the production listener path. On any error the entry is silently dropped
/// rather than propagated.
///
/// The minimum level comes from the ELTENO_MCP_LOG_LEVEL environment variable
/// (DEBUG, INFO, WARN, ERROR; WARN by default).
/// </summary>
public static class McpLogger
{
    private static readonly object Gate = new object();
    private static bool _retentionApplied;

    /// <summary>
    /// Read once at type initialisation. Changing the variable later has no effect, and an unknown
    /// or missing value means WARN.
    /// </summary>
    private static readonly int MinimumLevel = ParseLevel(Environment.GetEnvironmentVariable("ELTENO_MCP_LOG_LEVEL"));

    private static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELTENO", "MCP", "logs");

    /// <summary>
    /// Informational line. No-op if effective minimum level
    /// resolves to WARN or ERROR.
    /// </summary>
    public static void Info(string message) => Write("INFO", message, null);

    /// <summary>
    /// Debug line. No-op if effective minimum level resolves
    /// to INFO or above (WARN is the default).
    /// </summary>
    public static void Debug(string message) => Write("DEBUG", message, null);

    /// <summary>
    /// Warning line. No exception by default; pass
    /// <paramref name="exception"/> if the underlying condition came from
    /// an exception.
    /// </summary>
    public static void Warn(string message, Exception exception = null) => Write("WARN", message, exception);

    /// <summary>
    /// Failure line, written at every minimum level. Exception is optional: sometimes the caller
    /// already folded the exception text into <paramref name="message"/>.
    /// </summary>
    public static void Error(string message, Exception exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception exception)
    {
        // LevelValue maps any unrecognised level name to 3, so it passes like ERROR. ERROR passes
        // at every minimum level.
        if (LevelValue(level) < MinimumLevel) return;

        try
        {
            var directory = LogDirectory;
            Directory.CreateDirectory(directory);
            // Retention runs on the first entry written in the process, not at startup. Age is
            // judged by last write time, not by the date in the file name.
            ApplyRetention(directory);
            // Named by local date, so entries written after local midnight start a new file.
            var path = Path.Combine(directory, string.Format(
                CultureInfo.InvariantCulture,
                "elteno-mcp-{0:yyyyMMdd}.log", DateTime.Now));

            var line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:HH:mm:ss.fff} [{1}] {2}{3}",
                DateTime.Now,
                level,
                message,
                exception != null
                    ? Environment.NewLine + exception
                    : string.Empty);
            // This lock serialises appends only within this process.
            lock (Gate)
            {
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch (Exception)
        {
            // Logging must never break the caller. Intentional silent drop.
        }
    }

    private static int ParseLevel(string level)
    {
        // Input is trimmed and matched case-insensitively.
        switch (level?.Trim().ToUpperInvariant())
        {
            case "DEBUG": return 0;
            case "INFO": return 1;
            case "WARN": return 2;
            case "ERROR": return 3;
            default: return 2;
        }
    }

    private static int LevelValue(string level)
    {
        switch (level)
        {
            case "DEBUG": return 0;
            case "INFO": return 1;
            case "WARN": return 2;
            default: return 3;
        }
    }

    private static void ApplyRetention(string directory)
    {
        lock (Gate)
        {
            if (_retentionApplied) return;
            _retentionApplied = true;
            foreach (var file in Directory.GetFiles(directory, "elteno-mcp-*.log"))
            {
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-14))
                    File.Delete(file);
            }
        }
    }
}
