/*
 * Plays Revit's side for the add-in. It builds an Application and a UIApplication, then either
 * activates a new project or opens the given model. It then instantiates the add-in class named in
 * the .addin manifest and calls its OnStartup. Finally it runs RevitHost.Run on a thread of its
 * own. Dispose undoes this in order: it cancels the stop token, waits for that thread to end, and
 * then calls OnShutdown with the same controlled application.
 */
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

namespace ZalsaNia.Revit.Mcp.Example;

/// <summary>
/// Revit's part, played with the Revit stand-in: the open model, the add-in loaded from its
/// .addin manifest, and Revit's API thread running raised external events.
/// </summary>
public sealed class StandInRevit : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _revitThread;
    private readonly IExternalApplication _addin;
    private readonly UIControlledApplication _controlled;

    public StandInRevit(string? modelPath, string addinManifest)
    {
        var application = new Application();
        UIApplication = new UIApplication(application);
        if (modelPath is null) UIApplication.Activate(application.NewProjectDocument("stand-in template"));
        else UIApplication.OpenAndActivateDocument(modelPath);

        var addin = XDocument.Load(addinManifest).Descendants("AddIn").First();
        // Only the first AddIn element counts. Its Assembly path is resolved against the
        // manifest's own folder, not the working directory.
        var assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(addinManifest))!, (string)addin.Element("Assembly")!);
        var type = Assembly.LoadFrom(assemblyPath).GetType((string)addin.Element("FullClassName")!, throwOnError: true)!;
        _addin = (IExternalApplication)Activator.CreateInstance(type)!;
        _controlled = UIApplication.CreateControlledApplication();
        // If startup does not succeed, the constructor throws before the Revit thread is created.
        if (_addin.OnStartup(_controlled) != Result.Succeeded) throw new InvalidOperationException("The add-in did not start.");
        _revitThread = new Thread(() => RevitHost.Run(UIApplication, _stop.Token)) { Name = "Revit" };
        _revitThread.Start();
    }

    public UIApplication UIApplication { get; }

    public void Dispose()
    {
        _stop.Cancel();
        _revitThread.Join();
        _addin.OnShutdown(_controlled);
    }
}
