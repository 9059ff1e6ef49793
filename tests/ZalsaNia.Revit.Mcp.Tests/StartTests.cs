/*
 * Covers the add-in's startup contract: the discovery record it publishes and removes, its
 * heartbeat, how InstanceDiscovery.ReadAll prunes records, the handshake, the tool manifest,
 * invocation error codes, a switch of the active document and duplicate correlation ids. Most
 * tests go through an AddinSession in this process. One test starts the example as a separate
 * dotnet process with its own XDG_DATA_HOME and log level, and stops it by closing its standard
 * input. The duplicate-call test raises an external event whose handler blocks until released, so
 * the first call is still pending when the second one arrives.
 */
using System.Diagnostics;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvaLin.Server;
using ZalsaNia.Mcp.LocalProtocol;

namespace ZalsaNia.Revit.Mcp.Tests;

public class StartTests
{
    [Fact]
    public void Startup_publishes_the_discovery_record_and_shutdown_removes_it()
    {
        RevitDiscoveryRecord record;
        using (var session = new AddinSession("house.json"))
        {
            record = session.Record;
            using var process = Process.GetCurrentProcess();
            // The record must carry this process's start time exactly, in UTC ticks.
            Assert.Equal(process.StartTime.ToUniversalTime().Ticks, record.ProcessStartTimeUtcTicks);
            Assert.StartsWith("elteno-mcp-", record.PipeName);
            // The published handshake nonce is 64 characters long.
            Assert.Equal(64, record.HandshakeNonce.Length);
            var document = Assert.Single(record.Documents);
            Assert.Equal("Sample House", document.Title);
            Assert.Equal(document.DocumentInstanceId, record.ActiveDocumentInstanceId);
            var manifest = session.Client.Send(new JObject { ["messageType"] = "manifest.request", ["correlationId"] = "m" });
            // The record's catalog fingerprint must equal the one the manifest reports.
            Assert.Equal((string?)manifest["catalogFingerprint"], record.CatalogFingerprint);
        }
        // Disposing the session must remove the record, so ReadAll no longer returns its instance
        // id.
        Assert.DoesNotContain(InstanceDiscovery.ReadAll(), r => r.RevitInstanceId == record.RevitInstanceId);
    }

    [Fact]
    public void Heartbeat_keeps_the_record_fresh()
    {
        using var session = new AddinSession();
        var first = session.Record.HeartbeatUtc;
        // Sleeps 11 seconds and expects a later HeartbeatUtc, so the record has to be rewritten
        // within that time.
        Thread.Sleep(TimeSpan.FromSeconds(11));
        var refreshed = InstanceDiscovery.ReadAll().Single(r => r.RevitInstanceId == session.Record.RevitInstanceId);
        Assert.True(refreshed.HeartbeatUtc > first);
    }

    [Fact]
    public void ReadAll_drops_stale_records_and_records_of_gone_processes()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // Builds records with a fixed process id of 4242 and start ticks of 99, which only the
        // check passed below accepts.
        RevitDiscoveryRecord Record(string id, DateTime heartbeat) => new()
        {
            DiscoveryFormatVersion = 1, RevitInstanceId = id, PipeName = "p-" + id, HandshakeNonce = "n",
            ProcessId = 4242, ProcessStartTimeUtcTicks = 99, HeartbeatUtc = heartbeat,
        };
        // One record has a heartbeat one minute old and the other a current one.
        File.WriteAllText(Path.Combine(directory, "stale.json"), JsonConvert.SerializeObject(Record("stale", DateTime.UtcNow.AddMinutes(-1))));
        File.WriteAllText(Path.Combine(directory, "fresh.json"), JsonConvert.SerializeObject(Record("fresh", DateTime.UtcNow)));

        // The check accepts exactly process 4242 started at tick 99, so only the fresh record
        // survives; the stale one is dropped for its age and its file is deleted.
        Assert.Equal("fresh", Assert.Single(InstanceDiscovery.ReadAll(directory, (pid, ticks) => pid == 4242 && ticks == 99)).RevitInstanceId);
        Assert.False(File.Exists(Path.Combine(directory, "stale.json")));
        // Called without the check, ReadAll drops the fresh record too and deletes its file, so
        // the folder ends up empty.
        Assert.Empty(InstanceDiscovery.ReadAll(directory));
        Assert.Empty(Directory.GetFiles(directory));
    }

    [Fact]
    public void Handshake_accepts_the_published_nonce_and_rejects_another()
    {
        using var session = new AddinSession();
        Assert.True((bool)session.Client.Handshake["accepted"]!);
        Assert.Equal(session.Record.RevitInstanceId, session.Client.RevitInstanceId);

        // A wrong nonce is refused with errorCode handshake_rejected, and the server then drops
        // the pipe, so the next Send returns closed.
        var rejected = session.Connect(nonce: "not-the-nonce");
        Assert.False((bool)rejected.Handshake["accepted"]!);
        Assert.Equal("handshake_rejected", (string?)rejected.Handshake["errorCode"]);
        Assert.True((bool?)rejected.Send(new JObject { ["messageType"] = "manifest.request", ["correlationId"] = "x" })["closed"]);
    }

    [Fact]
    public void Manifest_lists_every_tool_with_schema_version_and_capabilities()
    {
        using var session = new AddinSession();
        var manifest = session.Client.Send(new JObject { ["messageType"] = "manifest.request", ["correlationId"] = "m1" });

        Assert.Equal("manifest.result", (string?)manifest["messageType"]);
        Assert.Equal("m1", (string?)manifest["correlationId"]);
        var tools = (JArray)manifest["tools"]!;
        // The manifest lists one more tool than RevitToolRegistry holds, and send_code_to_revit is
        // among them.
        Assert.Equal(new ZalsaNia.Revit.Tooling.RevitToolRegistry().Tools.Count + 1, tools.Count);
        Assert.Contains(tools, tool => (string?)tool["name"] == "send_code_to_revit");
        // Every tool must declare version 1.1.0, an input schema of type object, and externalEvent
        // as its Revit API thread capability.
        Assert.All(tools, tool =>
        {
            Assert.Equal("1.1.0", (string?)tool["version"]);
            Assert.Equal("object", (string?)JObject.Parse((string)tool["inputSchemaJson"]!)["type"]);
            Assert.Equal("externalEvent", (string?)tool["capabilities"]!["revitApiThread"]);
        });
        // The fingerprint is 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", (string?)manifest["catalogFingerprint"]);
    }

    [Fact]
    public void Read_tools_answer_from_the_opened_model()
    {
        using var session = new AddinSession("house.json");
        var context = session.Call("get_model_context");
        Assert.Equal("Sample House", (string?)context["DocumentTitle"]);
        var levels = (JArray)session.Call("get_all_levels");
        Assert.Equal(new[] { "Level 1", "Level 2", "Roof" }, levels.Select(level => (string?)level["Name"]));
    }

    [Fact]
    public void Invocation_errors_carry_their_codes()
    {
        using var session = new AddinSession();
        var client = session.Client;
        // Sends a request and returns only the error code field of the answer.
        string? Code(JObject request) => (string?)client.Send(request)["code"];

        // Each request is built normally and then one field is changed, so only that field causes
        // the error.
        var wrongSession = client.InvocationRequest("get_all_levels");
        wrongSession["mcpSessionId"] = "someone-else";
        Assert.Equal("session_mismatch", Code(wrongSession));
        var wrongDocument = client.InvocationRequest("get_all_levels");
        wrongDocument["documentInstanceId"] = "another-document";
        Assert.Equal("document_mismatch", Code(wrongDocument));
        Assert.Equal("unknown_tool", Code(client.InvocationRequest("no_such_tool")));
        // get_element_type without its elementId argument fails as tool_failed, and the message
        // names the missing argument.
        var failed = client.Invoke("get_element_type");
        Assert.Equal("tool_failed", (string?)failed["code"]);
        Assert.Contains("elementId", (string?)failed["message"]);
    }

    [Fact]
    public void A_switch_of_the_active_document_in_Revit_stops_calls_for_the_old_one()
    {
        using var session = new AddinSession("house.json");
        // Opening and activating the family file makes the old connection's DocumentInstanceId
        // outdated, so its calls fail with document_mismatch.
        session.UIApplication.OpenAndActivateDocument(TestEnvironment.Model("i6a-chair.rfa"));

        Assert.Equal("document_mismatch", (string?)session.Client.Invoke("get_active_document")["code"]);
        // A new handshake reports the family document as active under a different document id.
        var again = session.Connect();
        var active = ((JArray)again.Handshake["documents"]!).Single(document => (bool)document["isActive"]!);
        Assert.True((bool)active["isFamilyDocument"]!);
        Assert.NotEqual(session.Client.DocumentInstanceId, again.DocumentInstanceId);
    }

    [Fact]
    public async Task A_second_call_with_a_running_correlation_id_is_a_duplicate()
    {
        using var session = new AddinSession();
        using var release = new ManualResetEventSlim();
        // The handler blocks until release is set, so the first invocation stays pending while the
        // duplicate is sent.
        var blocker = ExternalEvent.Create(new BlockingHandler(release));
        blocker.Raise();
        var first = session.Client.SendAsync(session.Client.InvocationRequest("get_all_levels", correlationId: "same-id"));
        // The 300 ms pause gives the first request time to reach the add-in and register its
        // correlation id.
        await Task.Delay(300);
        var second = session.Connect();
        // The same correlationId from another connection is refused while the first call is still
        // running.
        var duplicate = second.Send(second.InvocationRequest("get_all_levels", correlationId: "same-id"));
        // Releasing only after the duplicate answer arrives lets the first call finish with a
        // normal invocation.result.
        release.Set();

        Assert.Equal("duplicate_call", (string?)duplicate["code"]);
        Assert.Equal("invocation.result", (string?)(await first)["messageType"]);
    }

    [Fact]
    public void The_example_logs_what_the_level_lets_through()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var example = Path.Combine(AppContext.BaseDirectory, "ZalsaNia.Revit.Mcp.Example.dll");
        // The example gets the house.json path as its argument; standard input is redirected so
        // that closing it shuts the example down.
        var start = new ProcessStartInfo("dotnet", $"\"{example}\" \"{TestEnvironment.Model("house.json")}\"")
        {
            RedirectStandardInput = true,
        };
        start.Environment["XDG_DATA_HOME"] = home;
        // WARN level is set so the log checks below can show that INFO and DEBUG lines are
        // filtered out.
        start.Environment["ELTENO_MCP_LOG_LEVEL"] = "WARN";
        using var process = Process.Start(start)!;
        // The example's records live in ELTENO/MCP/instances under its XDG_DATA_HOME.
        var instances = Path.Combine(home, "ELTENO", "MCP", "instances");
        var watch = Stopwatch.StartNew();
        RevitDiscoveryRecord? record;
        // On Linux another process sees a start time a few milliseconds off, so the match here allows a second.
        bool SameProcess(int pid, long ticks) => pid == process.Id && Math.Abs(process.StartTime.ToUniversalTime().Ticks - ticks) < TimeSpan.TicksPerSecond;
        while ((record = InstanceDiscovery.ReadAll(instances, SameProcess).SingleOrDefault()) is null && watch.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(100);
        // The failure message says whether the example had already exited.
        Assert.True(record is not null, "no record; exited=" + process.HasExited);
        Assert.Equal("Sample House", Assert.Single(record.Documents).Title);

        using (var connection = new PipeConnection(record.PipeName))
        {
            // A handshake with the wrong nonce makes the example log a rejection at WARN level.
            var answer = connection.Send(new JObject
            {
                ["messageType"] = "handshake.request", ["correlationId"] = "h", ["handshakeNonce"] = "wrong",
                ["mcpSessionId"] = "s", ["sidecarProcessId"] = Environment.ProcessId,
            });
            Assert.Equal("handshake_rejected", (string?)answer["errorCode"]);
        }
        Thread.Sleep(200);
        // Closing standard input ends the example, which must exit within 30 seconds.
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(30000));

        // After exit, the record file must be gone.
        Assert.Empty(Directory.GetFiles(instances));
        // There must be exactly one log file, holding the WARN rejection and no INFO or DEBUG
        // lines.
        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(home, "ELTENO", "MCP", "logs"))));
        Assert.Contains("[WARN] Rejected local MCP handshake.", log);
        Assert.DoesNotContain("[INFO]", log);
        Assert.DoesNotContain("[DEBUG]", log);
    }

    /// <summary>
    /// Execute waits at most 10 seconds, so a test that never sets release still lets the handler
    /// return.
    /// </summary>
    private sealed class BlockingHandler(ManualResetEventSlim release) : IExternalEventHandler
    {
        public void Execute(UIApplication app) => release.Wait(TimeSpan.FromSeconds(10));
        public string GetName() => "test blocker";
    }
}
