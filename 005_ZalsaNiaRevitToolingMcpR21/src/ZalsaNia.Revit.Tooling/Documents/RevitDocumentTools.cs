/*
 * Exposes three file tools to the tool registry: checking whether a file exists, reading a
 * document, and creating a document. Each public factory builds a RevitToolDefinition from the
 * tool name, the model-facing description, the JSON parameter schema, the registry tool version,
 * the supplied capabilities and a private handler. Each handler binds its arguments from
 * context.ArgumentsJson on the calling thread and then runs the FileDocumentService call inside
 * Task.Run. It serializes the result or logs and rethrows any failure. The create handler also
 * replaces the bound export directory with the one from the context before the work starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.Tooling.Schemas;

namespace ZalsaNia.Revit.Tooling.Documents
{
    /// <summary>
    /// Document tools that operate on self-contained files on the Revit host: read text and
    /// tabular cells out of docx/xlsx/xls/csv/pdf, or create a new document from text and/or
    /// typed cell data (with formulas). All file I/O is delegated to
    /// <see cref="FileDocumentService"/>; this class owns only JSON argument binding and handler wiring.
    /// </summary>
    public static class RevitDocumentTools
    {
        /// <summary>
        /// Only filePath is declared, and it is marked required.
        /// </summary>
        public static RevitToolDefinition CheckFileExists(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "check_file_exists",
                "Check whether a file exists on the Revit host and whether the document reader supports its format (docx/xlsx/xls/csv/pdf). Returns path, exists, format, supported, sizeBytes, lastModifiedUtc. Call this before read_document_file, especially for a path attached in an earlier message (it may no longer be valid).",
                RevitToolSchemas.FromParameters(
                [
                    new RevitToolSchemas.SchemaProperty("filePath", RevitToolSchemas.String("Absolute path to the file on the Revit host machine."), true)
                ]),
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeCheckFileExistsAsync);
        }

        /// <summary>
        /// Only filePath is required. The sheet and pageRange options are described as applying to
        /// one format each, so the schema itself does not tie them to a format.
        /// </summary>
        public static RevitToolDefinition ReadDocumentFile(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "read_document_file",
                "Read text (and, for spreadsheets/CSV, tabular cells) from a document on the Revit host. Supports docx, xlsx, xls, csv and pdf. Returns extracted text plus format-specific metadata (rowCount/sheetCount/pageCount, table, sheetName, truncation warnings).",
                RevitToolSchemas.FromParameters(
                [
                    new RevitToolSchemas.SchemaProperty("filePath", RevitToolSchemas.String("Absolute path to the file on the Revit host machine."), true),
                    new RevitToolSchemas.SchemaProperty("maxChars", RevitToolSchemas.Integer(string.Format("Hard cap on returned text length. Omit or 0 for the default ({0}).", FileDocumentService.DefaultMaxChars), 0), false),
                    new RevitToolSchemas.SchemaProperty("sheet", RevitToolSchemas.String("Excel only: sheet name or zero-based index. Omit for the first sheet."), false),
                    new RevitToolSchemas.SchemaProperty("pageRange", RevitToolSchemas.String("PDF only: 1-based page range, e.g. \"1\", \"2-5\", \"1,3,5\". Omit for all pages."), false)
                ]),
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeReadDocumentFileAsync);
        }

        public static RevitToolDefinition CreateDocumentFile(IReadOnlyDictionary<string, string> capabilities)
        {
            // Several rules live only in this description, such as the export-folder-only
            // destination, the overwrite refusal and the A1-to-grid mapping. Any change to how
            // FileDocumentService behaves should be mirrored here.
            return new RevitToolDefinition(
                "create_document_file",
                "Create a document in the user's export folder on the Revit host. Supports docx (paragraphs + optional table), xlsx (typed cells with formulas), and csv. The file is ALWAYS saved into the configured export folder by file name only: pass just a file name with extension in 'filePath' (e.g. \"report.xlsx\"); any directory you include is ignored. Writes to disk, so it may prompt the user for confirmation before running; it refuses to overwrite an existing file unless overwrite=true. For xlsx use 'rows' (typed cells) so numbers and formulas become real numeric/formula cells: type 'number' writes a numeric cell, type 'formula' writes a formula (e.g. \"=B2*C2\"; the leading '=' is optional). Formula A1 references map to the row-major 'rows' grid (row 0, col 1 = cell B1). Formulas are recalculated by Excel when the file is opened.",
                RevitToolSchemas.FromParameters(
                [
                    new RevitToolSchemas.SchemaProperty("filePath", RevitToolSchemas.String("File name (with extension) for the document, e.g. \"report.xlsx\". Saved into the user's configured export folder; any directory component is ignored."), true),
                    new RevitToolSchemas.SchemaProperty("format", RevitToolSchemas.String("Target format. Omit to infer from the file extension.",
                        [FileDocumentService.FormatDocx, FileDocumentService.FormatXlsx, FileDocumentService.FormatCsv]), false),
                    new RevitToolSchemas.SchemaProperty("overwrite", RevitToolSchemas.Boolean("Replace the file if it already exists. Default false."), false),
                    new RevitToolSchemas.SchemaProperty("text", RevitToolSchemas.String("docx: paragraph text (one paragraph per line). csv: raw content when 'table' is omitted."), false),
                    new RevitToolSchemas.SchemaProperty("table", RevitToolSchemas.ArrayOf(RevitToolSchemas.ArrayOf(RevitToolSchemas.String("Cell text."))), false),
                    new RevitToolSchemas.SchemaProperty("rows", RevitToolSchemas.ArrayOf(RevitToolSchemas.ArrayOf(
                        RevitToolSchemas.CreateObject(
                        [
                            new RevitToolSchemas.SchemaProperty("value", RevitToolSchemas.String("Cell value: text, a number literal, or a formula like \"=B2*C2\"."), true),
                            new RevitToolSchemas.SchemaProperty("type", RevitToolSchemas.String("Cell kind. Default 'text'.", [FileDocumentService.CellTypeText, FileDocumentService.CellTypeNumber, FileDocumentService.CellTypeFormula]), false)
                        ]))), false),
                    new RevitToolSchemas.SchemaProperty("sheetName", RevitToolSchemas.String("Excel only: worksheet name. Default 'Sheet1'."), false)
                ]),
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeCreateDocumentFileAsync);
        }

        private static Task<string> InvokeCheckFileExistsAsync(RevitToolInvocationContext context)
        {
            // Binding happens before Task.Run, so an exception from ReadArguments comes from this
            // call itself, not from the returned task, and the catch block below does not log it.
            FilePathArguments args = RevitToolJson.ReadArguments<FilePathArguments>(context.ToolName, context.ArgumentsJson, context.Log);
            // If the token is already cancelled before the delegate starts, the task ends as
            // cancelled and the file is never touched. Once the delegate is running, nothing in it
            // checks the token.
            return Task.Run(() =>
            {
                try
                {
                    FileCheckResult result = FileDocumentService.CheckFile(args.FilePath);
                    return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
                }
                catch (Exception exception)
                {
                    context.Log.Error("[Tool." + context.ToolName + "] Error; message=" + exception.Message, exception);
                    // A bare throw keeps the original stack trace and lets the task fault with the
                    // original exception after it has been logged.
                    throw;
                }
            }, context.CancellationToken);
        }

        private static Task<string> InvokeReadDocumentFileAsync(RevitToolInvocationContext context)
        {
            DocumentReadOptions args = RevitToolJson.ReadArguments<DocumentReadOptions>(context.ToolName, context.ArgumentsJson, context.Log);
            return Task.Run(() =>
            {
                try
                {
                    // DocumentReadOptions is handed over exactly as bound. Defaults such as
                    // maxChars of 0 are left for FileDocumentService to apply.
                    DocumentReadResult result = FileDocumentService.ReadDocument(args);
                    return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
                }
                catch (Exception exception)
                {
                    context.Log.Error("[Tool." + context.ToolName + "] Error; message=" + exception.Message, exception);
                    throw;
                }
            }, context.CancellationToken);
        }

        private static Task<string> InvokeCreateDocumentFileAsync(RevitToolInvocationContext context)
        {
            // Only the create tool passes a FlexibleCellGridConverter into binding, and it
            // receives the log and tool name.
            DocumentCreateOptions args = RevitToolJson.ReadArguments<DocumentCreateOptions>(
                context.ToolName, context.ArgumentsJson, context.Log,
                new FlexibleCellGridConverter(context.Log, context.ToolName));
            // The destination is always the user's configured export folder; the model only
            // chooses the file name.
            args.ExportDirectory = context.ExportDirectory;
            // The property pattern skips logging when Rows is null or empty. Inner rows can still
            // be null, so each one counts as zero cells: [[a,b],null,[c]] logs rowCount=3 and
            // cellCount=3.
            if (args.Rows is { Count: > 0 })
            {
                context.Log.Debug(
                    $"{context.ToolName} bound typed rows grid; " +
                    $"rowCount={args.Rows.Count}; " +
                    $"cellCount={args.Rows.Sum(r => r?.Count ?? 0)}.");
            }
            return Task.Run(() =>
            {
                try
                {
                    DocumentCreateResult result = FileDocumentService.CreateDocument(args);
                    // Warnings are logged and also stay in the serialized result, so the caller
                    // sees them too.
                    foreach (string warning in result.Warnings)
                    {
                        context.Log.Warn("[Tool." + context.ToolName + "] " + warning);
                    }
                    return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
                }
                catch (Exception exception)
                {
                    context.Log.Error("[Tool." + context.ToolName + "] Error; message=" + exception.Message, exception);
                    throw;
                }
            }, context.CancellationToken);
        }

        private sealed class FilePathArguments
        {
            /// <summary>
            /// The default is an empty string, so when the JSON leaves out filePath, CheckFile
            /// receives "" instead of null.
            /// </summary>
            public string FilePath { get; set; } = string.Empty;
        }
    }
}
