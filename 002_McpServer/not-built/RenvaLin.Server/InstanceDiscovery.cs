/*
 * Publishes one running Revit process as a JSON file in a shared directory, and lets any reader
 * list the live processes while deleting records that are broken or out of date. Publish stores
 * the given record as the current state and writes it. Heartbeat then refreshes that same object
 * in place and writes it again, so it does nothing until Publish has run. Both writes happen under
 * one lock and go through WriteAtomic. The static ReadAll keeps a file only if it parses, has
 * format version 1, has its required fields, is fresh, and matches a running process. Dispose
 * stops further writes and removes the file.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ZalsaNia.Mcp.LocalProtocol;

namespace RenvaLin.Server;

/// <summary>Publishes and refreshes one live Revit instance in the local discovery directory.</summary>
public sealed class InstanceDiscovery : System.IDisposable
{
    /// <summary>
    /// ReadAll deletes a record once its heartbeat is more than 45 seconds old, so Heartbeat has to
    /// run more often than that for the instance to stay listed.
    /// </summary>
    public static readonly System.TimeSpan StaleAfter = System.TimeSpan.FromSeconds(45);

    private readonly string _directory;
    private readonly string _revitInstanceId;
    private readonly object _gate = new object();
    private RevitDiscoveryRecord _current;
    private bool _disposed;

    public InstanceDiscovery(string revitInstanceId, string directory = null)
    {
        if (string.IsNullOrWhiteSpace(revitInstanceId))
        {
            throw new System.ArgumentException("Revit instance ID must not be empty.", nameof(revitInstanceId));
        }

        _revitInstanceId = revitInstanceId;
        _directory = directory ?? DefaultDirectory;
    }

    public static string DefaultDirectory
    {
        get
        {
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ELTENO", "MCP", "instances");
        }
    }

    public string FilePath
    {
        // The file name comes from the constructor's instance id, so every write from this object
        // replaces the same file.
        get { return Path.Combine(_directory, _revitInstanceId + ".json"); }
    }

    public void Publish(RevitDiscoveryRecord record)
    {
        if (_disposed) return;
        // The check is ordinal because the file path uses the constructor id and not the id inside
        // the record.
        if (!string.Equals(record.RevitInstanceId, _revitInstanceId, System.StringComparison.Ordinal))
        {
            throw new System.ArgumentException("Discovery record belongs to another Revit instance.", nameof(record));
        }

        lock (_gate)
        {
            // The heartbeat time is stamped here and overrides any value the caller set. The
            // caller's object is kept by reference, so later Heartbeat calls change that same
            // instance.
            record.HeartbeatUtc = System.DateTime.UtcNow;
            _current = record;
            WriteAtomic(record);
        }
    }

    public void Heartbeat(System.Collections.Generic.IReadOnlyList<RevitDocumentInfo> documents, string activeDocumentInstanceId, string catalogFingerprint = null)
    {
        if (_disposed) return;

        lock (_gate)
        {
            if (_current == null) return;

            _current.HeartbeatUtc = System.DateTime.UtcNow;
            // The documents are copied into a new list, so later changes to the caller's list do
            // not reach the stored record.
            _current.Documents = documents.ToList();
            _current.ActiveDocumentInstanceId = activeDocumentInstanceId;
            // A blank fingerprint keeps the previous value instead of clearing it.
            if (!string.IsNullOrWhiteSpace(catalogFingerprint))
            {
                _current.CatalogFingerprint = catalogFingerprint;
            }

            WriteAtomic(_current);
        }
    }

    public static System.Collections.Generic.IReadOnlyList<RevitDiscoveryRecord> ReadAll(
        string directory = null,
        System.Func<int, long, bool> processMatches = null)
    {
        var root = directory ?? DefaultDirectory;
        var processResolver = processMatches ?? ProcessMatches;
        var records = new System.Collections.Generic.List<RevitDiscoveryRecord>();

        if (!Directory.Exists(root)) return records;

        string[] files;
        try { files = Directory.GetFiles(root, "*.json"); }
        catch (System.Exception ex)
        {
            McpLogger.Warn("Could not list the MCP discovery directory.", ex);
            return records;
        }

        foreach (var file in files)
        {
            RevitDiscoveryRecord record = null;
            try { record = JsonConvert.DeserializeObject<RevitDiscoveryRecord>(File.ReadAllText(file)); }
            catch (System.Exception ex)
            {
                // A parse failure leaves record null, so the check below deletes the file.
                McpLogger.Warn("Unreadable MCP discovery record removed.", ex);
            }

            // For example, a heartbeat at 12:00:00 read at 12:00:50 is 50 seconds old, which is
            // more than 45, so the file is deleted. The process check runs last and removes a
            // record whose process id now belongs to another process with a different start time.
            if (record == null ||
                record.DiscoveryFormatVersion != 1 ||
                string.IsNullOrWhiteSpace(record.RevitInstanceId) ||
                string.IsNullOrWhiteSpace(record.PipeName) ||
                string.IsNullOrWhiteSpace(record.HandshakeNonce) ||
                record.ProcessId <= 0 ||
                record.ProcessStartTimeUtcTicks <= 0 ||
                System.DateTime.UtcNow - record.HeartbeatUtc > StaleAfter ||
                !processResolver(record.ProcessId, record.ProcessStartTimeUtcTicks))
            {
                TryDelete(file);
                continue;
            }

            records.Add(record);
        }

        return records.OrderBy(record => record.ProcessId).ToList();
    }

    private void WriteAtomic(RevitDiscoveryRecord record)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            // The record goes first to a uniquely named temporary file and is then swapped into
            // place, so a reader never parses a half-written file. Failures are only logged.
            var temporaryPath = FilePath + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(record));
            if (File.Exists(FilePath)) File.Replace(temporaryPath, FilePath, null);
            else File.Move(temporaryPath, FilePath);
        }
        catch (System.Exception ex)
        {
            McpLogger.Warn("Could not publish the MCP discovery record.", ex);
        }
    }

    private static bool ProcessMatches(int processId, long expectedStartTimeUtcTicks)
    {
        try
        {
            using (var process = Process.GetProcessById(processId))
            {
                // Any exception, such as a process that is already gone, counts as no match, and
                // ReadAll then deletes the record.
                return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == expectedStartTimeUtcTicks;
            }
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (System.Exception ex)
        {
            McpLogger.Warn("Could not remove a stale MCP discovery record.", ex);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_gate) { _current = null; }
        TryDelete(FilePath);
    }
}
