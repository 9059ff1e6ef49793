/*
 * Provides the plumbing for talking to the add-in over its named pipe. A module initializer
 * creates a temp root for this process and points XDG_DATA_HOME and the log level at it before any
 * test runs. AddinSession starts the add-in through StandInRevit with an optional model and the
 * add-in manifest, and waits for a discovery record for the current process. It then opens Client,
 * a connection that has passed the handshake; later Connect calls add more connections, and all of
 * them are disposed with the session. PipeConnection frames each message as one line of unindented
 * JSON in UTF-8 without a BOM, and its invocation requests carry the session, instance and
 * document ids learned in the handshake.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;
using RenvaLin.Server;
using ZalsaNia.Mcp.LocalProtocol;
using ZalsaNia.Revit.Mcp.Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalsaNia.Revit.Mcp.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// The process id in the folder name keeps separate test runs on one machine apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "zalsania-mcp-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        // StartTests finds the example's instances and logs folders under the XDG_DATA_HOME it
        // sets, so setting the variable here keeps this process's records and logs under Root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("ELTENO_MCP_LOG_LEVEL", "DEBUG");
    }

    /// <summary>
    /// Models are read from a Models folder next to the test assembly.
    /// </summary>
    public static string Model(string name) => Path.Combine(AppContext.BaseDirectory, "Models", name);

    public static string Manifest => Path.Combine(AppContext.BaseDirectory, "ZalsaNia.Revit.Mcp.addin");
}

/// <summary>
/// The add-in started as the example starts it, plus the sidecar's part: the discovery record,
/// the handshake and one JSON message a line over the named pipe.
/// </summary>
public sealed class AddinSession : IDisposable
{
    private readonly StandInRevit _revit;
    private readonly List<PipeConnection> _connections = new();

    public AddinSession() : this(null) { }

    public AddinSession(string? model)
    {
        // A null model passes null on, so the session starts without opening a file.
        _revit = new StandInRevit(model is null ? null : TestEnvironment.Model(model), TestEnvironment.Manifest);
        var watch = Stopwatch.StartNew();
        // Every session runs in this one process, so the record is picked by ProcessId.
        // SingleOrDefault would throw if two sessions were open at once, and that is one reason
        // tests run one at a time. The loop polls every 50 ms for up to 20 seconds.
        while ((Record = InstanceDiscovery.ReadAll().SingleOrDefault(r => r.ProcessId == Environment.ProcessId)) is null)
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("No discovery record was published.");
            Thread.Sleep(50);
        }
        // Client connects only after the record exists, because Connect needs the record's
        // PipeName and HandshakeNonce.
        Client = Connect();
    }

    public RevitDiscoveryRecord Record { get; }

    public PipeConnection Client { get; }

    public Autodesk.Revit.UI.UIApplication UIApplication => _revit.UIApplication;

    public Autodesk.Revit.DB.Document Document => _revit.UIApplication.ActiveUIDocument!.Document;

    /// <summary>A new connection that has passed the handshake.</summary>
    public PipeConnection Connect(string? nonce = null)
    {
        // The connection joins the list before the handshake, so even a rejected one is disposed
        // with the session.
        var connection = new PipeConnection(Record.PipeName);
        _connections.Add(connection);
        // A nonce argument replaces the published one; tests pass a wrong nonce to get a
        // rejection.
        var result = connection.Send(new JObject
        {
            ["messageType"] = "handshake.request",
            ["correlationId"] = "hs",
            ["handshakeNonce"] = nonce ?? Record.HandshakeNonce,
            ["mcpSessionId"] = connection.SessionId,
            ["sidecarProcessId"] = Environment.ProcessId,
        });
        connection.Handshake = result;
        // The active document's id comes from the handshake's document list and stays null if none
        // is marked active. Every InvocationRequest from this connection carries it.
        connection.DocumentInstanceId = (string?)result["documents"]?.FirstOrDefault(d => (bool)d["isActive"]!)?["documentInstanceId"];
        connection.RevitInstanceId = (string?)result["revitInstanceId"];
        return connection;
    }

    /// <summary>Calls a tool and returns its result JSON; fails the test on an invocation error.</summary>
    public JToken Call(string tool, object? arguments = null)
    {
        var response = Client.Invoke(tool, arguments);
        // The whole response is the assertion message, so an error response shows its code and
        // message when the test fails.
        Assert.True((string?)response["messageType"] == "invocation.result", response.ToString());
        // resultJson is a JSON string, so it is parsed to hand back the tool's own result.
        return JToken.Parse((string)response["resultJson"]!);
    }

    public void Dispose()
    {
        // Pipe connections are closed before the host is disposed.
        foreach (var connection in _connections) connection.Dispose();
        _revit.Dispose();
    }
}

public sealed class PipeConnection : IDisposable
{
    private readonly NamedPipeClientStream _pipe;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private int _next;

    public PipeConnection(string pipeName)
    {
        // PipeOptions.CurrentUserOnly limits the connection to a server running as the same user;
        // Connect waits up to 10 seconds.
        _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        _pipe.Connect(10000);
        // UTF8Encoding(false) writes no byte-order mark, and AutoFlush sends each line as soon as
        // WriteLine returns.
        _reader = new StreamReader(_pipe, new UTF8Encoding(false));
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
    }

    /// <summary>
    /// A new GUID for each connection, sent as mcpSessionId in the handshake and in invocations.
    /// </summary>
    public string SessionId { get; } = Guid.NewGuid().ToString("N");
    public string? RevitInstanceId { get; set; }
    public string? DocumentInstanceId { get; set; }
    public JObject Handshake { get; set; } = new();

    /// <summary>Writes one message line and reads the answer line (null when the server closed the pipe).</summary>
    public JObject Send(JObject message)
    {
        // An IOException and an end of stream both give {"closed": true}; the rejected-handshake
        // test relies on this to see that the server dropped the pipe.
        try
        {
            Write(message);
            var line = _reader.ReadLine();
            if (line is not null) return JObject.Parse(line);
        }
        catch (IOException)
        {
        }
        return new JObject { ["closed"] = true };
    }

    /// <summary>
    /// Runs the blocking Send on the thread pool so the caller can do other work while the answer
    /// is outstanding.
    /// </summary>
    public Task<JObject> SendAsync(JObject message) => Task.Run(() => Send(message));

    /// <summary>Writes one message line without waiting for its answer.</summary>
    public void Write(JObject message) => _writer.WriteLine(message.ToString(Newtonsoft.Json.Formatting.None));

    /// <summary>Reads the next answer line.</summary>
    public Task<JObject> ReadAsync() => Task.Run(() => JObject.Parse(_reader.ReadLine()!));

    /// <summary>
    /// With no correlationId given, one is built as call-N-SessionId; Interlocked.Increment keeps N
    /// distinct when calls on one connection are built at once. Arguments that are already a string
    /// pass through unchanged, and null becomes "{}".
    /// </summary>
    public JObject InvocationRequest(string tool, object? arguments = null, string? correlationId = null) => new()
    {
        ["messageType"] = "invocation.request",
        ["correlationId"] = correlationId ?? "call-" + Interlocked.Increment(ref _next) + "-" + SessionId,
        ["mcpSessionId"] = SessionId,
        ["revitInstanceId"] = RevitInstanceId,
        ["documentInstanceId"] = DocumentInstanceId,
        ["toolName"] = tool,
        ["argumentsJson"] = arguments is null ? "{}" : arguments is string text ? text : JObject.FromObject(arguments).ToString(),
    };

    public JObject Invoke(string tool, object? arguments = null) => Send(InvocationRequest(tool, arguments));

    public void Dispose()
    {
        _pipe.Dispose();
    }
}
