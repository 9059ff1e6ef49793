/*
 * Publishes one JSON discovery record per instance into a shared directory and lets readers list
 * the live ones. Publish stores the record and writes it. Heartbeat then refreshes that same
 * in-memory record under the lock and rewrites it, and does nothing before Publish has run. The
 * static ReadAll parses every file, deletes those that are invalid, expired or orphaned, and
 * returns the rest. Dispose clears the record and deletes this instance's file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ZalsaNia.Mcp.LocalProtocol;

namespace RenvaLin.Server;

public sealed class InstanceDiscovery : IDisposable
{
    /// <summary>
    /// ReadAll deletes a record once its HeartbeatUtc is more than 45 seconds old, so Heartbeat has
    /// to be called more often than that for the record to stay listed.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(45);

    private readonly string _directory;
    private readonly string _revitInstanceId;
    private readonly object _gate = new();
    /// <summary>
    /// Null before Publish and after Dispose, which turns Heartbeat into a no-op.
    /// </summary>
    private RevitDiscoveryRecord? _current;
    private bool _disposed;

    public InstanceDiscovery(string revitInstanceId, string? directory = null)
    {
        if (string.IsNullOrWhiteSpace(revitInstanceId))
            throw new ArgumentException("Revit instance ID must not be empty.", nameof(revitInstanceId));
        _revitInstanceId = revitInstanceId;
        _directory = directory ?? DefaultDirectory;
    }

    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ELTENO", "MCP", "instances");

    public string FilePath => Path.Combine(_directory, _revitInstanceId + ".json");

    public void Publish(RevitDiscoveryRecord record)
    {
        if (_disposed) return;
        // The ID has to match because the record is written to the file named after this
        // instance's ID.
        if (!string.Equals(record.RevitInstanceId, _revitInstanceId, StringComparison.Ordinal))
            throw new ArgumentException("Discovery record belongs to another Revit instance.", nameof(record));
        lock (_gate)
        {
            // The caller's object itself is stamped and kept, so later Heartbeat calls change that
            // same object.
            record.HeartbeatUtc = DateTime.UtcNow;
            _current = record;
            WriteAtomic(record);
        }
    }

    public void Heartbeat(IReadOnlyList<RevitDocumentInfo> documents, string? activeDocumentInstanceId,
        string? catalogFingerprint = null)
    {
        if (_disposed) return;
        lock (_gate)
        {
            if (_current is null) return;
            _current.HeartbeatUtc = DateTime.UtcNow;
            // ToList takes a snapshot, so later changes to the caller's collection do not reach
            // the stored record.
            _current.Documents = documents.ToList();
            _current.ActiveDocumentInstanceId = activeDocumentInstanceId;
            // A null or blank fingerprint keeps the previous value.
            if (!string.IsNullOrWhiteSpace(catalogFingerprint)) _current.CatalogFingerprint = catalogFingerprint;
            WriteAtomic(_current);
        }
    }

    public static IReadOnlyList<RevitDiscoveryRecord> ReadAll(string? directory = null,
        Func<int, long, bool>? processMatches = null)
    {
        var path = directory ?? DefaultDirectory;
        // The default check compares against the live process, and callers can pass their own
        // predicate instead.
        processMatches ??= ProcessMatches;
        var result = new List<RevitDiscoveryRecord>();
        if (!Directory.Exists(path)) return result;
        string[] files;
        try { files = Directory.GetFiles(path, "*.json"); }
        catch (Exception exception)
        {
            McpLogger.Warn("Could not list the MCP discovery directory.", exception);
            return result;
        }

        foreach (var file in files)
        {
            RevitDiscoveryRecord? record = null;
            try { record = JsonConvert.DeserializeObject<RevitDiscoveryRecord>(File.ReadAllText(file)); }
            catch (Exception exception)
            {
                // A failed parse leaves record null, and the stale test below then deletes the
                // file.
                McpLogger.Warn("Unreadable MCP discovery record removed.", exception);
            }
            // The || operators short-circuit, so the process lookup only runs after every field
            // check has passed. For example, a heartbeat 50 seconds ago gives 50 > 45, so the file
            // is deleted.
            var stale = record is null ||
                        record.DiscoveryFormatVersion != 1 ||
                        string.IsNullOrWhiteSpace(record.RevitInstanceId) ||
                        string.IsNullOrWhiteSpace(record.PipeName) ||
                        string.IsNullOrWhiteSpace(record.HandshakeNonce) ||
                        record.ProcessId <= 0 ||
                        record.ProcessStartTimeUtcTicks <= 0 ||
                        DateTime.UtcNow - record.HeartbeatUtc > StaleAfter ||
                        !processMatches(record.ProcessId, record.ProcessStartTimeUtcTicks);
            if (stale) TryDelete(file);
            else result.Add(record!);
        }
        // Sorting gives a stable order regardless of the order in which the directory lists its
        // files.
        return result.OrderBy(record => record.ProcessId).ToList();
    }

    private void WriteAtomic(RevitDiscoveryRecord record)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            // The unique temp name keeps concurrent writes from colliding. Writing the whole file
            // and then swapping it in means readers never see a half-written record.
            var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, JsonConvert.SerializeObject(record));
            // File.Replace needs an existing destination, so the first write falls back to Move.
            if (File.Exists(FilePath)) File.Replace(temporary, FilePath, null);
            else File.Move(temporary, FilePath);
        }
        catch (Exception exception)
        {
            // Write failures are logged and not thrown.
            McpLogger.Warn("Could not publish the MCP discovery record.", exception);
        }
    }

    private static bool ProcessMatches(int processId, long expectedStartTimeUtcTicks)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // Matching the start ticks rejects a process that reused the same ID. GetProcessById
            // throws when the ID is gone, which yields false.
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == expectedStartTimeUtcTicks;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception)
        {
            McpLogger.Warn("Could not remove a stale MCP discovery record.", exception);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_gate) { _current = null; }
        // The file is removed even if no record was ever published.
        TryDelete(FilePath);
    }
}
