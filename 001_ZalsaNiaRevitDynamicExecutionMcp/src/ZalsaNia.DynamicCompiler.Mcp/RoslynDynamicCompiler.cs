/*
 * Compiles one C# source string into a release-mode class library held in memory, using Roslyn.
 * The request supplies the source, the reference assembly paths, the assembly name and a file name
 * for diagnostic locations. Parsing, compiling and emitting run together on a thread-pool task.
 * The result holds the assembly bytes only when the emit succeeds. Every non-hidden diagnostic is
 * converted to the shared diagnostic record, with 1-based positions.
 */
using System.Globalization;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using ZalsaNia.DynamicCompiler.Abstractions;

namespace ZalsaNia.DynamicCompiler;

/// <summary>
/// Compiles one C# source file against the given references into assembly bytes, with
/// 1-based line and column numbers in its diagnostics.
/// </summary>
public sealed class RoslynDynamicCompiler : IDynamicCompiler
{
    public Task<DynamicCompileResult> CompileAsync(DynamicCompileRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Parsing and emitting are CPU-bound, so they run on the thread pool. The token is passed
        // to Task.Run and to each Roslyn call, so a cancellation before or during the work ends
        // the task as canceled.
        return Task.Run(() =>
        {
            var tree = CSharpSyntaxTree.ParseText(
                request.Source,
                new CSharpParseOptions(LanguageVersion.Latest),
                request.SourceFileName,
                cancellationToken: cancellationToken);
            // Paths that differ only in case collapse to a single reference. CreateFromFile reads
            // each file, so a missing path throws inside the task.
            var compilation = CSharpCompilation.Create(
                request.AssemblyName,
                [tree],
                request.ReferencePaths.Distinct(StringComparer.OrdinalIgnoreCase).Select(path => MetadataReference.CreateFromFile(path)),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));
            using var stream = new MemoryStream();
            var emitted = compilation.Emit(stream, cancellationToken: cancellationToken);
            // Hidden diagnostics are dropped here, so the Hidden arm in ToDiagnostic only catches
            // values that are not Error, Warning or Info.
            var diagnostics = emitted.Diagnostics
                .Where(diagnostic => diagnostic.Severity != DiagnosticSeverity.Hidden)
                .Select(ToDiagnostic)
                .ToList();
            // A failed emit gives null bytes, and its errors are reported only through the
            // diagnostics list.
            return new DynamicCompileResult(emitted.Success, emitted.Success ? stream.ToArray() : null, diagnostics);
        }, cancellationToken);
    }

    private static DynamicCompileDiagnostic ToDiagnostic(Diagnostic diagnostic)
    {
        // Diagnostics with no source location, such as a reference that cannot be read, get null
        // for both line and column.
        var position = diagnostic.Location.IsInSource ? diagnostic.Location.GetLineSpan().StartLinePosition : (LinePosition?)null;
        return new DynamicCompileDiagnostic(
            diagnostic.Severity switch
            {
                DiagnosticSeverity.Error => DynamicCompileSeverity.Error,
                DiagnosticSeverity.Warning => DynamicCompileSeverity.Warning,
                DiagnosticSeverity.Info => DynamicCompileSeverity.Info,
                _ => DynamicCompileSeverity.Hidden,
            },
            diagnostic.Id,
            diagnostic.GetMessage(CultureInfo.InvariantCulture),
            position?.Line + 1,
            position?.Character + 1);
    }
}
