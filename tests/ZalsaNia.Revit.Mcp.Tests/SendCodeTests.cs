/*
 * Runs the send_code_to_revit tool end to end through an AddinSession opened on house.json. Each
 * test sends C# source as the code argument, then checks the Success, Result, Log and Error fields
 * of the returned JSON, or reads the levels back to see whether a change stayed. The constructor
 * answers the confirmation dialog with Yes and Dispose sets the answer back to No; one test
 * switches it to No to check the rejection. The cancellation test sends code that writes a marker
 * file and then waits on cancellationToken, so a cancellation.request is only sent once the code
 * is known to be running.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZalsaNia.Revit.Mcp.Tests;

public sealed class SendCodeTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test, so each test gets a fresh session
    /// on house.json, and Dispose closes it.
    /// </summary>
    private readonly AddinSession _session = new("house.json");

    /// <summary>
    /// RevitHost.DialogAnswer is static, so it is set here for each test and restored in Dispose;
    /// the assembly turns off test parallelization, so no two tests share the value at once.
    /// </summary>
    public SendCodeTests() => RevitHost.DialogAnswer = TaskDialogResult.Yes;

    /// <summary>
    /// Sets the answer back to No before the session closes, so a later test refuses code unless it
    /// sets Yes itself.
    /// </summary>
    public void Dispose()
    {
        RevitHost.DialogAnswer = TaskDialogResult.No;
        _session.Dispose();
    }

    /// <summary>
    /// The anonymous object becomes {"code": ...} in argumentsJson; Call then parses the tool's
    /// resultJson into a JToken.
    /// </summary>
    private JToken Run(string code) => _session.Call("send_code_to_revit", new { code });

    /// <summary>
    /// Used after a call to check through get_all_levels whether that call's change to the model
    /// was kept or rolled back.
    /// </summary>
    private IEnumerable<string?> LevelNames() => ((JArray)_session.Call("get_all_levels")).Select(level => (string?)level["Name"]);

    [Fact]
    public void Code_reads_the_model_and_its_console_output_is_logged()
    {
        const string code = """
            var walls = new FilteredElementCollector(app.ActiveUIDocument.Document).OfClass(typeof(Wall)).GetElementCount();
            Console.WriteLine("walls counted: " + walls);
            return walls;
            """;
        var result = Run(code);

        Assert.True((bool)result["Success"]!, result.ToString());
        // house.json holds four walls, so the returned count reads back as "4", and the
        // Console.WriteLine text shows up in Log.
        Assert.Equal("4", (string?)result["Result"]);
        Assert.Contains("walls counted: 4", (string?)result["Log"]);
        // The test expects one dialog in TaskDialog.Shown whose MainContent is exactly the
        // submitted source.
        Assert.Contains(TaskDialog.Shown, dialog => dialog.MainContent == code);
    }

    [Fact]
    public void Code_changes_the_model_inside_its_transaction()
    {
        // The code returns without throwing, so its change commits and the new level appears in
        // the level list.
        var result = Run("""Level.Create(app.ActiveUIDocument.Document, 30.0).Name = "Level 3"; return "created";""");

        Assert.Equal("created", (string?)result["Result"]);
        Assert.Contains("Level 3", LevelNames());
    }

    [Fact]
    public void A_compile_error_returns_diagnostics_counted_from_the_users_code()
    {
        var result = Run("var fine = 1;\nint broken = \"text\";");

        Assert.False((bool)result["Success"]!);
        Assert.StartsWith("Compilation errors:", (string?)result["Error"]);
        // "int broken = " is 13 characters long, so the string literal starts at column 14 of the
        // second line; positions are counted within the submitted text.
        Assert.Contains("Error CS0029 Line 2, Column 14", (string?)result["Error"]);
    }

    [Fact]
    public void A_runtime_exception_rolls_back_and_returns_its_message()
    {
        // The level is created before the throw, so its absence afterwards shows the whole change
        // was rolled back; Error holds only the exception message.
        var result = Run("""Level.Create(app.ActiveUIDocument.Document, 40.0).Name = "Doomed"; throw new InvalidOperationException("boom");""");

        Assert.False((bool)result["Success"]!);
        Assert.Equal("boom", (string?)result["Error"]);
        Assert.DoesNotContain("Doomed", LevelNames());
    }

    [Fact]
    public void A_rejected_confirmation_and_empty_code_do_not_run()
    {
        // With No as the answer, the code must not run at all, so no level named Unwanted may
        // appear.
        RevitHost.DialogAnswer = TaskDialogResult.No;
        var rejected = Run("""Level.Create(app.ActiveUIDocument.Document, 50.0).Name = "Unwanted"; return 1;""");
        Assert.Equal("Dynamic code execution was rejected.", (string?)rejected["Error"]);
        Assert.DoesNotContain("Unwanted", LevelNames());

        // Whitespace-only code counts as empty and is refused with its own message.
        Assert.Equal("Code must not be empty.", (string?)Run("   ")["Error"]);
    }

    [Fact]
    public async Task A_cancellation_from_a_second_connection_or_the_same_one_stops_a_waiting_call()
    {
        // The second connection passes its own handshake, so the cancellation comes from a
        // different mcpSessionId than the call it targets.
        var other = _session.Connect();
        // SendAsync runs the blocking Send on a thread-pool thread, which leaves this thread free
        // to send the cancellation.
        var running = _session.Client.SendAsync(WaitingCall("long-call", out var started));
        await StartedAsync(started);
        var cancel = other.Send(CancellationRequest("long-call"));
        Assert.True((bool)cancel["cancelled"]!);
        // The waiting code throws once the token is cancelled, so the call has to end well before
        // its own 20-second wait; 10 seconds bounds the test.
        AssertCancelled(await running.WaitAsync(TimeSpan.FromSeconds(10)));

        // Write and two ReadAsync calls replace Send here because the cancellation result and the
        // invocation result both come back on this one pipe, and the test does not fix their
        // order.
        _session.Client.Write(WaitingCall("same-connection-call", out started));
        await StartedAsync(started);
        _session.Client.Write(CancellationRequest("same-connection-call"));
        var answers = new[] { await _session.Client.ReadAsync().WaitAsync(TimeSpan.FromSeconds(10)), await _session.Client.ReadAsync().WaitAsync(TimeSpan.FromSeconds(10)) };
        // The two answers are told apart by messageType, and each must appear exactly once.
        Assert.True((bool)answers.Single(a => (string?)a["messageType"] == "cancellation.result")["cancelled"]!);
        AssertCancelled(answers.Single(a => (string?)a["messageType"] == "invocation.result"));
    }

    /// <summary>
    /// Builds an invocation whose code first writes an empty file at a fresh path under
    /// TestEnvironment.Root to signal that it has started. It then waits up to 20 seconds on the
    /// token's wait handle and throws if the token was cancelled. The fixed correlationId is the
    /// value a cancellation.request targets.
    /// </summary>
    private JObject WaitingCall(string correlationId, out string started)
    {
        started = Path.Combine(TestEnvironment.Root, "started-" + Guid.NewGuid().ToString("N"));
        var code = $"System.IO.File.WriteAllText(@\"{started}\", \"\"); cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(20)); " +
            "cancellationToken.ThrowIfCancellationRequested(); return \"finished\";";
        return _session.Client.InvocationRequest("send_code_to_revit", new { code }, correlationId: correlationId);
    }

    /// <summary>
    /// Polls every 50 ms until the marker file exists and gives up after 30 seconds.
    /// </summary>
    private static async Task StartedAsync(string started)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (!File.Exists(started) && watch.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(50);
    }

    /// <summary>
    /// The request gets its own correlationId, made of "cancel-" plus the target, and names the
    /// running call in targetCorrelationId.
    /// </summary>
    private static JObject CancellationRequest(string target) =>
        new() { ["messageType"] = "cancellation.request", ["correlationId"] = "cancel-" + target, ["targetCorrelationId"] = target };

    /// <summary>
    /// resultJson is JSON text inside the answer, so it is parsed a second time; the error only has
    /// to contain "cancel", in any letter case.
    /// </summary>
    private static void AssertCancelled(JObject answer)
    {
        var result = JObject.Parse((string)answer["resultJson"]!);
        Assert.False((bool)result["Success"]!);
        Assert.Contains("cancel", (string?)result["Error"], StringComparison.OrdinalIgnoreCase);
    }
}
