// Stand-in for the Revit API (not Revit): the UI side. UIApplication holds the active
// document and raises ViewActivated when another becomes active; raised ExternalEvents run
// on the thread that calls RevitHost.Run, which plays Revit's own API thread; TaskDialog
// answers what the host was told to answer.
using System.Collections.Concurrent;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Imitates Revit's UI API so add-in code can run outside Revit. ExternalEvent.Raise puts its
    /// handler on RevitHost's shared static queue. Run takes each item and executes it on the
    /// calling thread until the token is cancelled, printing and swallowing any exception a handler
    /// throws. Activate replaces the active UIDocument and raises ViewActivated, which
    /// UIControlledApplication forwards to UIApplication.
    /// </summary>
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;
        private int _pending;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new(handler ?? throw new ArgumentNullException(nameof(handler)));

        public bool IsPending => Volatile.Read(ref _pending) == 1;

        public ExternalEventRequest Raise()
        {
            if (Interlocked.Exchange(ref _pending, 1) == 1) return ExternalEventRequest.Pending;
            RevitHost.Enqueue(app =>
            {
                Volatile.Write(ref _pending, 0);
                _handler.Execute(app);
            });
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Not part of the Revit API: plays Revit's main thread for the stand-in. Raised external
    /// events run on the thread that calls <see cref="Run"/>, one at a time.
    /// </summary>
    public static class RevitHost
    {
        private static readonly BlockingCollection<Action<UIApplication>> Queue = new();

        internal static void Enqueue(Action<UIApplication> work) => Queue.Add(work);

        /// <summary>The answer TaskDialog gives when the host shows it (No unless set).</summary>
        public static TaskDialogResult DialogAnswer { get; set; } = TaskDialogResult.No;

        /// <summary>Runs raised external events until the token is cancelled.</summary>
        public static void Run(UIApplication application, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                Action<UIApplication> work;
                try { work = Queue.Take(cancellationToken); }
                catch (OperationCanceledException) { break; }
                try { work(application); }
                catch (Exception exception) { Console.Error.WriteLine("External event failed: " + exception.Message); }
            }
        }
    }

    public class UIControlledApplication
    {
        internal UIControlledApplication(UIApplication application) { UIApplication = application; }
        internal UIApplication UIApplication { get; }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication => new(UIApplication.Application);
        /// <summary>
        /// This stub returns a fixed string, whereas Revit's ActiveAddInId gives an AddInId object
        /// for the add-in currently being called.
        /// </summary>
        public string ActiveAddInId => "ZalsaNia";

        public event EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs>? ViewActivated
        {
            add => UIApplication.ViewActivated += value;
            remove => UIApplication.ViewActivated -= value;
        }
    }

    public class UIApplication
    {
        private UIDocument? _active;

        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public UIDocument? ActiveUIDocument => _active != null && Application.Documents.Contains(_active.Document) ? _active : null;

        /// <summary>Opens a model file and makes it the active document.</summary>
        public UIDocument OpenAndActivateDocument(string fileName) => Activate(Application.OpenDocumentFile(fileName));

        /// <summary>Not part of the Revit API: makes a document already open the active one.</summary>
        public UIDocument Activate(Document document)
        {
            var previous = ActiveUIDocument?.ActiveView;
            _active = new UIDocument(document);
            ViewActivated?.Invoke(this, new Autodesk.Revit.UI.Events.ViewActivatedEventArgs(previous, _active.ActiveView));
            return _active;
        }

        internal event EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs>? ViewActivated;

        /// <summary>Not part of the Revit API: the controlled application handed to OnStartup.</summary>
        public UIControlledApplication CreateControlledApplication() => new(this);
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Autodesk.Revit.UI.Selection.Selection(document);
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }

        public View? ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveViewId = value?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Always the same as ActiveView in this stub; in Revit this differs when the active view
        /// is not graphical, such as a schedule.
        /// </summary>
        public View? ActiveGraphicalView => ActiveView;

        /// <summary>The elements last shown (zoomed to) in the active view.</summary>
        internal IReadOnlyList<ElementId> ShownElements { get; private set; } = Array.Empty<ElementId>();

        /// <summary>
        /// This stub only checks that every id resolves and records the ids, while Revit changes
        /// the view to show the elements.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds.Any(id => Document.GetElement(id) == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("One or more element ids are not in the document.");
            ShownElements = elementIds.ToList();
        }

        public void ShowElements(ElementId elementId) => ShowElements(new List<ElementId> { elementId });

        /// <summary>
        /// Empty in this stub; in Revit this redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }

    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; } = string.Empty;
        public string MainContent { get; set; } = string.Empty;
        public string ExpandedContent { get; set; } = string.Empty;
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public TaskDialogResult DefaultButton { get; set; }

        /// <summary>Shows the dialog; the stand-in answers what the host was told (RevitHost.DialogAnswer).</summary>
        public TaskDialogResult Show()
        {
            Shown.Add(this);
            return RevitHost.DialogAnswer;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        /// <summary>Not part of the Revit API: the dialogs shown so far.</summary>
        public static ConcurrentBag<TaskDialog> Shown { get; } = new();
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(View? previousActiveView, View? currentActiveView)
        {
            PreviousActiveView = previousActiveView;
            CurrentActiveView = currentActiveView;
        }

        public View? PreviousActiveView { get; }
        public View? CurrentActiveView { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private readonly Document _document;
        private List<ElementId> _ids = new();

        internal Selection(Document document) { _document = document; }

        public ICollection<ElementId> GetElementIds() => _ids.Where(id => _document.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        internal ControlledApplication(Application application) { Application = application; }
        internal Application Application { get; }
        public string VersionNumber => Application.VersionNumber;
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException(string message) : base(message) { }
    }

    public class ArgumentOutOfRangeException : ArgumentException
    {
        public ArgumentOutOfRangeException(string message) : base(message) { }
    }

    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
