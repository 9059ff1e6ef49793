/*
 * Reads a model path and the --confirm and --addin options, then runs StandInRevit until standard
 * input closes. Leaving the using block disposes it.
 */
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Mcp.Example;

// Usage: ZalsaNia.Revit.Mcp.Example [model.json|family.rfa] [--confirm yes|no] [--addin path.addin]
string? model = null;
var manifest = Path.Combine(AppContext.BaseDirectory, "ZalsaNia.Revit.Mcp.addin");
for (var index = 0; index < args.Length; index++)
{
    // Each option takes the next argument as its value. Any --confirm value other than "yes" gives
    // No.
    if (args[index] == "--confirm") RevitHost.DialogAnswer = args[++index] == "yes" ? TaskDialogResult.Yes : TaskDialogResult.No;
    else if (args[index] == "--addin") manifest = args[++index];
    else model = args[index];
}

using (var revit = new StandInRevit(model, manifest))
{
    Console.WriteLine("Revit stand-in running with " + (model ?? "a new project") + "; close standard input to stop.");
    while (Console.In.ReadLine() is not null) { }
}
Console.WriteLine("Revit stand-in stopped.");
