/*
 * Exposes agent tool methods that run on the Revit thread through the shared executor and report
 * outcomes as result records. Two of them edit the active family document through
 * RunInTransactionAsync, which turns thrown exceptions into a rolled-back failed RevitWriteResult.
 * LoadFamilyFromFileAsync loads an .rfa into a project document in this order: validate the path,
 * check that the file exists, require an active non-family document, look up a family with the
 * file's name, then run LoadFamily inside its own transaction. Loading ends in a commit, or in a
 * rollback followed by an already-present or failure result. The injected log records every step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Families;

/// <summary>
/// Holds only the executor and log, so one instance can serve repeated tool calls; each call opens
/// and finishes its own transaction.
/// </summary>
internal sealed class RevitFamilyTools
{
    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    public RevitFamilyTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Creates a new family type (mass or generic family document).</summary>
    public Task<RevitWriteResult> CreateFamilyTypeAsync(
        [Description("Name of the new family type (must be unique).")] string typeName)
    {
        // The checks run inside the transaction, so a rejected call also goes through rollback and
        // comes back as a failed RevitWriteResult carrying the exception message.
        return RunInTransactionAsync("create_family_type", doc =>
        {
            if (!doc.IsFamilyDocument)
                throw new InvalidOperationException("create_family_type can only be used in a family document.");
            if (string.IsNullOrWhiteSpace(typeName))
                throw new InvalidOperationException("Type name is required.");
            doc.FamilyManager.NewType(typeName);
            // Reports one affected element but no element ids.
            return (1, null, $"Created family type '{typeName}'.");
        });
    }

    /// <summary>Adds a parameter to the family document.</summary>
    public Task<RevitWriteResult> AddFamilyParameterAsync(
        [Description("Name of the new family parameter.")] string name,
        [Description("Spec type: Length | Text | Number | YesNo | Angle | Area | Material (default Length).")] string? specType = null,
        [Description("True for an instance parameter, false for a type parameter.")] bool isInstance = false)
    {
        return RunInTransactionAsync("add_family_parameter", doc =>
        {
            if (!doc.IsFamilyDocument)
                throw new InvalidOperationException("add_family_parameter can only be used in a family document.");
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("Parameter name is required.");
            var fm = doc.FamilyManager;
            // Lookup is by name, so a second parameter with the same name is refused before the
            // adapter is called.
            if (fm.get_Parameter(name) != null)
                throw new InvalidOperationException($"Family parameter '{name}' already exists.");
            // A null specType becomes "Length"; the "GEOMETRY" group string is passed to the
            // adapter unchanged.
            var fp = RevitApiAdapter.Default.AddFamilyParameter(fm, name, "GEOMETRY", specType ?? "Length", isInstance);
            // The message uses the definition's name as read back from the created parameter, not
            // the requested name.
            return (1, new[] { fp.Id.ToInt64() }, $"Added family parameter '{fp.Definition.Name}' (instance={isInstance}).");
        });
    }

    /// <summary>
    /// Loads a Revit family file from an absolute host path into the active project document.
    /// </summary>
    /// <param name="path">Absolute path to a <c>.rfa</c> file on the add-in host machine.</param>
    /// <param name="overwriteParameterValues">When reloading an existing family, overwrite family parameter values.</param>
    /// <returns>Stable loader outcome and loaded family/type metadata.</returns>
    public Task<RevitFamilyLoadResult> LoadFamilyFromFileAsync(
        [Description("Absolute path to a Revit family file (.rfa) on the Revit host machine.")] string path,
        [Description("When reloading an existing family, overwrite existing family parameter values. Defaults to false.")] bool overwriteParameterValues = false)
    {
        // Every branch builds a RevitFamilyLoadResult rather than throwing, apart from calls made
        // before the try block (such as FindFamilyByName), whose exceptions reach the returned
        // task.
        return _executor.RunOnRevitAsync(app =>
        {
            var stopwatch = Stopwatch.StartNew();
            // Only the file name, never the full path, is written to logs and result messages.
            var safeFileName = SafeFileName(path);
            _log.Debug(
                $"[Tool.load_family_from_file] start; fileName='{safeFileName}'; extension='{Path.GetExtension(path ?? string.Empty)}'; overwriteParameterValues={overwriteParameterValues}.");

            // Each early rejection stops the stopwatch, logs a warning with a reason code and
            // returns Status Rejected.
            if (!TryValidateFamilyPath(path, out var normalizedPath, out var rejectReason))
            {
                stopwatch.Stop();
                _log.Warn(
                    $"[Tool.load_family_from_file] rejected; reason='{rejectReason}'; fileName='{safeFileName}'; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return Rejected(rejectReason);
            }

            // Existence is checked on the normalized path returned by validation, not on the raw
            // input.
            if (!File.Exists(normalizedPath))
            {
                stopwatch.Stop();
                _log.Warn(
                    $"[Tool.load_family_from_file] rejected; reason='file_not_found'; fileName='{safeFileName}'; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return Rejected($"Family file '{safeFileName}' was not found on the Revit host.");
            }

            var uiDocument = app.ActiveUIDocument;
            if (uiDocument == null)
            {
                stopwatch.Stop();
                _log.Warn(
                    $"[Tool.load_family_from_file] rejected; reason='no_active_document'; fileName='{safeFileName}'; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return Rejected("No active Revit document.");
            }

            var document = uiDocument.Document;
            _log.Debug(
                $"[Tool.load_family_from_file] validation passed; fileName='{safeFileName}'; activeDocument='{document.Title}'; isFamilyDocument={document.IsFamilyDocument}.");
            // Only project documents are accepted as the load target.
            if (document.IsFamilyDocument)
            {
                stopwatch.Stop();
                _log.Warn(
                    $"[Tool.load_family_from_file] rejected; reason='family_document_target'; fileName='{safeFileName}'; activeDocument='{document.Title}'; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return Rejected("load_family_from_file currently supports project documents only.");
            }

            // The expected family name is the file name without its extension, so
            // "C:\Lib\Desk.rfa" gives "Desk"; looking it up before the load decides between Loaded
            // and Reloaded later.
            var expectedFamilyName = Path.GetFileNameWithoutExtension(normalizedPath);
            var existingFamily = FindFamilyByName(document, expectedFamilyName);

            using var transaction = new Transaction(document, "load_family_from_file");
            try
            {
                _log.Debug(
                    $"[Tool.load_family_from_file] transaction start requested; fileName='{safeFileName}'; expectedFamilyName='{expectedFamilyName}'; existingFamily={existingFamily != null}.");
                transaction.Start();
                // These options accept a duplicate family and pass the caller's overwrite flag to
                // Revit.
                var loadOptions = new ConservativeFamilyLoadOptions(overwriteParameterValues, _log);
                var loaded = document.LoadFamily(
                    normalizedPath,
                    loadOptions,
                    out var family);
                _log.Debug(
                    $"[Tool.load_family_from_file] LoadFamily returned; loaded={loaded}; familyResolved={family != null}; overwriteParameterValues={overwriteParameterValues}.");

                // A false return or a null family counts as not loaded; the transaction is rolled
                // back before the document is searched again.
                if (!loaded || family == null)
                {
                    RollBack(transaction);
                    // If nothing was found before the load, the name is searched again after the
                    // rollback, so a family matched by the new search is still reported as
                    // AlreadyPresent.
                    var alreadyPresentFamily = existingFamily ?? FindFamilyByName(document, expectedFamilyName);
                    if (alreadyPresentFamily != null)
                    {
                        var symbols = GetFamilySymbols(document, alreadyPresentFamily);
                        stopwatch.Stop();
                        _log.Info(
                            $"[Tool.load_family_from_file] family already present; familyName='{alreadyPresentFamily.Name}'; symbolCount={symbols.Count}; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                        // An already-present family is a success for the agent, and its existing
                        // types are returned for placement.
                        return new RevitFamilyLoadResult(
                            Success: true,
                            Status: RevitFamilyLoadStatus.AlreadyPresent,
                            Message: $"Family '{alreadyPresentFamily.Name}' is already present in the project.",
                            FamilyId: alreadyPresentFamily.Id.ToInt64(),
                            FamilyName: alreadyPresentFamily.Name,
                            Symbols: symbols);
                    }

                    stopwatch.Stop();
                    _log.Warn(
                        $"[Tool.load_family_from_file] load returned false; reason='load_failed'; fileName='{safeFileName}'; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                    return new RevitFamilyLoadResult(
                        Success: false,
                        Status: RevitFamilyLoadStatus.Failed,
                        Message: $"Revit did not load family file '{safeFileName}'.");
                }

                // Symbols are read while the transaction is still open, just before Commit.
                var loadedSymbols = GetFamilySymbols(document, family);
                transaction.Commit();
                stopwatch.Stop();
                // If "Desk" existed before the call, a successful load is Reloaded; otherwise it
                // is Loaded.
                var status = existingFamily == null
                    ? RevitFamilyLoadStatus.Loaded
                    : RevitFamilyLoadStatus.Reloaded;
                _log.Info(
                    $"[Tool.load_family_from_file] transaction committed; familyName='{family.Name}'; familyId={family.Id.ToInt64()}; symbolCount={loadedSymbols.Count}; status={status}; elapsedMs={stopwatch.ElapsedMilliseconds}.");

                return new RevitFamilyLoadResult(
                    Success: true,
                    Status: status,
                    Message: $"Loaded family '{family.Name}' with {loadedSymbols.Count} type(s).",
                    FamilyId: family.Id.ToInt64(),
                    FamilyName: family.Name,
                    Symbols: loadedSymbols);
            }
            catch (Exception exception)
            {
                // Covers failures from Start, LoadFamily, symbol reading and Commit; the exception
                // message is copied into the failed result.
                RollBack(transaction);
                stopwatch.Stop();
                _log.Error(
                    $"[Tool.load_family_from_file] failed; fileName='{safeFileName}'; elapsedMs={stopwatch.ElapsedMilliseconds}; message={exception.Message}",
                    exception);
                return new RevitFamilyLoadResult(
                    Success: false,
                    Status: RevitFamilyLoadStatus.Failed,
                    Message: $"Failed to load family file '{safeFileName}': {exception.Message}");
            }
        });
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, giving the codes path_required,
    /// absolute_path_required, invalid_path or rfa_extension_required. A relative "Desk.rfa" fails
    /// at the rooted check, while "D:\Lib\Desk.RFA" passes because the extension comparison ignores
    /// case. After an extension failure, normalizedPath still holds the resolved path.
    /// </summary>
    internal static bool TryValidateFamilyPath(string? path, out string normalizedPath, out string reason)
    {
        normalizedPath = string.Empty;

        if (string.IsNullOrWhiteSpace(path))
        {
            reason = "path_required";
            return false;
        }

        if (!Path.IsPathRooted(path))
        {
            reason = "absolute_path_required";
            return false;
        }

        try
        {
            // Only the four exception types in the filter become invalid_path; any other exception
            // from GetFullPath reaches the caller.
            normalizedPath = Path.GetFullPath(path);
        }
        catch (Exception exception) when (
            exception is ArgumentException
            || exception is NotSupportedException
            || exception is PathTooLongException
            || exception is SecurityException)
        {
            reason = "invalid_path";
            return false;
        }

        if (!string.Equals(Path.GetExtension(normalizedPath), ".rfa", StringComparison.OrdinalIgnoreCase))
        {
            reason = "rfa_extension_required";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Shared by every early-exit branch; no family id, name or symbols are attached.
    /// </summary>
    private static RevitFamilyLoadResult Rejected(string message)
    {
        return new RevitFamilyLoadResult(
            Success: false,
            Status: RevitFamilyLoadStatus.Rejected,
            Message: message);
    }

    /// <summary>
    /// Returns "(empty)" for null or whitespace input and "(invalid)" when Path.GetFileName throws
    /// ArgumentException, so logging never fails on a bad path.
    /// </summary>
    private static string SafeFileName(string? path)
    {
        try
        {
            return string.IsNullOrWhiteSpace(path) ? "(empty)" : Path.GetFileName(path);
        }
        catch (ArgumentException)
        {
            return "(invalid)";
        }
    }

    /// <summary>
    /// Matches the family name ignoring case and returns the first match the collector yields, or
    /// null.
    /// </summary>
    private static Family? FindFamilyByName(Document doc, string familyName)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(Family))
            .Cast<Family>()
            .FirstOrDefault(family => string.Equals(family.Name, familyName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ids that do not resolve to a FamilySymbol are skipped. Each type's category falls back to
    /// the family's category, and the list is sorted by name with ordinal comparison, so "B" comes
    /// before "a". The result is an array snapshot.
    /// </summary>
    private static IReadOnlyList<RevitFamilySymbolInfo> GetFamilySymbols(Document doc, Family family)
    {
        return family.GetFamilySymbolIds()
            .Select(id => doc.GetElement(id) as FamilySymbol)
            .Where(symbol => symbol != null)
            .Select(symbol => new RevitFamilySymbolInfo(
                Id: symbol!.Id.ToInt64(),
                Name: symbol.Name,
                FamilyName: family.Name,
                CategoryName: symbol.Category?.Name ?? family.FamilyCategory?.Name))
            .OrderBy(symbol => symbol.Name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Rolls back only a transaction still in the Started state. A failing rollback is logged and
    /// swallowed so that it never replaces the result the caller is building.
    /// </summary>
    private void RollBack(Transaction transaction)
    {
        try
        {
            if (transaction.GetStatus() == TransactionStatus.Started)
            {
                transaction.RollBack();
                _log.Debug("[Tool.load_family_from_file] transaction rolled back.");
            }
        }
        catch (Exception exception)
        {
            _log.Error("[Tool.load_family_from_file] transaction rollback failed.", exception);
        }
    }

    /// <summary>
    /// A missing active document and a failing Start both throw before the try block, so they are
    /// not turned into a failed RevitWriteResult. Only exceptions from mutate or Commit are.
    /// </summary>
    private Task<RevitWriteResult> RunInTransactionAsync(
        string toolName,
        Func<Document, (int Affected, long[]? ElementIds, string Message)> mutate)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            var uiDoc = app.ActiveUIDocument
                ?? throw new InvalidOperationException("No active Revit document.");
            using var transaction = new Transaction(uiDoc.Document, toolName);
            transaction.Start();
            try
            {
                var changed = mutate(uiDoc.Document);
                transaction.Commit();
                _log.Debug($"[Tool.{toolName}] committed; affected={changed.Affected}.");
                return new RevitWriteResult(true, changed.Affected, changed.Message, changed.ElementIds);
            }
            catch (Exception error)
            {
                // The status check avoids rolling back a transaction that Commit has already
                // ended.
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();
                _log.Error("[Tool." + toolName + "] rolled back.", error);
                return new RevitWriteResult(false, 0, error.Message, null);
            }
        });
    }

    /// <summary>
    /// Both callbacks return true, which tells Revit to go on loading when a family of the same
    /// name is already in the project; the only choice passed on is the caller's overwrite flag.
    /// </summary>
    private sealed class ConservativeFamilyLoadOptions : IFamilyLoadOptions
    {
        private readonly bool _overwriteParameterValues;
        private readonly IAgentLog _log;

        public ConservativeFamilyLoadOptions(bool overwriteParameterValues, IAgentLog log)
        {
            _overwriteParameterValues = overwriteParameterValues;
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            overwriteParameterValues = _overwriteParameterValues;
            _log.Debug(
                $"[Tool.load_family_from_file] duplicate family found; familyInUse={familyInUse}; overwriteParameterValues={overwriteParameterValues}.");
            return true;
        }

        public bool OnSharedFamilyFound(
            Family? sharedFamily,
            bool familyInUse,
            out FamilySource source,
            out bool overwriteParameterValues)
        {
            // FamilySource.Family selects the shared family definition from the file being loaded,
            // not the copy already in the project.
            source = FamilySource.Family;
            overwriteParameterValues = _overwriteParameterValues;
            _log.Debug(
                $"[Tool.load_family_from_file] shared family found; sharedFamily='{sharedFamily?.Name ?? "(unknown)"}'; familyInUse={familyInUse}; source={source}; overwriteParameterValues={overwriteParameterValues}.");
            return true;
        }
    }
}
