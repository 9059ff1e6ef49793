// Stand-in for the Revit API (not Revit): worksets of a workshared document. Each element
// of a workshared document has the "Workset" parameter (ELEM_PARTITION_PARAM), an id.
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int value) { IntegerValue = value; }
        public int IntegerValue { get; }
        public static WorksetId InvalidWorksetId { get; } = new(-1);
        public bool Equals(WorksetId? other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object? obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(WorksetId? a, WorksetId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId? a, WorksetId? b) => !(a == b);
    }

    public class Workset
    {
        private static readonly ConditionalWeakTable<Document, List<Workset>> Tables = new();

        private Workset(int id, string name) { Id = new WorksetId(id); Name = name; }

        public WorksetId Id { get; }
        public string Name { get; }

        public static Workset Create(Document document, string name)
        {
            if (!document.IsWorkshared) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
            var worksets = Of(document);
            if (string.IsNullOrWhiteSpace(name) || worksets.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The workset name '{name}' is empty or already in use.");
            var workset = new Workset(worksets.Max(w => w.Id.IntegerValue) + 1, name);
            document.Record(() => worksets.Remove(workset));
            worksets.Add(workset);
            return workset;
        }

        /// <summary>The document's user worksets; a workshared document starts with two.</summary>
        internal static List<Workset> Of(Document document) =>
            Tables.GetValue(document, _ => new List<Workset> { new(0, "Workset1"), new(1, "Shared Levels and Grids") });

        /// <summary>The workset parameter takes only the id of one of the document's worksets.</summary>
        internal static bool Accepts(Parameter parameter, int value) =>
            parameter.Definition is not InternalDefinition { BuiltInParameter: BuiltInParameter.ELEM_PARTITION_PARAM } || Of(parameter.Element.Document).Any(w => w.Id.IntegerValue == value);

        /// <summary>Gives a model element of a workshared document its workset parameter (levels and grids go to their shared workset).</summary>
        internal static void Assign(Element element)
        {
            if (!element.Document.IsWorkshared || element is ElementType || element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM) != null) return;
            var shared = element.Category?.BuiltInCategory is BuiltInCategory.OST_Levels or BuiltInCategory.OST_Grids;
            element.AddParameter("Workset", StorageType.Integer, Of(element.Document)[shared ? 1 : 0].Id.IntegerValue, BuiltInParameter.ELEM_PARTITION_PARAM);
        }
    }
}
