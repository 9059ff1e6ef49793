/*
 * Plain data carriers for document tools: a file existence check, options and result for reading
 * text or tables, and options, typed cells and result for creating a document. The result types
 * and CellSpec pin each property to a camelCase JSON key through Newtonsoft attributes, so
 * renaming a C# property leaves the serialized keys unchanged. The option types have no such
 * attributes and bind by Newtonsoft's default property naming. Every non-nullable string starts
 * empty and each warnings list starts empty, so a fresh instance serializes without nulls there.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZalsaNia.Revit.Tooling.Documents;

/// <summary>
/// Result of checking whether a file exists.
/// </summary>
public sealed class FileCheckResult
{
    [JsonProperty("path")]
    public string Path { get; set; } = string.Empty;

    [JsonProperty("exists")]
    public bool Exists { get; set; }

    [JsonProperty("format")]
    public string Format { get; set; } = string.Empty;

    [JsonProperty("supported")]
    public bool Supported { get; set; }

    [JsonProperty("sizeBytes")]
    public long SizeBytes { get; set; }

    /// <summary>
    /// Kept as a nullable string rather than a date, so it is emitted as null when unset and its
    /// text format is set by whoever fills it.
    /// </summary>
    [JsonProperty("lastModifiedUtc")]
    public string? LastModifiedUtc { get; set; }
}

/// <summary>
/// Options for reading a document.
/// </summary>
public sealed class DocumentReadOptions
{
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to zero when not set; nothing here checks its range.
    /// </summary>
    public int MaxChars { get; set; }

    /// <summary>Single-sheet selector for XLSX.</summary>
    public string? Sheet { get; set; }

    /// <summary>Page selector for PDF, for example "1-3,5".</summary>
    public string? PageRange { get; set; }
}

/// <summary>
/// Structured read outcome shared by PDF, XLSX, and TXT.
/// </summary>
public sealed class DocumentReadResult
{
    [JsonProperty("path")]
    public string Path { get; set; } = string.Empty;

    [JsonProperty("format")]
    public string Format { get; set; } = string.Empty;

    [JsonProperty("text")]
    public string? Text { get; set; }

    [JsonProperty("truncated")]
    public bool Truncated { get; set; }

    [JsonProperty("rowCount")]
    public int RowCount { get; set; }

    [JsonProperty("sheetCount")]
    public int SheetCount { get; set; }

    [JsonProperty("pageCount")]
    public int PageCount { get; set; }

    [JsonProperty("warnings")]
    public List<string> Warnings { get; set; } = new List<string>();

    /// <summary>
    /// Outer list is rows and inner list is cell text; it stays null rather than empty when no
    /// table is set.
    /// </summary>
    [JsonProperty("table")]
    public List<List<string>>? Table { get; set; }

    [JsonProperty("sheetName")]
    public string? SheetName { get; set; }
}

/// <summary>
/// Options for writing a document.
/// </summary>
public sealed class DocumentCreateOptions
{
    public string FilePath { get; set; } = string.Empty;

    public string? Format { get; set; }

    public string? Text { get; set; }

    public List<List<string>>? Table { get; set; }

    /// <summary>
    /// Typed rows sit alongside the plain-string Table, and nothing here stops both from being set
    /// at once.
    /// </summary>
    public List<List<CellSpec>>? Rows { get; set; }

    /// <summary>Optional single XLSX sheet name.</summary>
    public string? SheetName { get; set; }

    public string? ExportDirectory { get; set; }

    public bool Overwrite { get; set; }
}

/// <summary>
/// Typed spreadsheet cell value.
/// </summary>
public sealed class CellSpec
{
    [JsonProperty("value")]
    public string Value { get; set; } = string.Empty;

    [JsonProperty("type")]
    public string? Type { get; set; }
}

/// <summary>
/// Result of generating a document.
/// </summary>
public sealed class DocumentCreateResult
{
    [JsonProperty("path")]
    public string Path { get; set; } = string.Empty;

    [JsonProperty("format")]
    public string Format { get; set; } = string.Empty;

    [JsonProperty("requestedFormat")]
    public string RequestedFormat { get; set; } = string.Empty;

    [JsonProperty("formatSubstituted")]
    public bool FormatSubstituted { get; set; }

    [JsonProperty("warnings")]
    public List<string> Warnings { get; set; } = new List<string>();

    [JsonProperty("created")]
    public bool Created { get; set; }

    [JsonProperty("bytesWritten")]
    public long BytesWritten { get; set; }
}
