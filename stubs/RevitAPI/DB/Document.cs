// Stand-in for the Revit API (not Revit): the in-memory document. Every change made
// through the stand-in records how to undo it, so a transaction can roll it back.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly Dictionary<long, Element> _elements = new();
        private long _nextId = 100000;
        private List<Action>? _undo;
        internal readonly List<FailureMessage> Warnings = new();

        internal Document(Application application, string title, string pathName, bool isFamilyDocument)
        {
            Application = application;
            Title = title;
            PathName = pathName;
            IsFamilyDocument = isFamilyDocument;
            Settings = new Settings(this);
            Create = new Autodesk.Revit.Creation.Document(this);
            FamilyCreate = new Autodesk.Revit.Creation.FamilyItemFactory(this);
            if (isFamilyDocument) FamilyManager = new FamilyManager(this);
        }

        internal Guid Guid { get; } = Guid.NewGuid();
        public Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; }
        public bool IsFamilyDocument { get; }
        private bool _isWorkshared;
        public bool IsWorkshared
        {
            get => _isWorkshared;
            internal set { _isWorkshared = value; foreach (var element in Elements) Workset.Assign(element); }
        }
        public bool IsModifiable => _undo != null;
        /// <summary>
        /// Always false in this stub, whereas Revit reports true while the document is in a
        /// read-only state and cannot be modified.
        /// </summary>
        public bool IsReadOnly => false;
        public Settings Settings { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate { get; }
        public FamilyManager? FamilyManager { get; }
        public Family? OwnerFamily { get; internal set; }
        internal ElementId ActiveViewId { get; set; } = ElementId.InvalidElementId;
        public View? ActiveView => GetElement(ActiveViewId) as View;

        internal IEnumerable<Element> Elements => _elements.Values.OrderBy(e => e.Id.Value).ToList();

        public Element? GetElement(ElementId? id) => id != null && _elements.TryGetValue(id.Value, out var element) ? element : null;
        public Element? GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element? GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        internal bool Contains(Element element) => element.Id != ElementId.InvalidElementId && _elements.TryGetValue(element.Id.Value, out var e) && ReferenceEquals(e, element);

        /// <summary>Adds an element. Inside a transaction the addition is undone on rollback.</summary>
        internal T AddElement<T>(T element) where T : Element
        {
            Record(() => _elements.Remove(element.Id.Value));
            if (element.Id == ElementId.InvalidElementId) element.Id = new ElementId(_nextId++);
            else _nextId = Math.Max(_nextId, element.Id.Value + 1);
            _elements[element.Id.Value] = element;
            Workset.Assign(element);
            ParameterBindings.Apply(element);
            return element;
        }

        /// <summary>Records how to undo a change. Changes need an open transaction, as in Revit.</summary>
        internal void Record(Action undo)
        {
            if (_undo == null)
            {
                if (Loading) return;
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                    "Modification of the document is forbidden: no transaction is open.");
            }
            _undo.Add(undo);
        }

        internal bool Loading { get; set; }

        internal void BeginChanges()
        {
            if (_undo != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is already open in this document.");
            _undo = new List<Action>();
        }

        internal void EndChanges(bool commit)
        {
            var undo = _undo;
            _undo = null;
            if (commit || undo == null) return;
            for (var index = undo.Count - 1; index >= 0; index--) undo[index]();
        }

        internal int SavePoint() => _undo?.Count ?? 0;

        internal void RollBackTo(int savePoint)
        {
            if (_undo == null) return;
            for (var index = _undo.Count - 1; index >= savePoint; index--)
            {
                _undo[index]();
                _undo.RemoveAt(index);
            }
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var deleted = new List<ElementId>();
            DeleteOne(elementId, deleted);
            if (deleted.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var deleted = new List<ElementId>();
            foreach (var id in elementIds.ToList()) DeleteOne(id, deleted);
            return deleted;
        }

        private void DeleteOne(ElementId id, List<ElementId> deleted)
        {
            if (!_elements.TryGetValue(id.Value, out var element) || deleted.Contains(id)) return;
            _elements.Remove(id.Value);
            Record(() => _elements[id.Value] = element);
            deleted.Add(id);
            foreach (var dependent in _elements.Values.Where(e => e.DependsOn(id)).Select(e => e.Id).ToList())
                DeleteOne(dependent, deleted);
        }

        /// <summary>
        /// Does nothing in this stub, where sizes are computed each time they are read; in Revit it
        /// updates the model after changes made in a transaction.
        /// </summary>
        public void Regenerate() { }

        public Autodesk.Revit.DB.Architecture.Room? GetRoomAtPoint(XYZ point) => Autodesk.Revit.DB.Architecture.Room.At(this, point);

        /// <summary>Loads a family (.rfa) file: a stand-in model file with "isFamily": true.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family) =>
            ModelFile.LoadFamily(this, filename, familyLoadOptions, out family);

        /// <summary>A warning lasts while every element it names is still in the document.</summary>
        public IList<FailureMessage> GetWarnings() => Warnings.Where(w => w.FailingElements.All(id => GetElement(id) != null)).ToList();

        public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault() ?? AddWhileLoading(new ProjectInfo(this));

        public ProjectLocation ActiveProjectLocation => Elements.OfType<ProjectLocation>().FirstOrDefault() ?? AddWhileLoading(new ProjectLocation(this));

        /// <summary>Adds an element the stand-in needs, and sets it up, outside any transaction.</summary>
        internal T AddWhileLoading<T>(T element, Action<T>? setUp = null) where T : Element
        {
            var wasLoading = Loading;
            Loading = true;
            try
            {
                AddElement(element);
                setUp?.Invoke(element);
                return element;
            }
            finally { Loading = wasLoading; }
        }

        public BindingMap ParameterBindings => _bindings ??= new BindingMap(this);
        private BindingMap? _bindings;

        /// <summary>
        /// saveModified is ignored in this stub; in Revit, true saves a modified document before it
        /// closes.
        /// </summary>
        public bool Close(bool saveModified) => Application.CloseDocument(this);

        public void Save() => Application.SaveDocument(this, PathName);

        public void SaveAs(string path)
        {
            PathName = path;
            Title = System.IO.Path.GetFileName(path);
            Application.SaveDocument(this, path);
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, "Transaction") { }

        public Transaction(Document document, string name)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            Name = name;
        }

        public string Name { get; }

        public TransactionStatus Start()
        {
            _document.BeginChanges();
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// The name is ignored in this stub, and the one given to the constructor stays; in Revit
        /// the name passed here names the transaction.
        /// </summary>
        public TransactionStatus Start(string name) => Start();

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.EndChanges(commit: true);
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.EndChanges(commit: false);
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started;
        public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;
        /// <summary>
        /// Always true in this stub; in Revit it turns false once the object is no longer valid, as
        /// after it is disposed.
        /// </summary>
        public bool IsValidObject => true;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private int _savePoint = -1;

        public SubTransaction(Document document) { _document = document; }

        public TransactionStatus Start()
        {
            if (!_document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            _savePoint = _document.SavePoint();
            return TransactionStatus.Started;
        }

        public TransactionStatus Commit() { _savePoint = -1; return TransactionStatus.Committed; }

        public TransactionStatus RollBack()
        {
            if (_savePoint >= 0) _document.RollBackTo(_savePoint);
            _savePoint = -1;
            return TransactionStatus.RolledBack;
        }

        public void Dispose() { if (_savePoint >= 0) RollBack(); }
    }

    public class FailureMessage
    {
        internal FailureMessage(string description, IEnumerable<ElementId> failing)
        {
            Description = description;
            FailingElements = failing.ToList();
        }
        internal string Description { get; }
        internal List<ElementId> FailingElements { get; }
        public string GetDescriptionText() => Description;
        public ICollection<ElementId> GetFailingElements() => FailingElements.ToList();
        /// <summary>
        /// Always empty in this stub; in Revit it returns the additional elements that the failure
        /// message carries.
        /// </summary>
        public ICollection<ElementId> GetAdditionalElements() => new List<ElementId>();
    }
}
