namespace ZalsaNia.Revit.DynamicExecution;

/// <summary>
/// Names of the MCP flavor's dynamic compiler runtime: its folder, assemblies, compiler
/// type and the prefix used for per-execution dynamic assemblies.
/// </summary>
public static class DynamicCompilerIdentity
{
    public const string ProductFlavor = "Mcp";
    public const string CompilerFolderName = "dynamic-compiler-mcp";
    public const string CompilerAssemblyName = "ZalsaNia.DynamicCompiler.Mcp";
    public const string AbstractionsAssemblyName = "ZalsaNia.DynamicCompiler.Abstractions.Mcp";
    /// <summary>
    /// Full type name inside the compiler assembly; unlike the assembly names, it carries no Mcp
    /// suffix.
    /// </summary>
    public const string CompilerTypeName = "ZalsaNia.DynamicCompiler.RoslynDynamicCompiler";
    /// <summary>
    /// The trailing dot separates this prefix from each appended per-execution name.
    /// </summary>
    public const string DynamicAssemblyPrefix = "ZalsaNia.DynamicCode.Mcp.";
}
