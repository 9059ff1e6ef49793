namespace ZalsaNia.Revit.DynamicExecution;

/// <summary>
/// Result returned by the MCP code execution tool.
/// </summary>
public sealed class RevitCodeExecutionResult
{
    /// <summary>
    /// Stores the values as given, without checks. Result and Error may be null, but Log may not.
    /// </summary>
    public RevitCodeExecutionResult(
        bool success,
        string? result,
        string log,
        string? error)
    {
        Success = success;
        Result = result;
        Log = log;
        Error = error;
    }

    public bool Success { get; }

    public string? Result { get; }

    public string Log { get; }

    public string? Error { get; }
}
