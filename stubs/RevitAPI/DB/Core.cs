// Stand-in for the Revit API (not Revit): ids, elements, parameters, categories, the
// in-memory document and its transactions. Only the members the add-in calls.
using System.Collections;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId? other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public static bool operator ==(ElementId? left, ElementId? right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(ElementId? left, ElementId? right) => !(left == right);
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
        public string TypeId { get; }
        public bool Empty() => string.IsNullOrEmpty(TypeId);
        public override bool Equals(object? obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
    }

    public abstract class Definition
    {
        protected Definition(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }
        public string Name { get; }
        internal ForgeTypeId DataType { get; }
        public ForgeTypeId GetDataType() => DataType;
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ForgeTypeId dataType, BuiltInParameter builtIn) : base(name, dataType) { BuiltInParameter = builtIn; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    public class Parameter
    {
        private object? _value;
        private readonly Func<object?>? _computed;

        internal Parameter(Element element, Definition definition, StorageType storageType, object? value, bool isReadOnly = false, Func<object?>? computed = null)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
            _value = value;
            IsReadOnly = isReadOnly || computed != null;
            _computed = computed;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; internal set; }
        public bool IsShared => Definition is ExternalDefinition;
        /// <summary>
        /// For non-built-in parameters, this stub makes up a negative id from the name's hash code.
        /// .NET randomizes string hashes per process, so the id changes from run to run. Revit
        /// returns the id of the parameter's element in the document.
        /// </summary>
        public ElementId Id => Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID
            ? new ElementId(d.BuiltInParameter) : new ElementId(-(Math.Abs((long)Definition.Name.GetHashCode()) % 1000000 + 2000000));
        internal object? RawValue => _computed != null ? _computed() : _value;
        internal bool IsComputed => _computed != null;
        public bool HasValue => RawValue != null && !(RawValue is string s && s.Length == 0);

        public string? AsString() => StorageType == StorageType.String ? (string?)RawValue : null;
        public int AsInteger() => RawValue is int i ? i : RawValue is long l ? (int)l : RawValue is bool b ? (b ? 1 : 0) : 0;
        public double AsDouble() => RawValue is double d ? d : RawValue is int i ? i : 0.0;
        public ElementId AsElementId() => RawValue as ElementId ?? ElementId.InvalidElementId;

        public string? AsValueString()
        {
            var value = RawValue;
            switch (StorageType)
            {
                case StorageType.String: return value as string;
                case StorageType.Integer: return AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
                // This stub formats the raw internal value with up to three decimals, ignoring
                // units. Revit formats the value with the document's units, for example as feet
                // and inches for a length.
                case StorageType.Double: return AsDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    var id = AsElementId();
                    if (id == ElementId.InvalidElementId) return null;
                    return Element.Document.GetElement(id)?.Name ?? id.ToString();
                default: return null;
            }
        }

        public bool Set(string value) => StorageType == StorageType.String && Assign(value);
        public bool Set(int value) => StorageType == StorageType.Integer && Workset.Accepts(this, value) && Assign(value);
        public bool Set(double value) => (StorageType == StorageType.Double && Assign(value)) || (StorageType == StorageType.Integer && Set((int)value));
        public bool Set(ElementId value) => StorageType == StorageType.ElementId && Assign(value);

        public bool SetValueString(string text)
        {
            switch (StorageType)
            {
                case StorageType.String: return Set(text);
                case StorageType.Integer: return int.TryParse(text, out var i) && Set(i);
                case StorageType.Double: return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) && Set(d);
                default: return false;
            }
        }

        private bool Assign(object value)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException($"Parameter '{Definition.Name}' is read-only.");
            var old = _value;
            Element.Document.Record(() => _value = old);
            _value = value;
            return true;
        }
    }

    /// <summary>Not Revit API: the list behind the stand-in's sets and arrays (ParameterSet, CurveArray ...).</summary>
    public abstract class ApiArray<T> : IEnumerable<T>
    {
        internal readonly List<T> Items;
        private protected ApiArray(IEnumerable<T>? items = null) { Items = items?.ToList() ?? new List<T>(); }
        public int Size => Items.Count;
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ParameterSet : ApiArray<Parameter>
    {
        internal ParameterSet(IEnumerable<Parameter> items) : base(items) { }
        public bool IsEmpty => Items.Count == 0;
    }

    public class Element
    {
        private string _name = string.Empty;
        private ElementId _typeId = ElementId.InvalidElementId;
        private ElementId _levelId = ElementId.InvalidElementId;
        internal List<Parameter> ParameterList = new();

        protected Element(Document document)
        {
            Document = document;
            Id = ElementId.InvalidElementId;
        }

        public Document Document { get; }
        public ElementId Id { get; internal set; }
        public string UniqueId => $"{Document.Guid:N}-{Id.Value:x8}";
        public bool IsValidObject => Document.Contains(this);
        public virtual string Name
        {
            get => _name;
            set => Rename(value);
        }
        internal BuiltInCategory CategoryValue { get; set; } = BuiltInCategory.INVALID;
        public virtual Category? Category => CategoryValue == BuiltInCategory.INVALID ? null : Category.GetCategory(Document, CategoryValue);
        public virtual ElementId LevelId
        {
            get => _levelId;
            internal set { var old = _levelId; Document.Record(() => _levelId = old); _levelId = value; }
        }
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        /// <summary>
        /// Always invalid in this stub; Revit returns the id of the group the element belongs to.
        /// </summary>
        public ElementId GroupId => ElementId.InvalidElementId;
        public bool Pinned { get; set; }
        public virtual Location? Location => null;
        public ParameterSet Parameters => new(ParameterList);

        private void Rename(string value) { var old = _name; Document.Record(() => _name = old); _name = value ?? string.Empty; }

        /// <summary>Names the element, refusing a name another element of kind T already has.</summary>
        protected void SetUniqueName<T>(string value, string kind) where T : Element
        {
            if (Document.Elements.OfType<T>().Any(e => e != this && e.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{value}' is already in use by another {kind}.");
            Rename(value);
        }

        public ElementId GetTypeId() => _typeId;
        internal void SetTypeIdRaw(ElementId id) => _typeId = id;

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            // Only a type of the same kind and category as the current one fits the element.
            if (Document.GetElement(typeId) is not ElementType type || Document.GetElement(_typeId) is not ElementType current
                || type.GetType() != current.GetType() || type.CategoryValue != current.CategoryValue)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"Type {typeId} is not a valid type for element {Id}.");
            var old = _typeId;
            Document.Record(() => _typeId = old);
            _typeId = typeId;
            return typeId;
        }

        public Parameter? LookupParameter(string name) => ParameterList.FirstOrDefault(p => string.Equals(p.Definition.Name, name, StringComparison.Ordinal));
        public IList<Parameter> GetParameters(string name) => ParameterList.Where(p => p.Definition.Name == name).ToList();
        /// <summary>
        /// This stub returns every parameter in insertion order. Revit returns them in the order
        /// its properties palette shows them.
        /// </summary>
        public IList<Parameter> GetOrderedParameters() => ParameterList.ToList();
        public Parameter? get_Parameter(BuiltInParameter parameter) => ParameterList.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameter);
        /// <summary>
        /// This stub ignores the GUID and always gives null. Revit returns the element's shared
        /// parameter with that GUID, if there is one.
        /// </summary>
        public Parameter? get_Parameter(Guid guid) => null;

        /// <summary>
        /// This stub ignores the view and always returns the model box. In Revit, passing a view
        /// gives the box in that view.
        /// </summary>
        public virtual BoundingBoxXYZ? get_BoundingBox(View? view) => Geometry.GeometryBuilder.BoundingBoxOf(this);
        /// <summary>
        /// This stub ignores the options. In Revit, they choose things such as the detail level and
        /// the view the geometry is taken for.
        /// </summary>
        public virtual GeometryElement? get_Geometry(Options options) => Geometry.GeometryBuilder.GeometryOf(this);

        internal Parameter AddParameter(string name, StorageType storageType, object? value, BuiltInParameter builtIn = BuiltInParameter.INVALID, bool isReadOnly = false, Func<object?>? computed = null, string? dataType = null)
        {
            var existing = builtIn != BuiltInParameter.INVALID ? get_Parameter(builtIn) : LookupParameter(name);
            if (existing != null) ParameterList.Remove(existing);
            var definition = new InternalDefinition(name, new ForgeTypeId(dataType ?? DefaultDataType(storageType)), builtIn);
            var parameter = new Parameter(this, definition, storageType, value, isReadOnly, computed);
            ParameterList.Add(parameter);
            return parameter;
        }

        private static string DefaultDataType(StorageType storageType) => storageType switch
        {
            StorageType.Double => "autodesk.spec.aec:length-2.0.0",
            StorageType.Integer => "autodesk.spec:spec.int64-2.0.0",
            StorageType.ElementId => "autodesk.spec:spec.reference-1.0.0",
            _ => "autodesk.spec:spec.string-2.0.0",
        };

        internal virtual void ResetAfterClone() { ParameterList = new List<Parameter>(); }
        internal virtual bool DependsOn(ElementId id) => OwnerViewId == id;
        public bool CanBeHidden(View view) => view.CanHide(this);

        /// <summary>Copies this element (stored parameter values too) into the document under a new id.</summary>
        internal Element CloneAsNew()
        {
            var copy = (Element)MemberwiseClone();
            copy.Id = ElementId.InvalidElementId;
            copy.ResetAfterClone();
            foreach (var p in ParameterList.Where(p => !p.IsComputed))
                copy.AddParameter(p.Definition.Name, p.StorageType, p.RawValue, p.Definition is InternalDefinition d ? d.BuiltInParameter : BuiltInParameter.INVALID, p.IsReadOnly, null, p.Definition.GetDataType().TypeId);
            return Document.AddElement(copy);
        }

        /// <summary>
        /// This stub ignores returnPaintMaterials. In Revit, true returns the painted materials
        /// instead of the element's own.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => Geometry.GeometryBuilder.MaterialQuantities(this).Select(q => q.Material).Distinct().ToList();
        /// <summary>
        /// This stub ignores usePaintMaterial and takes the largest area among the matching
        /// quantities; Revit uses the flag to measure the painted area.
        /// </summary>
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) => Geometry.GeometryBuilder.MaterialQuantities(this).Where(q => q.Material == materialId).Select(q => q.Area).DefaultIfEmpty().Max();
        public double GetMaterialVolume(ElementId materialId) => Geometry.GeometryBuilder.MaterialQuantities(this).Where(q => q.Material == materialId).Sum(q => q.Volume);
    }

    public class ElementType : Element
    {
        protected internal ElementType(Document document) : base(document) { }
        public virtual string FamilyName { get; internal set; } = string.Empty;
        public virtual ElementType Duplicate(string name)
        {
            if (Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{name}' is already in use.");
            var copy = (ElementType)MemberwiseClone();
            copy.ResetAfterClone();
            foreach (var parameter in ParameterList.Where(p => !p.IsComputed))
                copy.AddParameter(parameter.Definition.Name, parameter.StorageType, parameter.RawValue,
                    parameter.Definition is InternalDefinition d ? d.BuiltInParameter : BuiltInParameter.INVALID, parameter.IsReadOnly, null, parameter.Definition.GetDataType().TypeId);
            copy.Id = ElementId.InvalidElementId;
            Document.AddElement(copy);
            copy.Name = name;
            OnDuplicated(copy);
            return copy;
        }
        internal virtual void OnDuplicated(ElementType copy) { }
    }
}
