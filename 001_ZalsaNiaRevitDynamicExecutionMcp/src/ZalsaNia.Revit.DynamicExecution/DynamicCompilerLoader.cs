/*
 * Finds the compiler assembly in a given folder or in the add-in's own folder, loads it into its
 * own AssemblyLoadContext, and creates the compiler type by reflection as the shared
 * IDynamicCompiler interface. GetCompiler keeps one instance for the default folder, creating it
 * under a lock, while an explicit folder yields a new instance on every call. The custom load
 * context resolves the compiler's dependencies from beside it but hands the abstractions assembly
 * back to the default context, so the host and the compiler see one interface type.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace ZalsaNia.Revit.DynamicExecution;

/// <summary>
/// Loads the compiler runtime through an isolated assembly load context so its
/// dependencies cannot collide with the host's add-in assemblies. The default compiler
/// instance is cached so the service can reuse it across compilations.
/// </summary>
public static class DynamicCompilerLoader
{
    /// <summary>
    /// Guards the lazy creation of cached so that concurrent first calls build only one compiler.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Stays null until the first GetCompiler call without a directory, and is reused after that.
    /// </summary>
    private static DynamicCompiler.Abstractions.IDynamicCompiler cached = null!;

    public static DynamicCompiler.Abstractions.IDynamicCompiler GetCompiler(
        string? addinDirectory = null)
    {
        // An explicit folder bypasses the cache, so each such call builds a fresh load context and
        // compiler instance.
        if (addinDirectory is not null)
        {
            return CreateCompiler(Path.Combine(addinDirectory, DynamicCompilerIdentity.CompilerFolderName));
        }

        lock (Gate)
        {
            return cached ??= CreateCompiler(
                Path.Combine(GetAddinDirectory(), DynamicCompilerIdentity.CompilerFolderName));
        }
    }

    public static DynamicCompiler.Abstractions.IDynamicCompiler CreateCompiler(string compilerDirectory)
    {
        if (string.IsNullOrWhiteSpace(compilerDirectory))
        {
            throw new ArgumentException(
                "Compiler directory must not be empty.", nameof(compilerDirectory));
        }

        // A relative directory is made absolute first, and the file looked for is the compiler
        // assembly name plus ".dll" inside it.
        var compilerPath = Path.Combine(Path.GetFullPath(compilerDirectory), DynamicCompilerIdentity.CompilerAssemblyName + ".dll");

        if (!File.Exists(compilerPath))
        {
            throw new FileNotFoundException(
                $"Dynamic compiler assembly was not found at '{compilerPath}'.", compilerPath);
        }

        var loadContext = new IsolatedCompilerLoadContext(compilerPath);
        return CreateInstance(loadContext.LoadFromAssemblyPath(compilerPath));
    }

    private static DynamicCompiler.Abstractions.IDynamicCompiler CreateInstance(
        Assembly compilerAssembly)
    {
        var compilerType = compilerAssembly.GetType(
                               DynamicCompilerIdentity.CompilerTypeName, throwOnError: true)
                           ?? throw new InvalidOperationException(
                               $"Dynamic compiler type '{DynamicCompilerIdentity.CompilerTypeName}' was not found.");

        // Activator.CreateInstance needs a public parameterless constructor, and the cast works
        // only because the interface type comes from the default context (see Load).
        return (DynamicCompiler.Abstractions.IDynamicCompiler)
               (Activator.CreateInstance(compilerType)
                ?? throw new InvalidOperationException(
                    $"Dynamic compiler type '{DynamicCompilerIdentity.CompilerTypeName}' could not be created."));
    }

    /// <summary>
    /// Resolves the directory of the running add-in assembly. Falls back to
    /// AppContext.BaseDirectory when Assembly.Location is empty.
    /// </summary>
    private static string GetAddinDirectory()
    {
        var location = typeof(DynamicCompilerLoader).Assembly.Location;

        return string.IsNullOrWhiteSpace(location)
            ? AppContext.BaseDirectory
            : Path.GetDirectoryName(location) ?? AppContext.BaseDirectory;
    }

    private sealed class IsolatedCompilerLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;

        public IsolatedCompilerLoadContext(string compilerPath)
            : base("ZalsaNia.Roslyn.Mcp", isCollectible: false)
        {
            // The resolver reads the compiler's dependency manifest to map each referenced
            // assembly name to a file beside the compiler.
            _resolver = new AssemblyDependencyResolver(compilerPath);
        }

        protected override Assembly? Load(AssemblyName assemblyName)
        {
            // Returning null makes the runtime fall back to the default context for the
            // abstractions assembly. That keeps IDynamicCompiler as one type identity, whereas a
            // private copy here would make the cast in CreateInstance fail.
            if (string.Equals(assemblyName.Name, DynamicCompilerIdentity.AbstractionsAssemblyName,
                StringComparison.Ordinal))
            {
                return null;
            }

            var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
            // Names the resolver cannot place, such as framework assemblies, also fall back to the
            // default context.
            return assemblyPath is null ? null : LoadFromAssemblyPath(assemblyPath);
        }
    }
}
