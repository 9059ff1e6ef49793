/*
 * Verification outcome with a pass flag, total and matched counts, failing element ids and a
 * message; nothing ties Matched to Total.
 */
namespace ZalsaNia.Revit.ToolModel;

public sealed record RevitVerificationResult(
    bool Passed,
    int Total,
    int Matched,
    long[] FailingElementIds,
    string Message);
