namespace ZalsaNia.DynamicCompiler.Abstractions;

/// <summary>
/// Compiles C# source to an in-memory assembly. Implemented by the compiler runtime that
/// DynamicCompilerLoader loads from its own folder.
/// </summary>
public interface IDynamicCompiler
{
    Task<DynamicCompileResult> CompileAsync(DynamicCompileRequest request, CancellationToken cancellationToken);
}

public sealed record DynamicCompileRequest(
    string Source,
    IReadOnlyList<string> ReferencePaths,
    string AssemblyName,
    string SourceFileName);

public sealed record DynamicCompileResult(
    bool Success,
    byte[]? AssemblyBytes,
    IReadOnlyList<DynamicCompileDiagnostic> Diagnostics);

/// <param name="Line">1-based line in the compiled source.</param>
/// <param name="Column">1-based column in the compiled source.</param>
public sealed record DynamicCompileDiagnostic(
    DynamicCompileSeverity Severity,
    string Id,
    string Message,
    int? Line,
    int? Column);

public enum DynamicCompileSeverity
{
    Hidden,
    Info,
    Warning,
    Error
}
