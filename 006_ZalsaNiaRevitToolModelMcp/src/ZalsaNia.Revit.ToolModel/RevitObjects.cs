/*
 * Sealed records that carry Revit model data as plain immutable values with value equality: model
 * counts, a health report, parameter name/value pairs, a 3D point and project coordinates.
 */
namespace ZalsaNia.Revit.ToolModel
{
    public sealed record RevitModelSummary(
        string Title,
        bool IsFamily,
        int ElementCount,
        int LevelCount,
        int ViewCount,
        int RoomCount);

    /// <summary>
    /// Score and Grade are stored separately, and nothing here derives one from the other.
    /// </summary>
    public sealed record RevitModelHealth(
        int Score,
        string Grade,
        int TotalElements,
        int Warnings,
        int InPlaceFamilies,
        int ImportedCad,
        int UnplacedRooms,
        int UnusedViews,
        int DetailLines,
        string[] TopWarnings,
        string[] Recommendations);

    /// <summary>
    /// Only name and value, both as text, with no storage type or read-only flag.
    /// </summary>
    public sealed record RevitParameterAssignment(string Name, string Value);

    public sealed record RevitParameterInfo(
        string Name,
        string Value,
        string StorageType,
        bool IsReadOnly);

    public sealed record RevitPoint(
        double X,
        double Y,
        double Z);

    public sealed record RevitProjectCoordinates(
        double EastWest,
        double NorthSouth,
        double Elevation,
        double AngleToTrueNorth);
}
