/*
 * Revit's startup hook for the MCP bridge. It builds the tool catalog and starts a pipe server
 * under a random per-instance name and nonce. Once Revit's thread has taken a first document
 * snapshot, it publishes a discovery record with those values. Document state lives in the
 * volatile _snapshot, which is retaken after every piece of queued Revit work and on view
 * activation; the pipe server and a 10-second heartbeat read it. Shutdown disposes the timer,
 * discovery, server and executor in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RenvaLin.Server;
using ZalsaNia.Mcp.LocalProtocol;
using ZalsaNia.Revit.DynamicExecution;
using ZalsaNia.Revit.Tooling.Logging;

namespace ZalsaNia.Revit.Tooling.Hosting
{
    /// <summary>
    /// The add-in Revit loads at start: serves the tool catalog over a current-user named pipe
    /// and publishes the discovery record the MCP sidecar reads.
    /// </summary>
    public sealed class McpAddinApplication : IExternalApplication
    {
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Gives each open Document a random id the first time a snapshot sees it, and keeps that
        /// id while the Document object lives. The weak keys let closed documents be collected
        /// without removing entries by hand.
        /// </summary>
        private readonly ConditionalWeakTable<Document, string> _documentIds = new ConditionalWeakTable<Document, string>();
        /// <summary>
        /// Used in the pipe name, in every snapshot and in the discovery record.
        /// </summary>
        private readonly string _revitInstanceId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// The shown code only replaces this reference and never changes the object. It is volatile
        /// so the pipe server's thread and the timer's thread see the latest snapshot written on
        /// Revit's thread.
        /// </summary>
        private volatile McpHostSnapshot _snapshot;
        private RevitEventExecutor? _executor;
        private McpPipeServer? _server;
        private InstanceDiscovery? _discovery;
        private Timer? _heartbeat;
        private string _fingerprint = string.Empty;

        public McpAddinApplication()
        {
            // Gives the pipe server a snapshot carrying the instance id before Revit's thread has
            // taken a real one.
            _snapshot = new McpHostSnapshot { RevitInstanceId = _revitInstanceId };
        }

        /// <summary>
        /// Lives under the per-user local application data folder, so each Windows user gets a
        /// separate exports folder.
        /// </summary>
        public static string ExportDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELTENO", "MCP", "exports");

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                var log = new McpToolLogger();
                // The after-work callback retakes the snapshot after every queued action. A tool
                // that opens or closes documents is therefore reflected without waiting for a view
                // event.
                var executor = _executor = new RevitEventExecutor(app => _snapshot = TakeSnapshot(app));
                var catalog = new RevitMcpToolCatalog(
                    new RevitToolRegistry(),
                    executor,
                    log,
                    ExportDirectory,
                    () => new RevitDynamicCodeExecutionService(
                        executor, new RevitToolAgentLogAdapter(log), new TaskDialogCodeConfirmation(executor)));
                // Computed once from the startup tool list and reused by every heartbeat and by
                // the discovery record.
                _fingerprint = CatalogFingerprint.Compute(catalog.GetTools());
                var pipeName = "elteno-mcp-" + _revitInstanceId;
                // 32 random bytes written as 64 lowercase hex characters. This class hands the
                // nonce only to the pipe server and the discovery record.
                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                // The provider ignores its argument and returns whichever snapshot is current at
                // the moment it is asked.
                _server = new McpPipeServer(catalog, RevitToolRegistry.ToolVersion, _ => Task.FromResult(_snapshot), pipeName, nonce);
                _server.Start();
                application.ViewActivated += OnViewActivated;
                _discovery = new InstanceDiscovery(_revitInstanceId);
                var discovery = _discovery;
                // The first snapshot is taken on Revit's thread, so discovery is published only
                // after that queued work has run. If the work fails or is cancelled,
                // OnlyOnRanToCompletion skips the continuation, and neither the record nor the
                // heartbeat timer is created.
                executor.RunOnRevitAsync(app => TakeSnapshot(app)).ContinueWith(first =>
                {
                    // StartTime is local time, so it is converted to UTC before taking ticks.
                    using var process = Process.GetCurrentProcess();
                    var snapshot = first.Result;
                    discovery.Publish(new RevitDiscoveryRecord
                    {
                        DiscoveryFormatVersion = 1,
                        RevitInstanceId = _revitInstanceId,
                        PipeName = pipeName,
                        HandshakeNonce = nonce,
                        ProcessId = Environment.ProcessId,
                        ProcessStartTimeUtcTicks = process.StartTime.ToUniversalTime().Ticks,
                        Documents = snapshot.Documents.ToList(),
                        ActiveDocumentInstanceId = snapshot.ActiveDocumentInstanceId,
                        CatalogFingerprint = _fingerprint,
                    });
                    // Fires first after 10 seconds and then every 10 seconds, on a thread-pool
                    // thread.
                    _heartbeat = new Timer(_ => Heartbeat(), null, HeartbeatInterval, HeartbeatInterval);
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
                McpLogger.Info("ZalsaNia MCP add-in started; tools=" + catalog.GetTools().Count + "; pipe=" + pipeName + ".");
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // Any startup exception is logged and reported to Revit as Failed instead of
                // propagating.
                McpLogger.Error("ZalsaNia MCP add-in failed to start.", exception);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // The handler is removed first so no view activation writes a snapshot during
            // teardown. Every field is null-checked because startup may have stopped part way.
            application.ViewActivated -= OnViewActivated;
            _heartbeat?.Dispose();
            _discovery?.Dispose();
            _server?.Dispose();
            _executor?.Dispose();
            McpLogger.Info("ZalsaNia MCP add-in stopped.");
            return Result.Succeeded;
        }

        // Revit reports the user's switch of the active document by activating a view, on its own thread.
        private void OnViewActivated(object? sender, ViewActivatedEventArgs args) => _snapshot = TakeSnapshot((UIApplication)sender!);

        private void Heartbeat()
        {
            // Read once so the document list and the active id come from the same snapshot.
            var snapshot = _snapshot;
            _discovery?.Heartbeat(snapshot.Documents, snapshot.ActiveDocumentInstanceId, _fingerprint);
            // This no-op still runs through Execute, which calls the after-work callback. The
            // snapshot is thus retaken about every ten seconds even without view events; the
            // returned task is ignored.
            _executor?.RunOnRevitAsync(app => true);
        }

        private McpHostSnapshot TakeSnapshot(UIApplication app)
        {
            // Null when Revit has no active UI document; then no entry is marked active.
            var active = app.ActiveUIDocument?.Document;
            var documents = app.Application.Documents.Cast<Document>()
                .Select(document => new RevitDocumentInfo(
                    _documentIds.GetValue(document, _ => Guid.NewGuid().ToString("N")),
                    document.Title,
                    document.PathName,
                    document.IsFamilyDocument,
                    ReferenceEquals(document, active)))
                .ToList();
            return new McpHostSnapshot
            {
                RevitInstanceId = _revitInstanceId,
                Documents = documents,
                ActiveDocumentInstanceId = documents.FirstOrDefault(document => document.IsActive)?.DocumentInstanceId,
            };
        }
    }
}
