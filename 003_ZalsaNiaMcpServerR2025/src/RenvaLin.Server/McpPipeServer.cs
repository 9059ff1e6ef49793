/*
 * Serves a tool catalog over a named pipe that only the current user can open, running one
 * newline-delimited JSON session per connected client. Start launches an accept loop that creates
 * a fresh pipe instance for each connection and hands it to ServeClientAsync. That method requires
 * a handshake carrying the shared nonce before it reads any further lines. Each later line is
 * dispatched by its messageType to a manifest reply, a tool invocation run in the background, or a
 * cancellation of a running invocation. Running invocations are tracked by correlation id in a
 * lock-guarded dictionary so Cancel and Dispose can reach their token sources. Dispose cancels the
 * shutdown token, which ends the accept loop and open sessions and, through linked tokens, every
 * registered invocation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZalsaNia.Mcp.LocalProtocol;

namespace RenvaLin.Server
{
    public sealed class McpPipeServer : IDisposable
    {
        private readonly LocalProtocolJson _protocol = new LocalProtocolJson(null);
        private readonly IMcpToolCatalog _catalog;
        private readonly string _catalogVersion;
        /// <summary>
        /// Queried on each handshake and again on each invocation, so identity checks use the
        /// host's current instance and active document rather than values cached at startup.
        /// </summary>
        private readonly Func<CancellationToken, Task<McpHostSnapshot>> _snapshotProvider;
        private readonly string _pipeName;
        /// <summary>
        /// Secret that each client must echo in its handshake; it is compared in constant time by
        /// FixedTimeEquals.
        /// </summary>
        private readonly string _handshakeNonce;
        /// <summary>
        /// Its token is passed to the accept loop and to every session, so cancelling it in Dispose
        /// stops all of them.
        /// </summary>
        private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();
        /// <summary>
        /// Maps a correlation id to the token source of an invocation that is still running.
        /// Entries are added and removed only inside _invocationGate, and the ordinal comparer
        /// makes ids case-sensitive.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _invocations = new Dictionary<string, CancellationTokenSource>(StringComparer.Ordinal);
        private readonly object _invocationGate = new object();
        /// <summary>
        /// Incremented when a connection is accepted and decremented when its session ends, using
        /// Interlocked so concurrent sessions don't lose counts.
        /// </summary>
        private int _connectedClients;
        private bool _disposed;

        /// <summary>
        /// Throws on a null catalog or snapshot provider and on a blank catalog version, pipe name
        /// or nonce, so the rest of the class never rechecks these.
        /// </summary>
        public McpPipeServer(IMcpToolCatalog catalog, string catalogVersion, Func<CancellationToken, Task<McpHostSnapshot>> snapshotProvider, string pipeName, string handshakeNonce)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _catalogVersion = string.IsNullOrWhiteSpace(catalogVersion) ? throw new ArgumentException("Catalog version must not be empty.", nameof(catalogVersion)) : catalogVersion;
            _snapshotProvider = snapshotProvider ?? throw new ArgumentNullException(nameof(snapshotProvider));
            _pipeName = string.IsNullOrWhiteSpace(pipeName) ? throw new ArgumentException("Pipe name must not be empty.", nameof(pipeName)) : pipeName;
            _handshakeNonce = string.IsNullOrWhiteSpace(handshakeNonce) ? throw new ArgumentException("Handshake nonce must not be empty.", nameof(handshakeNonce)) : handshakeNonce;
        }

        public string PipeName
        {
            get { return _pipeName; }
        }

        public int ConnectedClients
        {
            // The volatile read returns the latest value written by the Interlocked updates on
            // other threads.
            get { return Volatile.Read(ref _connectedClients); }
        }

        /// <summary>
        /// Returns at once, while the accept loop runs on the thread pool until Dispose cancels it.
        /// Throws ObjectDisposedException after Dispose.
        /// </summary>
        public void Start()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(McpPipeServer));
            }

            _ = Task.Run(() => AcceptLoopAsync(_shutdown.Token));
            McpLogger.Info("Current-user MCP named pipe started.");
        }

        /// <summary>
        /// Creates the next pipe instance before waiting, so each connection gets its own stream
        /// while earlier sessions keep theirs.
        /// </summary>
        private async Task AcceptLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = CreatePipe();
                try
                {
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    Interlocked.Increment(ref _connectedClients);
                    // Ownership of the pipe passes to ServeClientAsync, which disposes it. The
                    // session isn't awaited, so the loop can accept the next client at once.
                    _ = Task.Run(() => ServeClientAsync(pipe, cancellationToken), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from Dispose ends the loop; the waiting pipe is disposed here
                    // because no session owns it.
                    pipe.Dispose();
                    break;
                }
                catch (Exception exc)
                {
                    // Other accept errors are logged, and the loop retries with a new pipe
                    // instance.
                    pipe.Dispose();
                    McpLogger.Error("Named-pipe accept failed.", exc);
                }
            }
        }

        private NamedPipeServerStream CreatePipe()
        {
            // MaxAllowedServerInstances lets many instances of the same name coexist, one per
            // concurrent client. CurrentUserOnly refuses connections from other user accounts, and
            // Asynchronous supports the awaited wait and reads.
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        }

        /// <summary>
        /// Any exception thrown while handling a line ends the whole session, because the catches
        /// sit outside the read loop and only log by kind. The finally keeps the client count
        /// balanced with the increment made in the accept loop.
        /// </summary>
        private async Task ServeClientAsync(NamedPipeServerStream pipe, CancellationToken serverCancellation)
        {
            try
            {
                using (pipe)
                using (var reader = new StreamReader(pipe, new UTF8Encoding(false)))
                using (var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true })
                {
                    // A null line means the client closed the pipe before sending anything, so the
                    // session ends without a reply.
                    string handshakeLine = await reader.ReadLineAsync(serverCancellation).ConfigureAwait(false);
                    if (handshakeLine == null) return;
                    HandshakeRequestMessage handshake = _protocol.Deserialize<HandshakeRequestMessage>(handshakeLine);
                    // All three conditions must hold: the nonce matches, a session id is present
                    // and the sidecar process id is positive. For example, a correct nonce with
                    // SidecarProcessId 0 is still rejected.
                    bool accepted = FixedTimeEquals(handshake.HandshakeNonce, _handshakeNonce)
                        && !string.IsNullOrWhiteSpace(handshake.McpSessionId)
                        && handshake.SidecarProcessId > 0;
                    // The result is sent in both cases, carrying the host's instance id and
                    // document list. On rejection ErrorCode is handshake_rejected, and the session
                    // ends right after this write.
                    McpHostSnapshot snapshot = await _snapshotProvider(serverCancellation).ConfigureAwait(false);
                    await WriteAsync(writer, new HandshakeResultMessage
                    {
                        CorrelationId = handshake.CorrelationId,
                        Accepted = accepted,
                        RevitInstanceId = snapshot.RevitInstanceId,
                        Documents = snapshot.Documents.ToList(),
                        ErrorCode = accepted ? null : "handshake_rejected"
                    }).ConfigureAwait(false);
                    if (!accepted)
                    {
                        McpLogger.Warn("Rejected local MCP handshake.");
                        return;
                    }
                    // The session id from the accepted handshake stays fixed for this connection,
                    // and every invocation is checked against it.
                    while (!serverCancellation.IsCancellationRequested && pipe.IsConnected)
                    {
                        string line = await reader.ReadLineAsync(serverCancellation).ConfigureAwait(false);
                        if (line == null) return;
                        await HandleMessageAsync(line, handshake.McpSessionId, writer, serverCancellation).ConfigureAwait(false);
                    }
                }
            }
            catch (IOException)
            {
                McpLogger.Debug("MCP sidecar disconnected.");
            }
            catch (OperationCanceledException)
            {
                McpLogger.Debug("MCP named pipe stopped; sidecar session closed.");
            }
            catch (LocalProtocolException exc)
            {
                McpLogger.Warn("Rejected malformed local protocol message.", exc);
            }
            catch (Exception exc)
            {
                McpLogger.Error("Named-pipe client session failed.", exc);
            }
            finally
            {
                Interlocked.Decrement(ref _connectedClients);
            }
        }

        /// <summary>
        /// Throws LocalProtocolException for oversized lines and for unknown or missing message
        /// types, which closes the connection in ServeClientAsync.
        /// </summary>
        private async Task HandleMessageAsync(string line, string mcpSessionId, StreamWriter writer, CancellationToken serverCancellation)
        {
            // The limit is 4 MiB measured in UTF-8 bytes, not characters. For example, 2,097,153
            // two-byte characters make 4,194,306 bytes and exceed it.
            if (Encoding.UTF8.GetByteCount(line) > 4194304)
            {
                throw new LocalProtocolException("Local protocol payload exceeds 4194304 bytes.");
            }
            // Only messageType is read first, to pick the concrete message class. A missing field
            // yields null and falls through to the default case.
            string messageType = JObject.Parse(line)["messageType"]?.Value<string>();
            switch (messageType)
            {
                case "manifest.request":
                    ManifestRequestMessage manifestRequest = _protocol.Deserialize<ManifestRequestMessage>(line);
                    await WriteAsync(writer, BuildManifest(manifestRequest.CorrelationId)).ConfigureAwait(false);
                    break;
                case "invocation.request":
                    InvocationRequestMessage invocation = _protocol.Deserialize<InvocationRequestMessage>(line);
                    // Not awaited, so the read loop keeps going while the tool runs, which lets a
                    // later cancellation.request reach Cancel. The invocation writes its own
                    // result or error when it finishes, possibly after the replies to later lines.
                    _ = InvokeAsync(invocation, mcpSessionId, writer, serverCancellation);
                    break;
                case "cancellation.request":
                    CancellationRequestMessage cancel = _protocol.Deserialize<CancellationRequestMessage>(line);
                    // The reply says only whether a running invocation was found and signalled.
                    // The cancelled call reports its own outcome separately.
                    await WriteAsync(writer, new CancellationResultMessage
                    {
                        CorrelationId = cancel.CorrelationId,
                        Cancelled = Cancel(cancel.TargetCorrelationId)
                    }).ConfigureAwait(false);
                    break;
                default:
                    throw new LocalProtocolException("Unsupported local message type '" + messageType + "'.");
            }
        }

        /// <summary>
        /// A null input schema becomes "{}", the same substitution CatalogFingerprint makes, so the
        /// fingerprint matches the schemas sent. GetTools is called once for the fingerprint and
        /// once for the list.
        /// </summary>
        private ManifestResultMessage BuildManifest(string correlationId)
        {
            return new ManifestResultMessage
            {
                CorrelationId = correlationId,
                CatalogVersion = _catalogVersion,
                CatalogFingerprint = CatalogFingerprint.Compute(_catalog.GetTools()),
                Tools = _catalog.GetTools()
                    .Select(tool => new RevitToolMetadata(
                        tool.Name,
                        tool.Description,
                        tool.InputSchema?.ToString() ?? "{}",
                        tool.Version,
                        tool.Capabilities))
                    .ToList()
            };
        }

        /// <summary>
        /// Checks run in order: the session id against the handshake, then the Revit instance and
        /// document against a fresh snapshot, then correlation id uniqueness. The first check that
        /// fails writes an error and returns. Every outcome goes back as one message carrying the
        /// request's correlation id.
        /// </summary>
        private async Task InvokeAsync(InvocationRequestMessage request, string authenticatedSessionId, StreamWriter writer, CancellationToken serverCancellation)
        {
            if (!string.Equals(request.McpSessionId, authenticatedSessionId, StringComparison.Ordinal))
            {
                await WriteError(writer, request.CorrelationId, "session_mismatch", "MCP session mismatch.").ConfigureAwait(false);
                return;
            }
            McpHostSnapshot snapshot = await _snapshotProvider(serverCancellation).ConfigureAwait(false);
            // Both ids must equal the current snapshot, so a request aimed at a document that is
            // no longer active gets document_mismatch.
            if (!string.Equals(request.RevitInstanceId, snapshot.RevitInstanceId, StringComparison.Ordinal) ||
                !string.Equals(request.DocumentInstanceId, snapshot.ActiveDocumentInstanceId, StringComparison.Ordinal))
            {
                await WriteError(writer, request.CorrelationId, "document_mismatch", "The selected Revit instance or active document changed; select it again.").ConfigureAwait(false);
                return;
            }

            // Linked to the server token, so either Cancel for this id or Dispose of the server
            // cancels the tool's token.
            using (var invocationCancellation = CancellationTokenSource.CreateLinkedTokenSource(serverCancellation))
            {
                bool registered = false;
                lock (_invocationGate)
                {
                    // The check and the add happen under one lock, so two concurrent requests with
                    // id "a" can't both register. The second gets duplicate_call while the first
                    // runs.
                    if (!_invocations.ContainsKey(request.CorrelationId))
                    {
                        _invocations.Add(request.CorrelationId, invocationCancellation);
                        registered = true;
                    }
                }
                if (!registered)
                {
                    await WriteError(writer, request.CorrelationId, "duplicate_call", "A call with this correlation id is already running.").ConfigureAwait(false);
                    return;
                }
                try
                {
                    string resultJson = await _catalog.InvokeAsync(new McpInvocationContext(
                        request.CorrelationId,
                        request.McpSessionId,
                        request.RevitInstanceId,
                        request.DocumentInstanceId,
                        request.ToolName,
                        request.ArgumentsJson,
                        invocationCancellation.Token)).ConfigureAwait(false);
                    // The catalog signals a tool it doesn't serve by returning null.
                    if (resultJson == null)
                    {
                        await WriteError(writer, request.CorrelationId, "unknown_tool", "The tool is not served.").ConfigureAwait(false);
                        return;
                    }
                    await WriteAsync(writer, new InvocationResultMessage { CorrelationId = request.CorrelationId, ResultJson = resultJson }).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Any OperationCanceledException is reported as cancelled, whether it came
                    // from this invocation's token or was raised by the tool itself.
                    await WriteError(writer, request.CorrelationId, "cancelled", "Tool invocation was cancelled.").ConfigureAwait(false);
                }
                catch (Exception exc)
                {
                    // The log records only the exception type, while the client receives
                    // exc.Message.
                    McpLogger.Error("Tool invocation failed; correlationId=" + request.CorrelationId + "; tool=" + request.ToolName + "; errorType=" + exc.GetType().Name + ".");
                    await WriteError(writer, request.CorrelationId, "tool_failed", exc.Message).ConfigureAwait(false);
                }
                finally
                {
                    // Removal runs on every path, including failures, so the id can be reused once
                    // the call ends. It happens before the using block disposes the source, and
                    // the shared lock keeps Cancel from running in between.
                    lock (_invocationGate) { _invocations.Remove(request.CorrelationId); }
                }
            }
        }

        /// <summary>
        /// Returns true only when the id belongs to a call that is still registered. True means
        /// cancellation was requested, not that the tool has stopped.
        /// </summary>
        private bool Cancel(string correlationId)
        {
            lock (_invocationGate)
            {
                CancellationTokenSource source;
                if (!_invocations.TryGetValue(correlationId, out source))
                {
                    return false;
                }
                source.Cancel();
                return true;
            }
        }

        private Task WriteError(StreamWriter writer, string correlationId, string code, string message)
        {
            return WriteAsync(writer, new InvocationErrorMessage { CorrelationId = correlationId, Code = code, Message = message });
        }

        private Task WriteAsync(StreamWriter writer, LocalProtocolMessage message)
        {
            // The read loop and any number of background invocations share this writer, and the
            // lock keeps their lines from interleaving. The write is synchronous with AutoFlush,
            // so the returned task is already complete.
            lock (writer)
            {
                writer.WriteLine(_protocol.Serialize(message));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// CryptographicOperations.FixedTimeEquals takes the same time whatever the contents are
        /// when the lengths are equal, and returns false when the byte lengths differ.
        /// </summary>
        private static bool FixedTimeEquals(string left, string right)
        {
            byte[] leftBytes = Encoding.UTF8.GetBytes(left);
            byte[] rightBytes = Encoding.UTF8.GetBytes(right);
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }

        /// <summary>
        /// Repeat calls do nothing. Cancelling _shutdown stops the accept loop and all session
        /// reads. Each registered invocation is cancelled before the map is cleared, so the finally
        /// blocks of those invocations then find nothing to remove.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _shutdown.Cancel();
            lock (_invocationGate)
            {
                foreach (CancellationTokenSource invocation in _invocations.Values)
                {
                    invocation.Cancel();
                }
                _invocations.Clear();
            }
            _shutdown.Dispose();
            McpLogger.Info("MCP named pipe stopped.");
        }
    }
}
