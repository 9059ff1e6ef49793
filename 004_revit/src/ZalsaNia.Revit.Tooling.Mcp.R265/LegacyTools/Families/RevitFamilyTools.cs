/*
 * Exposes family tools that each hand their work to the injected executor as a delegate taking the
 * Revit application. The two family-document tools share RunInTransactionAsync: it opens a
 * transaction named after the tool, runs a mutation, and converts either a commit or an exception
 * into a RevitWriteResult. LoadFamilyFromFileAsync runs its own pipeline in a project document. It
 * validates the path, confirms the file exists and that a non-family document is active, then
 * loads inside a transaction. It reports Rejected, Failed, AlreadyPresent, Loaded or Reloaded,
 * logging elapsed time on every exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Families;

/// <summary>
/// Outcome of a family load; FamilyId, FamilyName and Symbols stay null for rejections and
/// failures, and are filled for Loaded, Reloaded and AlreadyPresent results.
/// </summary>
internal sealed record RevitFamilyLoadResult(
    bool Success,
    RevitFamilyLoadStatus Status,
    string Message,
    long? FamilyId = null,
    string? FamilyName = null,
    IReadOnlyList<RevitFamilySymbolInfo>? Symbols = null);

/// <summary>
/// Family tools. <see cref="LoadFamilyFromFileAsync"/> loads an external <c>.rfa</c> family
/// file into the active project. <see cref="CreateFamilyTypeAsync"/> and
/// <see cref="AddFamilyParameterAsync"/> require a family document.
/// </summary>
internal sealed class RevitFamilyTools
{
    /// <summary>
    /// Receives every tool body as a delegate; no Revit API call in this class is made outside it.
    /// </summary>
    private readonly IRevitExecutor _executor;
    private readonly IAgentLog _log;

    /// <summary>
    /// Both dependencies are required; a null argument throws at construction, so later methods
    /// never null-check them.
    /// </summary>
    public RevitFamilyTools(IRevitExecutor executor, IAgentLog log)
    {
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public Task<RevitWriteResult> CreateFamilyTypeAsync(
        [System.ComponentModel.Description("Name of the new family type (must be unique).")] string typeName)
    {
        // The family-document and name checks run inside the started transaction, so a failed
        // check throws, is rolled back and comes back as a failed RevitWriteResult rather than an
        // exception.
        return RunInTransactionAsync("create_family_type", doc =>
        {
            if (!doc.IsFamilyDocument)
                throw new InvalidOperationException("create_family_type can only be used in a family document.");
            if (string.IsNullOrWhiteSpace(typeName))
                throw new InvalidOperationException("Type name is required.");
            // A duplicate or otherwise unacceptable name is left to Revit to reject; any exception
            // it raises takes the same rollback path.
            doc.FamilyManager.NewType(typeName);
            // Reports one affected item and no element ids, because no id of the new type is
            // captured.
            return (1, null, $"Created family type '{typeName}'.");
        });
    }

    public Task<RevitWriteResult> AddFamilyParameterAsync(
        [System.ComponentModel.Description("Name of the new family parameter.")] string name,
        [System.ComponentModel.Description("Spec type: Length | Text | Number | YesNo | Angle | Area | Material (default Length).")] string? specType = null,
        [System.ComponentModel.Description("True for an instance parameter, false for a type parameter.")] bool isInstance = false)
    {
        return RunInTransactionAsync("add_family_parameter", doc =>
        {
            if (!doc.IsFamilyDocument)
                throw new InvalidOperationException("add_family_parameter can only be used in a family document.");
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("Parameter name is required.");
            FamilyManager fm = doc.FamilyManager;
            // Duplicate names are checked up front so the caller gets a clear message instead of
            // whatever the adapter would raise.
            FamilyParameter existing = fm.get_Parameter(name);
            if (existing != null)
                throw new InvalidOperationException($"Family parameter '{name}' already exists.");
            // A null specType falls back to "Length", matching the default named in the parameter
            // description; the group is always passed as the fixed string "GEOMETRY".
            FamilyParameter fp = RevitApiAdapter.Default.AddFamilyParameter(
                fm,
                name,
                "GEOMETRY",
                specType ?? "Length",
                isInstance);
            // The returned name comes from the created parameter's definition, not from the input,
            // and its id is the single affected element.
            return (1, new[] { fp.Id.ToInt64() }, $"Added family parameter '{fp.Definition.Name}' (instance={isInstance}).");
        });
    }

    public Task<RevitFamilyLoadResult> LoadFamilyFromFileAsync(
        [System.ComponentModel.Description("Absolute path to a Revit family file (.rfa) on the Revit host machine.")]
        string path,
        [System.ComponentModel.Description("When reloading an existing family, overwrite existing family parameter values. Defaults to false.")]
        bool overwriteParameterValues = false)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            // Every return below stops this stopwatch first, so each log line carries the elapsed
            // time up to that exit.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Logs only the file name, never the full path; SafeFileName keeps a null or malformed
            // path from throwing here before validation has run.
            string rawFileName = SafeFileName(path);
            _log.Debug($"[Tool.load_family_from_file] start; fileName='{rawFileName}'; extension='{Path.GetExtension(path ?? string.Empty)}'; overwriteParameterValues={overwriteParameterValues}.");
            // Rejection reasons such as "path_required" or "rfa_extension_required" are
            // machine-style codes and are passed through unchanged as the result message.
            if (!TryValidateFamilyPath(path, out var normalizedPath, out var rejection))
            {
                stopwatch.Stop();
                _log.Warn($"[Tool.load_family_from_file] rejected; reason='{rejection}'; fileName='{rawFileName}'; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return Rejected(rejection);
            }

            // Existence is checked on the normalized path, so "C:\\a\\..\\b\\X.rfa" is looked up
            // as "C:\\b\\X.rfa".
            if (!File.Exists(normalizedPath))
            {
                stopwatch.Stop();
                _log.Warn($"[Tool.load_family_from_file] rejected; reason='file_not_found'; fileName='{rawFileName}'; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return Rejected($"Family file '{rawFileName}' was not found on the Revit host.");
            }

            UIDocument? uidoc = app.ActiveUIDocument;
            if (uidoc == null)
            {
                stopwatch.Stop();
                _log.Warn($"[Tool.load_family_from_file] rejected; reason='no_active_document'; fileName='{rawFileName}'; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return Rejected("No active Revit document.");
            }

            Document? doc = uidoc.Document;
            _log.Debug($"[Tool.load_family_from_file] validation passed; fileName='{rawFileName}'; activeDocument='{doc.Title}'; isFamilyDocument={doc.IsFamilyDocument}.");
            // Only project documents are accepted; a family document as target is rejected before
            // any transaction is opened.
            if (doc.IsFamilyDocument)
            {
                stopwatch.Stop();
                _log.Warn($"[Tool.load_family_from_file] rejected; reason='family_document_target'; fileName='{rawFileName}'; activeDocument='{doc.Title}'; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return Rejected("load_family_from_file currently supports project documents only.");
            }

            // The family is expected to carry the file's base name, so "C:\\lib\\Door.rfa" is
            // matched against an existing family called "door" or "Door" case-insensitively. This
            // lookup happens before loading and later decides Loaded versus Reloaded.
            string expectedFamilyName = Path.GetFileNameWithoutExtension(normalizedPath);
            Family existingFamily = FindFamilyByName(doc, expectedFamilyName);

            using var transaction = new Transaction(doc, "load_family_from_file");
            try
            {
                _log.Debug($"[Tool.load_family_from_file] transaction start requested; fileName='{rawFileName}'; expectedFamilyName='{expectedFamilyName}'; existingFamily={existingFamily != null}.");
                transaction.Start();

                var options = new ConservativeFamilyLoadOptions(overwriteParameterValues, _log);
                // Revit's LoadFamily returns false when it does not load, for example when an
                // identical family is already in the project; the options object is consulted only
                // when a same-named family is found.
                bool loaded = doc.LoadFamily(normalizedPath, options, out Family family);
                _log.Debug($"[Tool.load_family_from_file] LoadFamily returned; loaded={loaded}; familyResolved={family != null}; overwriteParameterValues={overwriteParameterValues}.");

                // A false return is not treated as an error until it is checked whether the family
                // already exists; the empty transaction is rolled back either way.
                if (!loaded || family == null)
                {
                    RollBack(transaction);
                    // When no family was found before the load, a second lookup covers the case
                    // where the name now matches after the attempt.
                    Family duplicate = existingFamily ?? FindFamilyByName(doc, expectedFamilyName);
                    if (duplicate != null)
                    {
                        // AlreadyPresent counts as success and returns the existing family's
                        // types, so callers can place them without a new load.
                        var symbols = GetFamilySymbols(doc, duplicate);
                        stopwatch.Stop();
                        _log.Info($"[Tool.load_family_from_file] family already present; familyName='{duplicate.Name}'; symbolCount={symbols.Count}; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                        return new RevitFamilyLoadResult(
                            true,
                            RevitFamilyLoadStatus.AlreadyPresent,
                            $"Family '{duplicate.Name}' is already present in the project.",
                            duplicate.Id.ToInt64(),
                            duplicate.Name,
                            symbols);
                    }

                    stopwatch.Stop();
                    _log.Warn($"[Tool.load_family_from_file] load returned false; reason='load_failed'; fileName='{rawFileName}'; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                    return new RevitFamilyLoadResult(
                        false,
                        RevitFamilyLoadStatus.Failed,
                        $"Revit did not load family file '{rawFileName}'.");
                }

                // Types are read before Commit, so an exception while collecting them still lands
                // in the catch and rolls the load back.
                IReadOnlyList<RevitFamilySymbolInfo> symbolList = GetFamilySymbols(doc, family);
                transaction.Commit();
                stopwatch.Stop();
                // The status rests only on the pre-load name lookup: no same-named family gives
                // Loaded, otherwise Reloaded.
                RevitFamilyLoadStatus status = existingFamily == null
                    ? RevitFamilyLoadStatus.Loaded
                    : RevitFamilyLoadStatus.Reloaded;
                _log.Info($"[Tool.load_family_from_file] transaction committed; familyName='{family.Name}'; familyId={family.Id.ToInt64()}; symbolCount={symbolList.Count}; status={status}; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return new RevitFamilyLoadResult(
                    true,
                    status,
                    $"Loaded family '{family.Name}' with {symbolList.Count} type(s).",
                    family.Id.ToInt64(),
                    family.Name,
                    symbolList);
            }
            catch (Exception ex)
            {
                // Exceptions from Start, LoadFamily, symbol collection or Commit all end here as a
                // Failed result carrying the exception message; RollBack acts only if the
                // transaction is still open.
                RollBack(transaction);
                stopwatch.Stop();
                _log.Error($"[Tool.load_family_from_file] failed; fileName='{rawFileName}'; elapsedMs={stopwatch.ElapsedMilliseconds}; message={ex.Message}", ex);
                return new RevitFamilyLoadResult(
                    false,
                    RevitFamilyLoadStatus.Failed,
                    $"Failed to load family file '{rawFileName}': {ex.Message}");
            }
        });
    }

    private Task<RevitWriteResult> RunInTransactionAsync(
        string toolName,
        Func<Document, (int Count, long[]? Ids, string Message)> mutate)
    {
        return _executor.RunOnRevitAsync(app =>
        {
            // A missing active document throws here, outside the try, so it leaves the executor as
            // an exception instead of becoming a failed RevitWriteResult.
            UIDocument uidoc = app.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
            using var tx = new Transaction(uidoc.Document, toolName);
            tx.Start();
            try
            {
                (int count, long[]? ids, string message) = mutate(uidoc.Document);
                tx.Commit();
                _log.Debug($"[Tool.{toolName}] committed; affected={count}.");
                return new RevitWriteResult(true, count, message, ids);
            }
            catch (Exception ex)
            {
                // Rollback is attempted only while the transaction is still started, which also
                // covers a Commit that threw.
                if (tx.GetStatus() == TransactionStatus.Started)
                    tx.RollBack();
                _log.Error($"[Tool.{toolName}] rolled back.", ex);
                // A failed write always reports zero affected items and no ids.
                return new RevitWriteResult(false, 0, ex.Message);
            }
        });
    }

    /// <summary>
    /// Returns false with a reason code on the first failed check, in order: empty, not rooted,
    /// unparsable, wrong extension. normalizedPath is empty on every failure except the extension
    /// check. Example: "Door.rfa" fails as "absolute_path_required", while "C:\\lib\\Door.RFA"
    /// passes because the extension compare ignores case.
    /// </summary>
    internal static bool TryValidateFamilyPath(string? path, out string normalizedPath, out string reason)
    {
        normalizedPath = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            reason = "path_required";
            return false;
        }

        // IsPathRooted also accepts drive-relative forms such as "\\lib\\x.rfa", which GetFullPath
        // then resolves against the current drive.
        if (!Path.IsPathRooted(path))
        {
            reason = "absolute_path_required";
            return false;
        }

        try
        {
            normalizedPath = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
        {
            reason = "invalid_path";
            return false;
        }

        // The extension is checked after normalization, so the test applies to the resolved path.
        if (!string.Equals(Path.GetExtension(normalizedPath), ".rfa", StringComparison.OrdinalIgnoreCase))
        {
            reason = "rfa_extension_required";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    private static RevitFamilyLoadResult Rejected(string message)
    {
        return new RevitFamilyLoadResult(false, RevitFamilyLoadStatus.Rejected, message);
    }

    /// <summary>
    /// Produces a log-friendly name that never throws: "(empty)" for null or whitespace,
    /// "(invalid)" when Path.GetFileName raises ArgumentException.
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
    /// Returns the first Family whose name equals the given name ignoring case, or null when none
    /// matches.
    /// </summary>
    private static Family? FindFamilyByName(Document doc, string familyName)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(Family))
            .Cast<Family>()
            .FirstOrDefault(family => string.Equals(family.Name, familyName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ids that do not resolve to a FamilySymbol are dropped. The category falls back to the
    /// family's category when the symbol has none, and types are sorted ordinally by name, so "B"
    /// sorts before "a".
    /// </summary>
    private static IReadOnlyList<RevitFamilySymbolInfo> GetFamilySymbols(Document doc, Family family)
    {
        return family.GetFamilySymbolIds()
            .Select(id => doc.GetElement(id) as FamilySymbol)
            .Where(symbol => symbol != null)
            .Select(symbol => new RevitFamilySymbolInfo(
                symbol!.Id.ToInt64(),
                symbol.Name,
                family.Name,
                symbol.Category?.Name ?? family.FamilyCategory?.Name))
            .OrderBy(symbol => symbol.Name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Swallows and logs its own failure so a rollback error cannot hide the original outcome; it
    /// does nothing once the transaction is no longer started.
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
        catch (Exception ex)
        {
            _log.Error("[Tool.load_family_from_file] transaction rollback failed.", ex);
        }
    }

    /// <summary>
    /// Lets every load proceed and applies the caller's overwrite flag; it never cancels a load.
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

        /// <summary>
        /// Returning true continues the load even when the family is in use; existing parameter
        /// values are overwritten only if the caller asked.
        /// </summary>
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            overwriteParameterValues = _overwriteParameterValues;
            _log.Debug($"[Tool.load_family_from_file] duplicate family found; familyInUse={familyInUse}; overwriteParameterValues={overwriteParameterValues}.");
            return true;
        }

        public bool OnSharedFamilyFound(
            Family sharedFamily,
            bool familyInUse,
            out FamilySource source,
            out bool overwriteParameterValues)
        {
            // FamilySource.Family makes a shared nested family take its definition from the file
            // being loaded rather than the copy already in the project.
            source = FamilySource.Family;
            overwriteParameterValues = _overwriteParameterValues;
            _log.Debug($"[Tool.load_family_from_file] shared family found; sharedFamily='{sharedFamily?.Name ?? "(unknown)"}'; familyInUse={familyInUse}; source={source}; overwriteParameterValues={overwriteParameterValues}.");
            return true;
        }
    }
}
