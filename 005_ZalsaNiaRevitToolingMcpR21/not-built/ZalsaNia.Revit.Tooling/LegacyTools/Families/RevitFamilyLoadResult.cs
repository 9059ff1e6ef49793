using System.Collections.Generic;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Families;

/// <summary>
/// Legacy-transport boundary model for <c>load_family_from_file</c>.
/// </summary>
/// <param name="Success">True when the add-in accepted its outcome as resolved for the agent.</param>
/// <param name="Status">Stable loader outcome.</param>
/// <param name="Message">Human-readable technical result.</param>
/// <param name="FamilyId">Numeric Revit element id of the loaded or already-present family.</param>
/// <param name="FamilyName">Name of the loaded family.</param>
/// <param name="Symbols">Family types/symbols available for later placement.</param>
internal sealed record RevitFamilyLoadResult(
    bool Success,
    RevitFamilyLoadStatus Status,
    string Message,
    long? FamilyId = null,
    string? FamilyName = null,
    IReadOnlyList<RevitFamilySymbolInfo>? Symbols = null);
