// Stand-in for the Revit API (not Revit): views, view family types and what a view shows.
// A view keeps its own visibility state (hidden elements and categories, filters, element
// overrides, a temporary isolation); every change to it records how to undo it.
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, ThreeD = 4, Schedule = 5, DrawingSheet = 6,
        ProjectBrowser = 7, Report = 8, SystemBrowser = 12, EngineeringPlan = 115, Internal = 214,
    }

    public enum ViewFamily { FloorPlan, CeilingPlan, ThreeDimensional }

    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }

    public enum TemporaryViewMode { TemporaryHideIsolate = 1 }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document document, ViewFamily viewFamily) : base(document) { ViewFamily = viewFamily; }
        public ViewFamily ViewFamily { get; }

        /// <summary>Not Revit API: adds the standard view family types and the solid fill pattern if missing.</summary>
        internal static void EnsureDefaults(Document document)
        {
            foreach (var (family, name) in new[] { (ViewFamily.FloorPlan, "Floor Plan"), (ViewFamily.CeilingPlan, "Ceiling Plan"), (ViewFamily.ThreeDimensional, "3D View") })
                if (!document.Elements.OfType<ViewFamilyType>().Any(t => t.ViewFamily == family))
                    document.AddWhileLoading(new ViewFamilyType(document, family), type => { type.Name = name; type.FamilyName = name; });
            FillPatternElement.EnsureSolidFill(document);
        }
    }

    public class View : Element
    {
        private sealed class State
        {
            public int Scale = 100;
            public ViewDetailLevel DetailLevel = ViewDetailLevel.Coarse;
            public HashSet<long> HiddenElements = new();
            public HashSet<long> HiddenCategories = new();
            public Dictionary<long, bool> Filters = new();
            public Dictionary<long, OverrideGraphicSettings> Overrides = new();
            public HashSet<long>? Isolated;
            public State Clone() => new()
            {
                Scale = Scale, DetailLevel = DetailLevel, HiddenElements = new(HiddenElements), HiddenCategories = new(HiddenCategories),
                Filters = new(Filters), Overrides = Overrides.ToDictionary(p => p.Key, p => p.Value.Copy()), Isolated = Isolated == null ? null : new(Isolated),
            };
        }

        private State _state = new();
        private ViewType _viewType;
        private ElementId _primaryViewId = ElementId.InvalidElementId;

        internal View(Document document, ViewType viewType) : base(document)
        {
            _viewType = viewType;
            CategoryValue = BuiltInCategory.OST_Views;
            if (viewType is not (ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.ThreeD)) _state.DetailLevel = ViewDetailLevel.Undefined;
        }

        public ViewType ViewType => _viewType;
        public bool IsTemplate { get; private set; }
        /// <summary>
        /// This stub accepts any positive scale, while Revit also rejects scales above 24000.
        /// </summary>
        public int Scale { get => _state.Scale; set => Change(s => s.Scale = value > 0 ? value : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The scale must be positive.")); }
        public ViewDetailLevel DetailLevel { get => _state.DetailLevel; set => Change(s => s.DetailLevel = value); }
        public bool CanBePrinted => !IsTemplate && ViewType is not (ViewType.Undefined or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal);

        public override string Name
        {
            get => base.Name;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view name cannot be empty.");
                if (NameTaken(value, this)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{value}' is already in use. Enter a unique name.");
                base.Name = value;
            }
        }

        internal virtual bool NameTaken(string name, View? except) =>
            Document.Elements.OfType<View>().Any(v => v != except && v is not ViewSheet && v.ViewType == ViewType && v.IsTemplate == IsTemplate && v.Name == name);

        /// <summary>A new view's default name: the base name (or "base 1" when numbered), then the next free number.</summary>
        internal void SetDefaultName(string baseName, string format = "{0} ({1})", bool numbered = false)
        {
            var index = numbered ? 1 : 0;
            string Candidate() => index == 0 ? baseName : string.Format(format, baseName, index);
            while (NameTaken(Candidate(), this)) index++;
            base.Name = Candidate();
        }

        private void Change(Action<State> mutate)
        {
            var old = _state.Clone();
            Document.Record(() => _state = old);
            mutate(_state);
        }

        private void RequireGraphical()
        {
            if (IsTemplate || ViewType is ViewType.Schedule or ViewType.DrawingSheet or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Report or ViewType.Internal)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"View '{Name}' does not support this operation.");
        }

        // Hide and isolate
        public void HideElements(ICollection<ElementId> elementIds)
        {
            RequireGraphical();
            if (elementIds.Any(id => Document.GetElement(id) is not { } e || !CanHide(e)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("One or more elements cannot be hidden in this view.");
            Change(s => s.HiddenElements.UnionWith(elementIds.Select(id => id.Value)));
        }

        internal bool CanHide(Element element) => !IsTemplate && element is not ElementType && element is not View
            && element.Category != null && !_state.HiddenElements.Contains(element.Id.Value) && InScope(element);

        public bool CanCategoryBeHidden(ElementId categoryId) => Category.GetCategory(Document, categoryId) != null && ViewType != ViewType.Schedule;

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (!CanCategoryBeHidden(categoryId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The category cannot be hidden in this view.");
            Change(s => { if (hide) s.HiddenCategories.Add(categoryId.Value); else s.HiddenCategories.Remove(categoryId.Value); });
        }

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            RequireGraphical();
            Change(s => s.Isolated = elementIds.Select(id => id.Value).ToHashSet());
        }

        public bool IsTemporaryHideIsolateActive() => _state.Isolated != null;

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            if (mode == TemporaryViewMode.TemporaryHideIsolate && _state.Isolated != null) Change(s => s.Isolated = null);
        }

        // Graphic overrides and filters
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrides)
        {
            if (Document.GetElement(elementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            RequireGraphical();
            Change(s => { if (overrides.IsEmpty) s.Overrides.Remove(elementId.Value); else s.Overrides[elementId.Value] = overrides.Copy(); });
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            _state.Overrides.TryGetValue(elementId.Value, out var overrides) ? overrides.Copy() : new OverrideGraphicSettings();

        public void AddFilter(ElementId filterId)
        {
            // This stub accepts only a ParameterFilterElement, while Revit also lets a selection
            // filter be added to a view.
            if (Document.GetElement(filterId) is not ParameterFilterElement) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a filter element.");
            if (_state.Filters.ContainsKey(filterId.Value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is already applied to this view.");
            if (ViewType is ViewType.Schedule or ViewType.DrawingSheet) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This view does not support filters.");
            Change(s => s.Filters[filterId.Value] = true);
        }

        public void SetFilterVisibility(ElementId filterId, bool visibility)
        {
            if (!_state.Filters.ContainsKey(filterId.Value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to this view.");
            Change(s => s.Filters[filterId.Value] = visibility);
        }

        // Duplicates and templates
        public virtual bool CanViewBeDuplicated(ViewDuplicateOption option) => !IsTemplate && option switch
        {
            ViewDuplicateOption.AsDependent => this is ViewPlan && _primaryViewId == ElementId.InvalidElementId,
            _ => ViewType is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.ThreeD,
        };

        public ElementId Duplicate(ViewDuplicateOption option)
        {
            if (!CanViewBeDuplicated(option)) throw new Autodesk.Revit.Exceptions.InvalidOperationException($"View '{Name}' cannot be duplicated with option {option}.");
            var copy = Copy();
            if (option == ViewDuplicateOption.AsDependent) copy._primaryViewId = Id;
            copy.SetDefaultName(option == ViewDuplicateOption.AsDependent ? $"{Name} - Dependent" : $"{Name} Copy", "{0} {1}", numbered: true);
            if (option == ViewDuplicateOption.WithDetailing)
                foreach (var detail in Document.Elements.Where(e => e.OwnerViewId == Id).ToList())
                    detail.CloneAsNew().OwnerViewId = copy.Id;
            return copy.Id;
        }

        public View CreateViewTemplate()
        {
            if (IsTemplate || !CanBePrinted || ViewType is ViewType.DrawingSheet) throw new Autodesk.Revit.Exceptions.InvalidOperationException($"A template cannot be created from view '{Name}'.");
            var template = Copy(s => { s.HiddenElements.Clear(); s.Overrides.Clear(); s.Isolated = null; });
            template.IsTemplate = true;
            template.LevelId = ElementId.InvalidElementId;
            template.SetDefaultName($"{Name} Template", "{0} {1}");
            return template;
        }

        private View Copy(Action<State>? adjust = null)
        {
            var copy = (View)CloneAsNew();
            copy._state = _state.Clone();
            copy._primaryViewId = ElementId.InvalidElementId;
            adjust?.Invoke(copy._state);
            OnCopied(copy);
            return copy;
        }

        internal virtual void OnCopied(View copy) { }

        internal override bool DependsOn(ElementId id) => base.DependsOn(id) || _primaryViewId == id;

        // What the view shows
        /// <summary>The element lies in this view's extent (its level for a plan, the model for 3D, its own annotation).</summary>
        internal virtual bool InScope(Element element)
        {
            if (IsTemplate || element is ElementType || element is View) return false;
            if (element.ViewSpecific) return element.OwnerViewId == Id;
            var category = element.Category;
            if (category == null) return false;
            var box = element.get_BoundingBox(null);
            switch (ViewType)
            {
                case ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan:
                    if (category.BuiltInCategory == BuiltInCategory.OST_Grids) return true;
                    if (category.CategoryType != CategoryType.Model) return false;
                    if (element.LevelId == LevelId && LevelId != ElementId.InvalidElementId) return true;
                    // The cut plane is fixed at 4.0 internal units (4 feet) above the view's
                    // level, which is Revit's default. Revit reads the cut plane from each view's
                    // view range, which can be changed.
                    var cut = (Document.GetElement(LevelId) as Level)?.Elevation + 4.0;
                    return cut != null && box != null && box.Min.Z <= cut && box.Max.Z >= cut;
                case ViewType.ThreeD:
                    return category.CategoryType == CategoryType.Model && box != null;
                default:
                    return false;
            }
        }

        /// <summary>The element is visible in this view: in scope, not hidden, not filtered out, not outside an isolation.</summary>
        internal virtual bool Shows(Element element)
        {
            if (!InScope(element) || _state.HiddenElements.Contains(element.Id.Value)) return false;
            if (_state.Isolated != null && !_state.Isolated.Contains(element.Id.Value)) return false;
            var categoryId = element.Category?.Id;
            if (categoryId == null) return true;
            if (_state.HiddenCategories.Contains(categoryId.Value)) return false;
            return !_state.Filters.Any(f => !f.Value && Document.GetElement(new ElementId(f.Key)) is ParameterFilterElement filter && filter.Applies(element));
        }
    }

    public class ViewPlan : View
    {
        private ViewPlan(Document document, ViewType viewType) : base(document, viewType) { }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || type.ViewFamily is not (ViewFamily.FloorPlan or ViewFamily.CeilingPlan))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a floor plan or ceiling plan view family type.");
            var level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var view = document.AddElement(new ViewPlan(document, type.ViewFamily == ViewFamily.FloorPlan ? ViewType.FloorPlan : ViewType.CeilingPlan));
            view.SetTypeIdRaw(type.Id);
            view.LevelId = level.Id;
            view.SetDefaultName(level.Name);
            return view;
        }

        internal override bool DependsOn(ElementId id) => base.DependsOn(id) || LevelId == id;
    }

    public class View3D : View
    {
        private View3D(Document document) : base(document, ViewType.ThreeD) { }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional } type)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            var view = document.AddElement(new View3D(document));
            view.SetTypeIdRaw(type.Id);
            view.SetDefaultName("3D View", "{0} {1}", numbered: true);
            return view;
        }
    }

    public class FillPattern
    {
        internal FillPattern(string name, bool isSolidFill) { Name = name; IsSolidFill = isSolidFill; }
        public string Name { get; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;
        private FillPatternElement(Document document, FillPattern pattern) : base(document) { _pattern = pattern; }
        public FillPattern GetFillPattern() => _pattern;

        internal static void EnsureSolidFill(Document document)
        {
            if (document.Elements.OfType<FillPatternElement>().Any(p => p._pattern.IsSolidFill)) return;
            document.AddWhileLoading(new FillPatternElement(document, new FillPattern("<Solid fill>", true)), element => element.Name = "<Solid fill>");
        }
    }

    public class OverrideGraphicSettings
    {
        private Color? _lineColor, _surfaceColor, _cutColor;
        private ElementId _surfacePattern = ElementId.InvalidElementId, _cutPattern = ElementId.InvalidElementId;

        public Color ProjectionLineColor => _lineColor ?? Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor => _surfaceColor ?? Color.InvalidColorValue;
        public Color CutForegroundPatternColor => _cutColor ?? Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId => _surfacePattern;
        public ElementId CutForegroundPatternId => _cutPattern;
        public int Transparency { get; private set; }
        public bool Halftone { get; private set; }

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { _lineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { _surfaceColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { _cutColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { _surfacePattern = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { _cutPattern = id; return this; }
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency is < 0 or > 100) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Transparency must be between 0 and 100.");
            Transparency = transparency;
            return this;
        }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }

        internal bool IsEmpty => _lineColor == null && _surfaceColor == null && _cutColor == null && _surfacePattern == ElementId.InvalidElementId
            && _cutPattern == ElementId.InvalidElementId && Transparency == 0 && !Halftone;
        internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();
    }
}
