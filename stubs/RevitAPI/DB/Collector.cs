// Stand-in for the Revit API (not Revit): FilteredElementCollector and element filters
// over the in-memory document.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = categories.Select(c => (long)c).ToHashSet(); }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { _categories = categoryIds.Select(c => c.Value).ToHashSet(); }
        internal override bool Passes(Element element) => element.Category != null && _categories.Contains(element.Category.Id.Value);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly long _category;
        public ElementCategoryFilter(BuiltInCategory category) { _category = (long)category; }
        public ElementCategoryFilter(ElementId categoryId) { _category = categoryId.Value; }
        internal override bool Passes(Element element) => element.Category?.Id.Value == _category;
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        internal override bool Passes(Element element) => _type.IsInstanceOfType(element);
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }
        internal override bool Passes(Element element)
        {
            var box = element.get_BoundingBox(null);
            if (box == null) return false;
            return box.Min.X <= _outline.MaximumPoint.X && box.Max.X >= _outline.MinimumPoint.X
                && box.Min.Y <= _outline.MaximumPoint.Y && box.Max.Y >= _outline.MinimumPoint.Y
                && box.Min.Z <= _outline.MaximumPoint.Z && box.Max.Z >= _outline.MinimumPoint.Z;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private readonly List<Func<Element, bool>> _filters = new();

        public FilteredElementCollector(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            var view = document.GetElement(viewId) as View
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view.");
            _filters.Add(element => view.Shows(element));
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) : this(document)
        {
            var ids = elementIds.Select(id => id.Value).ToHashSet();
            _filters.Add(element => ids.Contains(element.Id.Value));
        }

        /// <summary>
        /// This stub accepts any type and makes it a plain instance test. Revit throws for classes
        /// it cannot filter natively, such as Room, where SpatialElement must be used instead.
        /// </summary>
        public FilteredElementCollector OfClass(Type type) { _filters.Add(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { _filters.Add(e => e.Category?.BuiltInCategory == category); return this; }
        public FilteredElementCollector OfCategoryId(ElementId categoryId) { _filters.Add(e => e.Category?.Id == categoryId); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _filters.Add(e => e is not ElementType); return this; }
        public FilteredElementCollector WhereElementIsElementType() { _filters.Add(e => e is ElementType); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { _filters.Add(filter.Passes); return this; }
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) { var set = ids.ToHashSet(); _filters.Add(e => !set.Contains(e.Id)); return this; }

        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public Element? FirstElement() => this.FirstOrDefault();
        public ElementId? FirstElementId() => FirstElement()?.Id;
        public int GetElementCount() => this.Count();

        /// <summary>
        /// With no filter added, this stub yields every element of the document. Revit throws
        /// instead when a collector with no filter applied is iterated or extracted.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            _document.Elements.Where(element => _filters.All(filter => filter(element))).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
