// Stand-in for the Revit API (not Revit): view filters (ParameterFilterElement) and the
// string rules of ParameterFilterRuleFactory.
namespace Autodesk.Revit.DB
{
    public class ParameterFilterElement : Element
    {
        private readonly List<ElementId> _categories;

        private ParameterFilterElement(Document document, IEnumerable<ElementId> categories) : base(document) { _categories = categories.Distinct().ToList(); }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories)
        {
            if (string.IsNullOrWhiteSpace(name) || document.Elements.OfType<ParameterFilterElement>().Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The filter name '{name}' is empty or already in use.");
            var filterable = ParameterFilterUtilities.GetAllFilterableCategories();
            if (categories.Count == 0 || categories.Any(c => !filterable.Contains(c)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The categories are empty or include one that cannot be filtered.");
            var filter = document.AddElement(new ParameterFilterElement(document, categories));
            filter.Name = name;
            return filter;
        }

        public ICollection<ElementId> GetCategories() => _categories.ToList();

        /// <summary>A filter without rules applies to every element of its categories.</summary>
        internal bool Applies(Element element) => element.Category != null && _categories.Contains(element.Category.Id);
    }

    public static class ParameterFilterUtilities
    {
        public static ICollection<ElementId> GetAllFilterableCategories() =>
            Category.Known.Where(k => k.Value.Type == CategoryType.Model && k.Key != BuiltInCategory.OST_ProjectInformation)
                .Select(k => new ElementId(k.Key)).ToList();
    }

    public abstract class FilterRule
    {
        internal abstract bool Passes(Element element);
    }

    /// <summary>Compares the text of a parameter (found by id on the element or its type), ignoring case.</summary>
    public class FilterStringRule : FilterRule
    {
        private readonly ElementId _parameterId;
        private readonly Func<string, string, bool> _test;

        internal FilterStringRule(ElementId parameterId, string ruleString, Func<string, string, bool> test)
        {
            _parameterId = parameterId;
            RuleString = ruleString;
            _test = test;
        }

        public string RuleString { get; }

        internal override bool Passes(Element element)
        {
            var parameter = element.Parameters.FirstOrDefault(p => p.Id == _parameterId)
                ?? element.Document.GetElement(element.GetTypeId())?.Parameters.FirstOrDefault(p => p.Id == _parameterId);
            var text = parameter == null ? null : parameter.AsString() ?? parameter.AsValueString();
            return text != null && _test(text.ToLowerInvariant(), RuleString.ToLowerInvariant());
        }
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, string value) => new FilterStringRule(parameter, value, (a, b) => a == b);
        public static FilterRule CreateContainsRule(ElementId parameter, string value) => new FilterStringRule(parameter, value, (a, b) => a.Contains(b));
        public static FilterRule CreateBeginsWithRule(ElementId parameter, string value) => new FilterStringRule(parameter, value, (a, b) => a.StartsWith(b, StringComparison.Ordinal));
        public static FilterRule CreateEndsWithRule(ElementId parameter, string value) => new FilterStringRule(parameter, value, (a, b) => a.EndsWith(b, StringComparison.Ordinal));
    }
}
