// Stand-in for the Revit API (not Revit): shared parameter definitions and the document's
// parameter bindings. Binding a definition to categories gives their elements the parameter.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId type) { Name = name; Type = type; }
        public string Name { get; }
        public ForgeTypeId Type { get; }
        public Guid GUID { get; set; } = Guid.NewGuid();
        public bool Visible { get; set; } = true;
        public string Description { get; set; } = string.Empty;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(ExternalDefinitionCreationOptions options, DefinitionGroup group) : base(options.Name, options.Type)
        {
            GUID = options.GUID;
            Visible = options.Visible;
            Description = options.Description;
            OwnerGroup = group;
        }

        public Guid GUID { get; }
        public bool Visible { get; }
        public string Description { get; }
        public DefinitionGroup OwnerGroup { get; }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; Definitions = new Definitions(this); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionGroup _group;
        private readonly List<Definition> _items = new();

        internal Definitions(DefinitionGroup group) { _group = group; }

        public int Size => _items.Count;

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (string.IsNullOrWhiteSpace(options.Name) || _items.Any(d => d.Name == options.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The definition name '{options.Name}' is empty or already in the group.");
            var definition = new ExternalDefinition(options, _group);
            _items.Add(definition);
            return definition;
        }

        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category category) { if (Contains(category)) return false; _items.Add(category); return true; }
        public bool Contains(Category category) => _items.Any(c => c.Id == category.Id);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementBinding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; set; }
        internal abstract bool BindsTypes { get; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
        internal override bool BindsTypes => false;
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
        internal override bool BindsTypes => true;
    }

    public class BindingMap
    {
        private readonly Document _document;
        private readonly List<(Definition Definition, ElementBinding Binding)> _items = new();

        internal BindingMap(Document document) { _document = document; }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Definition definition) => _items.Any(i => i.Definition.Name == definition.Name);

        /// <summary>
        /// This stub ignores the groupTypeId argument; in Revit it decides which group the
        /// parameter is listed under in the element's properties.
        /// </summary>
        public bool Insert(Definition definition, ElementBinding binding, ForgeTypeId groupTypeId)
        {
            if (Contains(definition) || binding.Categories.IsEmpty) return false;
            var item = (definition, binding);
            var added = new List<Parameter>();
            _document.Record(() =>
            {
                _items.Remove(item);
                foreach (var parameter in added) parameter.Element.ParameterList.Remove(parameter);
            });
            _items.Add(item);
            added.AddRange(_document.Elements.Select(e => Apply(e, item)).OfType<Parameter>());
            return true;
        }

        /// <summary>Gives a new element the bound parameters of its category.</summary>
        internal void Apply(Element element)
        {
            foreach (var item in _items) Apply(element, item);
        }

        private static Parameter? Apply(Element element, (Definition Definition, ElementBinding Binding) item)
        {
            if (element.Category == null || !item.Binding.Categories.Contains(element.Category) || (element is ElementType) != item.Binding.BindsTypes
                || element.LookupParameter(item.Definition.Name) != null) return null;
            var parameter = new Parameter(element, item.Definition, SpecTypeId.StorageOf(item.Definition.GetDataType()), null);
            element.ParameterList.Add(parameter);
            return parameter;
        }
    }
}
