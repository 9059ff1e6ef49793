/*
 * Takes a snippet of C# statements and gets host approval before doing anything else. It then
 * wraps the snippet as the body of a static Execute method and compiles it against references
 * drawn from assemblies already loaded in the process. Running goes through IRevitExecutor on the
 * active document: the bytes are loaded, the method is found by reflection and invoked inside one
 * Revit transaction, and Console output is captured into the log. Compile diagnostics are shifted
 * back to the snippet's own line numbers. Empty code, rejection, compile errors, a missing
 * document or entry point, and exceptions inside the transaction come back as unsuccessful
 * results, while an empty correlation ID throws.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using ZalsaNia.DynamicCompiler.Abstractions;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.DynamicExecution;

/// <summary>
/// Compiles user-provided Revit C# code outside the UI thread, executes it on the Revit
/// thread, and wraps the call in a transaction that is rolled back on failure.
/// </summary>
public sealed class RevitDynamicCodeExecutionService
{
    /// <summary>
    /// Console.Out is process-wide, so redirecting it is serialized across concurrent executions.
    /// </summary>
    private static readonly object ConsoleGate = new();
    /// <summary>
    /// Must match the namespace and class that WrapSource emits; if one changes without the other,
    /// every run reports a missing entry point.
    /// </summary>
    private const string GeneratedTypeName = "LanriVex.CodeExecutor";
    private const string EntryMethodName = "Execute";
    private const string ToolName = "send_code_to_revit";

    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;
    private readonly IDynamicCodeConfirmation _confirmation;
    private readonly IDynamicCompiler _compiler;

    public RevitDynamicCodeExecutionService(
        IRevitExecutor executor,
        IAgentLog log,
        IDynamicCodeConfirmation confirmation,
        IDynamicCompiler compiler = null)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _confirmation = confirmation ?? throw new ArgumentNullException(nameof(confirmation));
        // Without an injected compiler, the loader's cached default instance is used.
        _compiler = compiler ?? DynamicCompilerLoader.GetCompiler();
    }

    public async Task<RevitCodeExecutionResult> ExecuteAsync(
        string code,
        string correlationId,
        CancellationToken cancellationToken = default)
    {
        // Blank code is reported as a failed result, whereas a blank correlation ID throws
        // ArgumentException.
        if (string.IsNullOrWhiteSpace(code))
        {
            return new RevitCodeExecutionResult(false, null, string.Empty, "Code must not be empty.");
        }

        if (string.IsNullOrWhiteSpace(correlationId))
        {
            throw new ArgumentException(
                "Correlation ID must not be empty.", nameof(correlationId));
        }

        // Approval comes before any compile work, so a rejected snippet is never compiled or
        // loaded.
        if (!await _confirmation.ConfirmAsync(correlationId, code, cancellationToken).ConfigureAwait(false))
        {
            _log.Warn($"[Revit.DynamicCode] Rejected by host confirmation; correlationId={correlationId}.");
            return new RevitCodeExecutionResult(false, null, string.Empty,
                "Dynamic code execution was rejected.");
        }

        // One stopwatch spans both compile and execution, so elapsedMs in the later log lines is
        // cumulative.
        var stopwatch = Stopwatch.StartNew();
        // The log records a SHA-256 digest and the length of the source, not the source text
        // itself.
        var sourceDigest = ComputeDigest(code);
        _log.Info($"[Revit.DynamicCode] Compile start; correlationId={correlationId}; " +
            $"sourceSha256={sourceDigest}; sourceLength={code.Length}.");
        var (wrappedSource, headerLines) = WrapSource(code);
        var references = BuildReferencePaths(_log);
        _log.Debug($"[Revit.DynamicCode] References resolved; correlationId={correlationId}; " +
            $"count={references.Count}; sha256={ComputeReferenceDigest(references)}.");

        // The GUID suffix, formatted without dashes, gives every compiled assembly a distinct
        // name.
        var compileResult = await _compiler.CompileAsync(
            new DynamicCompileRequest(
                wrappedSource,
                references,
                DynamicCompilerIdentity.DynamicAssemblyPrefix + Guid.NewGuid().ToString("N"),
                ToolName + ".cs"),
            cancellationToken).ConfigureAwait(false);

        // Missing bytes count as a failure even when Success is true.
        if (!compileResult.Success || compileResult.AssemblyBytes is null)
        {
            // The failure text lists every diagnostic, warnings included, with line numbers
            // adjusted for the header.
            var diagnostics = FormatDiagnostics(compileResult.Diagnostics, headerLines);
            _log.Warn($"[Revit.DynamicCode] Compile failed; correlationId={correlationId}; " +
                $"diagnostics={compileResult.Diagnostics.Count}; elapsedMs={stopwatch.ElapsedMilliseconds}.");
            return new RevitCodeExecutionResult(
                false, null, diagnostics, $"Compilation errors:{Environment.NewLine}{diagnostics}");
        }

        // Only non-error diagnostics are kept here; they later precede the runtime output in the
        // log.
        var warningLog = FormatDiagnostics(
            compileResult.Diagnostics.Where(diagnostic => diagnostic.Severity != DynamicCompileSeverity.Error),
            headerLines);
        _log.Info($"[Revit.DynamicCode] Compile succeeded; correlationId={correlationId}; elapsedMs={stopwatch.ElapsedMilliseconds}.");

        // Compilation has already finished on the calling thread, and only loading and invoking
        // happen inside the executor callback.
        return await _executor.RunOnRevitAsync(app => ExecuteCompiledAssembly(
            app,
            compileResult.AssemblyBytes,
            warningLog,
            stopwatch,
            correlationId,
            _log,
            cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    private static RevitCodeExecutionResult ExecuteCompiledAssembly(
        UIApplication app,
        byte[] assemblyBytes,
        string compileLog,
        Stopwatch stopwatch,
        string correlationId,
        IAgentLog log,
        CancellationToken cancellationToken)
    {
        var activeUiDocument = app.ActiveUIDocument;

        // No transaction is opened when no document is active.
        if (activeUiDocument is null)
        {
            return new RevitCodeExecutionResult(false, null, compileLog, "No active Revit document.");
        }

        // Each call loads the bytes as a new assembly into the process.
        var assembly = Assembly.Load(assemblyBytes);
        var executorType = assembly.GetType(GeneratedTypeName, throwOnError: false);
        // Only the name and the public static binding are checked; Invoke later passes (app,
        // cancellationToken), which matches the signature WrapSource generates.
        var executeMethod = executorType?.GetMethod(
            EntryMethodName,
            BindingFlags.Public | BindingFlags.Static);

        if (executeMethod is null)
        {
            return new RevitCodeExecutionResult(
                false,
                null,
                compileLog,
                $"Compiled code did not expose public static {GeneratedTypeName}.{EntryMethodName}.");
        }

        // The using disposes the transaction after ExecuteWithTransaction returns, whether it
        // committed or rolled back.
        using var transaction = new RevitTransactionScope(
            activeUiDocument.Document,
            ToolName,
            log);

        return ExecuteWithTransaction(
            transaction,
            () => InvokeCompiledMethod(executeMethod, app, compileLog, cancellationToken),
            compileLog,
            stopwatch,
            correlationId,
            log);
    }

    /// <summary>
    /// Runs Start, then the action, then Commit. Any exception from those three leads to
    /// RollBackIfStarted and a failed result whose log holds only the compile log.
    /// </summary>
    internal static RevitCodeExecutionResult ExecuteWithTransaction(
        IRevitTransactionScope transaction,
        Func<RevitCodeExecutionResult> action,
        string compileLog,
        Stopwatch stopwatch,
        string correlationId,
        IAgentLog log)
    {
        try
        {
            transaction.Start();
            var result = action();
            transaction.Commit();
            log.Info($"[Revit.DynamicCode] Execution succeeded; correlationId={correlationId}; " +
                $"elapsedMs={stopwatch.ElapsedMilliseconds}.");
            return result;
        }
        catch (TargetInvocationException targetException)
        {
            // MethodInfo.Invoke wraps exceptions thrown by the snippet, so unwrapping reports the
            // snippet's own message rather than the reflection wrapper's.
            Exception executionException = targetException.InnerException ?? targetException;
            transaction.RollBackIfStarted();
            log.Error($"[Revit.DynamicCode] Runtime error; correlationId={correlationId}; " +
                $"elapsedMs={stopwatch.ElapsedMilliseconds}.", executionException);
            return new RevitCodeExecutionResult(false, null, compileLog, executionException.Message);
        }
        catch (Exception executionException)
        {
            // Also covers exceptions thrown by Start or Commit; if Start failed, the status check
            // means nothing is rolled back.
            transaction.RollBackIfStarted();
            log.Error($"[Revit.DynamicCode] Execution failed; correlationId={correlationId}; " +
                $"elapsedMs={stopwatch.ElapsedMilliseconds}.", executionException);
            return new RevitCodeExecutionResult(false, null, compileLog, executionException.Message);
        }
    }

    private static RevitCodeExecutionResult InvokeCompiledMethod(
        MethodInfo executeMethod,
        UIApplication app,
        string compileLog,
        CancellationToken cancellationToken)
    {
        // Output written before an exception is not returned, because only the success path reads
        // outputWriter.
        var outputWriter = new StringWriter();
        TextWriter? previousOutput = null;
        var consoleRedirected = false;

        try
        {
            object? result;

            lock (ConsoleGate)
            {
                previousOutput = Console.Out;
                Console.SetOut(outputWriter);
                consoleRedirected = true;
                // The snippet sees these as its app and cancellationToken parameters; nothing else
                // in this service checks the token.
                result = executeMethod.Invoke(null, [app, cancellationToken]);
                // Restored inside the lock so that another execution never writes into this
                // writer.
                Console.SetOut(previousOutput);
                consoleRedirected = false;
            }

            // Result is ToString of the returned object; when the snippet has no return of its
            // own, the appended return null leaves Result null.
            return new RevitCodeExecutionResult(
                true,
                result?.ToString(),
                CombineLog(compileLog, outputWriter.ToString()),
                null);
        }
        finally
        {
            // This runs with consoleRedirected still true only when Invoke threw, so the original
            // writer is put back.
            if (consoleRedirected && previousOutput is not null)
            {
                Console.SetOut(previousOutput);
            }
        }
    }

    private static (string Source, int HeaderLines) WrapSource(string code)
    {
        var builder = new StringBuilder();
        builder.AppendLine("using System;");
        builder.AppendLine("using System.Collections.Generic;");
        builder.AppendLine("using System.Linq;");
        builder.AppendLine("using System.Threading;");
        builder.AppendLine("using Autodesk.Revit.DB;");
        builder.AppendLine("using Autodesk.Revit.DB.Structure;");
        builder.AppendLine("using Autodesk.Revit.UI;");
        builder.AppendLine();
        builder.AppendLine("namespace LanriVex");
        builder.AppendLine("{");
        builder.AppendLine("    public static class CodeExecutor");
        builder.AppendLine("    {");
        builder.AppendLine("        public static object Execute(UIApplication app, CancellationToken cancellationToken)");
        builder.AppendLine("        {");
        var headerLines = builder.ToString().Count(character => character == '\n');

        // The snippet is inserted verbatim as method-body statements, so it may use app and
        // cancellationToken and return any object.
        builder.AppendLine(code);
        // Lets snippets without a return statement compile and yield null.
        builder.AppendLine("            return null;");
        builder.AppendLine("        }");
        builder.AppendLine("    }");
        builder.AppendLine("}");
        return (builder.ToString(), headerLines);
    }

    private static IReadOnlyList<string> BuildReferencePaths(IAgentLog log)
    {
        // Dynamic or location-less assemblies cannot be referenced by path, and grouping by path
        // case-insensitively keeps one entry per file.
        var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic && !string.IsNullOrWhiteSpace(assembly.Location))
            .GroupBy(assembly => assembly.Location, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()).ToList();
        // Matches each assembly's simple name against AllowedAssemblyNames, ignoring case.
        var allowed = loadedAssemblies
            .Where(assembly => AllowedAssemblyNames.Contains(assembly.GetName().Name ?? string.Empty))
            .Select(assembly => assembly.Location)
            .ToList();

        // With five or more matches, only the listed assemblies are referenced; with, say, three
        // matches the method falls back to every loaded assembly's path.
        if (allowed.Count >= 5)
        {
            return allowed;
        }

        log.Warn($"[Revit.DynamicCode] Reference whitelist matched only {allowed.Count} assemblies; using loaded assemblies.");
        return loadedAssemblies.Select(assembly => assembly.Location).ToList();
    }

    private static string FormatDiagnostics(
        IEnumerable<DynamicCompileDiagnostic> diagnostics,
        int headerLines)
    {
        var lines = diagnostics
            .Select(diagnostic =>
            {
                var line = diagnostic.Line is null
                    ? "0"
                    : Math.Max(1, diagnostic.Line.Value - headerLines).ToString(CultureInfo.InvariantCulture);
                var column = diagnostic.Column?.ToString(CultureInfo.InvariantCulture) ?? "0";
                return $"{diagnostic.Severity} {diagnostic.Id} Line {line}, Column {column}: {diagnostic.Message}";
            });
        return string.Join(Environment.NewLine, lines);
    }

    private static string CombineLog(string compileLog, string runtimeLog)
    {
        // If either log is blank, the other is returned unchanged; when both have text they are
        // joined by a newline.
        if (string.IsNullOrWhiteSpace(compileLog))
        {
            return runtimeLog;
        }

        return string.IsNullOrWhiteSpace(runtimeLog)
            ? compileLog
            : compileLog + Environment.NewLine + runtimeLog;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes, and ToHex turns the 32-byte hash into 64 lowercase hex characters.
    /// </summary>
    private static string ComputeDigest(string value)
    {
        using var sha256 = SHA256.Create();

        return ToHex(sha256.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }

    private static string ComputeReferenceDigest(IEnumerable<string> paths)
    {
        // Sorting makes the digest independent of the order in which assemblies were loaded.
        return ComputeDigest(string.Join("\n", paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase)));
    }

    private static string ToHex(byte[] bytes)
    {
        return string.Concat(bytes.Select(value =>
            value.ToString("x2", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Only names of assemblies already loaded in the process can match; entries for absent
    /// assemblies have no effect.
    /// </summary>
    private static readonly HashSet<string> AllowedAssemblyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "mscorlib",
        "System.Private.CoreLib",
        "netstandard",
        "System",
        "System.Core",
        "System.Runtime",
        "System.Runtime.Extensions",
        "System.Collections",
        "System.Console",
        "System.Collections.NonGeneric",
        "System.Linq",
        "System.Text.RegularExpressions",
        "System.Text.Encoding",
        "System.Text.Encoding.Extensions",
        "System.ObjectModel",
        "System.Globalization",
        "System.ComponentModel.Primitives",
        "System.Numerics",
        "System.Memory",
        "System.Threading",
        "System.Threading.Tasks",
        "RevitAPI",
        "RevitAPIUI",
        "Autodesk.Revit.DB",
        "Autodesk.Revit.UI",
        "Newtonsoft.Json"
    };
}

/// <summary>
/// Owns one Revit transaction for a compiled code execution.
/// </summary>
internal sealed class RevitTransactionScope : IRevitTransactionScope
{
    private readonly IAgentLog _log;
    private readonly Transaction _transaction;

    public RevitTransactionScope(
        Document document,
        string name,
        IAgentLog log)
    {
        _log = log;
        _transaction = new Transaction(document, name);
    }

    public void Start()
    {
        _transaction.Start();
    }

    public void Commit()
    {
        _transaction.Commit();
    }

    /// <summary>
    /// Rollback is skipped unless the status is Started, so a failed Start or a completed Commit is
    /// left alone.
    /// </summary>
    public void RollBackIfStarted()
    {
        if (_transaction.GetStatus() != TransactionStatus.Started)
        {
            return;
        }

        try
        {
            _transaction.RollBack();
        }
        catch (Exception rollbackException)
        {
            // A rollback error is logged and swallowed so the caller can still return the original
            // failure.
            _log.Error("[Revit.DynamicCode] Transaction rollback failed.", rollbackException);
        }
    }

    public void Dispose()
    {
        _transaction.Dispose();
    }
}

/// <summary>
/// Lets the host approve or reject dynamic code before it is compiled and executed.
/// </summary>
public interface IDynamicCodeConfirmation
{
    /// <summary>
    /// Receives the raw snippet before wrapping; returning false ends the call with a "rejected"
    /// result.
    /// </summary>
    Task<bool> ConfirmAsync(string correlationId, string sourceCode, CancellationToken cancellationToken);
}

/// <summary>
/// ExecuteWithTransaction works against any scope offering Start, Commit and RollBackIfStarted, and
/// the owner disposes it afterwards.
/// </summary>
internal interface IRevitTransactionScope : IDisposable
{
    void Start();
    void Commit();
    void RollBackIfStarted();
}
