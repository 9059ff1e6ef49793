/*
 * Builds three tool definitions for checking, reading and creating document files on the host.
 * Each definition pairs a tool name, a description for the model, a JSON parameter schema, the
 * shared tool version and the caller's capabilities with an invoke delegate. When a tool runs, its
 * delegate first parses the argument JSON into an options object on the calling thread. It then
 * runs the matching FileDocumentService call on a thread-pool task, serializes the result, and
 * logs and rethrows any exception. The create path also overwrites the export directory with the
 * one from the context and logs each warning the service returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalsaNia.Revit.Tooling;
using ZalsaNia.Revit.Tooling.Json;
using ZalsaNia.Revit.Tooling.Schemas;
using static ZalsaNia.Revit.Tooling.Schemas.RevitToolSchemas;

namespace ZalsaNia.Revit.Tooling.Documents
{
    /// <summary>
    /// Factory for the document read/create MCP tool family. The thin file IO bridge: reads
    /// and creates docx/xlsx/csv/pdf on the host; no Revit API interpretation.
    /// </summary>
    public static class RevitDocumentTools
    {
        /// <summary>
        /// The schema has one required string, filePath, which the invoke delegate binds into
        /// FilePathArguments before calling FileDocumentService.CheckFile.
        /// </summary>
        public static RevitToolDefinition CheckFileExists(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "check_file_exists",
                "Check whether a file exists on the Revit host and whether the document reader supports "
                + "its format (docx/xlsx/xls/csv/pdf). Returns path, exists, format, supported, "
                + "sizeBytes, lastModifiedUtc. Call this before read_document_file, especially for a "
                + "path attached in an earlier message (it may no longer be valid).",
                FromParameters(
                    new SchemaProperty("filePath", String("Absolute path to the file on the Revit host machine."), required: true)),
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeCheckFileExistsAsync);
        }

        /// <summary>
        /// The arguments bind straight into DocumentReadOptions, so schema property names must line
        /// up with that type's properties. The maxChars description reads
        /// FileDocumentService.DefaultMaxChars, so the advertised default follows the constant.
        /// </summary>
        public static RevitToolDefinition ReadDocumentFile(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "read_document_file",
                "Read text (and, for spreadsheets/CSV, tabular cells) from a document on the Revit host. "
                + "Supports docx, xlsx, xls, csv and pdf. Returns extracted text plus format-specific "
                + "metadata (rowCount/sheetCount/pageCount, table, sheetName, truncation warnings).",
                FromParameters(
                    new SchemaProperty("filePath", String("Absolute path to the file on the Revit host machine."), required: true),
                    new SchemaProperty("maxChars", Integer($"Hard cap on returned text length. Omit or 0 for the default ({FileDocumentService.DefaultMaxChars}).", 0), required: false),
                    new SchemaProperty("sheet", String("Excel only: sheet name or zero-based index. Omit for the first sheet."), required: false),
                    new SchemaProperty("pageRange", String("PDF only: 1-based page range, e.g. \"1\", \"2-5\", \"1,3,5\". Omit for all pages."), required: false)),
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeReadDocumentFileAsync);
        }

        /// <summary>
        /// The schema offers three content inputs: text, table (a grid of strings) and rows (a grid
        /// of value/type objects). The invoke delegate binds them into DocumentCreateOptions using
        /// an extra cell-grid converter.
        /// </summary>
        public static RevitToolDefinition CreateDocumentFile(IReadOnlyDictionary<string, string> capabilities)
        {
            return new RevitToolDefinition(
                "create_document_file",
                "Create a document in the user's export folder on the Revit host. Supports docx "
                + "(paragraphs + optional table), xlsx (typed cells with formulas), and csv. The "
                + "file is ALWAYS saved into the configured export folder by file name only: "
                + "pass just a file name with extension in 'filePath' (e.g. \"report.xlsx\"); any "
                + "directory you include is ignored. Writes to disk, so it may prompt the user for "
                + "confirmation before running; it refuses to overwrite an existing file unless "
                + "overwrite=true. For xlsx use 'rows' (typed cells) so numbers and formulas become "
                + "real numeric/formula cells: type 'number' writes a numeric cell, type 'formula' "
                + "writes a formula (e.g. \"=B2*C2\"; the leading '=' is optional). Formula A1 "
                + "references map to the row-major 'rows' grid (row 0, col 1 = cell B1). Formulas "
                + "are recalculated by Excel when the file is opened.",
                FromParameters(
                    new SchemaProperty("filePath", String("File name (with extension) for the document, e.g. \"report.xlsx\". Saved into the user's configured export folder; any directory component is ignored."), required: true),
                    new SchemaProperty("format", String("Target format. Omit to infer from the file extension.", "docx", "xlsx", "csv"), required: false),
                    new SchemaProperty("overwrite", Boolean("Replace the file if it already exists. Default false."), required: false),
                    new SchemaProperty("text", String("docx: paragraph text (one paragraph per line). csv: raw content when 'table' is omitted."), required: false),
                    new SchemaProperty("table", ArrayOf(ArrayOf(String("Cell text."))), required: false),
                    new SchemaProperty("rows", ArrayOf(ArrayOf(CreateObject(
                        new SchemaProperty("value", String("Cell value: text, a number literal, or a formula like \"=B2*C2\"."), required: true),
                        new SchemaProperty("type", String("Cell kind. Default 'text'.", "text", "number", "formula"), required: false)))), required: false),
                    new SchemaProperty("sheetName", String("Excel only: worksheet name. Default 'Sheet1'."), required: false)),
                RevitToolRegistry.ToolVersion,
                capabilities,
                InvokeCreateDocumentFileAsync);
        }

        /// <summary>
        /// FilePath starts as an empty string, so if deserialization leaves it unset, CheckFile
        /// gets an empty string rather than null.
        /// </summary>
        private sealed class FilePathArguments
        {
            public string FilePath { get; set; } = string.Empty;
        }

        private static Task<string> InvokeCheckFileExistsAsync(RevitToolInvocationContext context)
        {
            // Parsing happens before Task.Run and outside the try. If ReadArguments throws, this
            // method throws synchronously instead of returning a faulted task, and the catch below
            // does not log it.
            var args = RevitToolJson.ReadArguments<FilePathArguments>(context.ToolName, context.ArgumentsJson, context.Log);
            // Task.Run only uses the token to skip starting the work when it is already cancelled.
            // Once the delegate is running, nothing inside it checks the token.
            return Task.Run(() =>
            {
                try
                {
                    var result = FileDocumentService.CheckFile(args.FilePath);
                    return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
                }
                catch (Exception ex)
                {
                    // The bare throw keeps the original stack trace, so the returned task faults
                    // with the service's own exception after it has been logged.
                    context.Log.Error($"[Tool.{context.ToolName}] Error; message={ex.Message}", ex);
                    throw;
                }
            }, context.CancellationToken);
        }

        private static Task<string> InvokeReadDocumentFileAsync(RevitToolInvocationContext context)
        {
            // The whole options object goes to ReadDocument unchanged; maxChars, sheet and
            // pageRange are interpreted there, not here.
            var args = RevitToolJson.ReadArguments<DocumentReadOptions>(context.ToolName, context.ArgumentsJson, context.Log);
            return Task.Run(() =>
            {
                try
                {
                    // Serialization runs inside the try, so a failure in SerializeResult is logged
                    // and rethrown the same way as a read failure.
                    var result = FileDocumentService.ReadDocument(args);
                    return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
                }
                catch (Exception ex)
                {
                    context.Log.Error($"[Tool.{context.ToolName}] Error; message={ex.Message}", ex);
                    throw;
                }
            }, context.CancellationToken);
        }

        private static Task<string> InvokeCreateDocumentFileAsync(RevitToolInvocationContext context)
        {
            // Only this tool hands ReadArguments an extra converter, built with the same log and
            // tool name. The check and read tools use the reader's default binding.
            var args = RevitToolJson.ReadArguments<DocumentCreateOptions>(
                context.ToolName, context.ArgumentsJson, context.Log, new FlexibleCellGridConverter(context.Log, context.ToolName));
            // The AI may not know the user's export folder; the host always supplies it and
            // the service overrides whatever filePath content tried to be.
            args.ExportDirectory = context.ExportDirectory;

            // The debug line is written only when a non-empty rows grid was bound. A null inner
            // row counts as zero cells: rows [[a,b], null, [c]] gives rowCount=3 and cellCount=3.
            if (args.Rows!=null && args.Rows.Count>0)
            {
                context.Log.Debug($"{context.ToolName} bound typed rows grid; rowCount={args.Rows.Count}; " +
                    $"cellCount={args.Rows.Sum(r => r!=null?r.Count:0)}.");
            }
            // Everything before this point runs on the caller's thread; file creation and
            // serialization run on the pool.
            return Task.Run(() =>
            {
                try
                {
                    var result = FileDocumentService.CreateDocument(args);
                    // Warnings is enumerated without a null check, so CreateDocument is expected
                    // to return a non-null collection. Each entry becomes a warning log line
                    // before the result is serialized, and the entries stay in the serialized
                    // result.
                    foreach (var warning in result.Warnings)
                    {
                        context.Log.Warn($"[Tool.{context.ToolName}] {warning}");
                    }
                    return RevitToolJson.SerializeResult(context.ToolName, result, context.Log);
                }
                catch (Exception ex)
                {
                    context.Log.Error($"[Tool.{context.ToolName}] Error; message={ex.Message}", ex);
                    throw;
                }
            }, context.CancellationToken);
        }
    }
}
