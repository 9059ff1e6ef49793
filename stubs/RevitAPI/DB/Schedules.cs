// Stand-in for the Revit API (not Revit): sheets, viewports, schedules and their table data.
// A schedule's cells are read from the elements of its category at the time they are asked for.
namespace Autodesk.Revit.DB
{
    public class ViewSheet : View
    {
        private string _number = string.Empty;

        private ViewSheet(Document document) : base(document, ViewType.DrawingSheet) { CategoryValue = BuiltInCategory.OST_Sheets; }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            if (titleBlockTypeId != ElementId.InvalidElementId && document.GetElement(titleBlockTypeId) is not FamilySymbol)
                throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
            var sheet = document.AddElement(new ViewSheet(document));
            var number = "A101";
            while (NumberTaken(document, number, null)) number = Increment(number);
            sheet.SheetNumber = number;
            sheet.Name = "Unnamed";
            return sheet;
        }

        public string SheetNumber
        {
            get => _number;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number cannot be empty.");
                if (NumberTaken(Document, value, this)) throw new Autodesk.Revit.Exceptions.ArgumentException($"Sheet number '{value}' is already in use.");
                var old = _number;
                Document.Record(() => _number = old);
                _number = value;
            }
        }

        private static bool NumberTaken(Document document, string number, ViewSheet? except) =>
            document.Elements.OfType<ViewSheet>().Any(s => s != except && string.Equals(s._number, number, StringComparison.OrdinalIgnoreCase));

        private static string Increment(string number)
        {
            var digits = number.Length;
            while (digits > 0 && char.IsDigit(number[digits - 1])) digits--;
            if (digits == number.Length) return number + "1";
            var value = long.Parse(number[digits..]) + 1;
            return number[..digits] + value.ToString().PadLeft(number.Length - digits, '0');
        }

        internal override bool NameTaken(string name, View? except) => false;
        public override bool CanViewBeDuplicated(ViewDuplicateOption option) => false;
        internal override bool InScope(Element element) => element.ViewSpecific && element.OwnerViewId == Id;
    }

    public class Viewport : Element
    {
        private readonly XYZ _center;

        private Viewport(Document document, ElementId sheetId, ElementId viewId, XYZ center) : base(document)
        {
            SheetId = sheetId;
            ViewId = viewId;
            _center = center;
            OwnerViewId = sheetId;
            CategoryValue = BuiltInCategory.OST_Viewports;
        }

        public ElementId SheetId { get; }
        public ElementId ViewId { get; }
        public XYZ GetBoxCenter() => _center;

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View view
            && view is not ViewSheet && view is not ViewSchedule && view.CanBePrinted
            && !document.Elements.OfType<Viewport>().Any(p => p.ViewId == viewId);

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            return document.AddElement(new Viewport(document, viewSheetId, viewId, point));
        }

        internal override bool DependsOn(ElementId id) => base.DependsOn(id) || ViewId == id;
    }

    public class ScheduleSheetInstance : Element
    {
        private ScheduleSheetInstance(Document document, ElementId sheetId, ElementId scheduleId, XYZ point) : base(document)
        {
            ScheduleId = scheduleId;
            Point = point;
            OwnerViewId = sheetId;
        }

        public ElementId ScheduleId { get; }
        public XYZ Point { get; }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (document.GetElement(viewSheetId) is not ViewSheet) throw new Autodesk.Revit.Exceptions.ArgumentException("viewSheetId is not a sheet.");
            if (document.GetElement(scheduleId) is not ViewSchedule { IsTemplate: false })
                throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a schedule that can be placed on a sheet.");
            var instance = document.AddElement(new ScheduleSheetInstance(document, viewSheetId, scheduleId, origin));
            instance.Name = document.GetElement(scheduleId)!.Name;
            return instance;
        }

        internal override bool DependsOn(ElementId id) => base.DependsOn(id) || ScheduleId == id;
    }

    public enum SectionType { Body = 1 }

    public class ScheduleField
    {
        internal ScheduleField(string name) { Name = name; ColumnHeading = name; }
        internal string Name { get; }
        public string ColumnHeading { get; set; }
        public string GetName() => Name;
    }

    public class ScheduleDefinition
    {
        private readonly Document _document;
        private List<ScheduleField> _fields = new();

        internal ScheduleDefinition(Document document, ElementId categoryId) { _document = document; CategoryId = categoryId; }

        public ElementId CategoryId { get; }
        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => index >= 0 && index < _fields.Count ? _fields[index]
            : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The field index is out of range.");

        /// <summary>Not Revit API (Revit adds a SchedulableField): adds a column showing the named parameter.</summary>
        internal ScheduleField AddField(string parameterName, string? heading = null)
        {
            var old = _fields;
            _document.Record(() => _fields = old);
            var field = new ScheduleField(parameterName) { ColumnHeading = heading ?? parameterName };
            _fields = new List<ScheduleField>(old) { field };
            return field;
        }

        internal ScheduleDefinition Copy() => new(_document, CategoryId) { _fields = _fields.Select(f => new ScheduleField(f.Name) { ColumnHeading = f.ColumnHeading }).ToList() };
    }

    public class ViewSchedule : View
    {
        private ViewSchedule(Document document, ElementId categoryId) : base(document, ViewType.Schedule)
        {
            CategoryValue = BuiltInCategory.OST_Schedules;
            Definition = new ScheduleDefinition(document, categoryId);
        }

        public ScheduleDefinition Definition { get; private set; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            var category = Category.GetCategory(document, categoryId);
            // Only a model category that Category.GetCategory finds can be scheduled in this stub,
            // so it has no multi-category schedule. Revit creates a multi-category schedule when
            // categoryId is InvalidElementId.
            if (category == null || category.CategoryType != CategoryType.Model || category.BuiltInCategory == BuiltInCategory.OST_ProjectInformation)
                throw new Autodesk.Revit.Exceptions.ArgumentException("categoryId is not a category that can be scheduled.");
            var schedule = document.AddElement(new ViewSchedule(document, categoryId));
            var singular = category.Name.EndsWith("s", StringComparison.Ordinal) ? category.Name[..^1] : category.Name;
            schedule.SetDefaultName($"{singular} Schedule", "{0} {1}");
            return schedule;
        }

        public TableData GetTableData() => new(this);

        public string GetCellText(SectionType sectionType, int row, int column) => GetTableData().GetSectionData(sectionType).GetCellText(row, column);

        public override bool CanViewBeDuplicated(ViewDuplicateOption option) => !IsTemplate && option == ViewDuplicateOption.Duplicate;
        internal override void OnCopied(View copy) => ((ViewSchedule)copy).Definition = Definition.Copy();
        internal override bool InScope(Element element) => element is not ElementType && !element.ViewSpecific && element.Category?.Id == Definition.CategoryId;
        internal override bool Shows(Element element) => InScope(element);

        /// <summary>The rows: the category's elements, in id order.</summary>
        internal IList<Element> ScheduledElements => Document.Elements.Where(InScope).ToList();

        internal string CellText(Element element, ScheduleField field)
        {
            var type = Document.GetElement(element.GetTypeId()) as ElementType;
            var parameter = element.LookupParameter(field.Name) ?? type?.LookupParameter(field.Name);
            if (parameter != null) return parameter.AsValueString() ?? parameter.AsString() ?? string.Empty;
            return field.Name switch
            {
                "Type" => type?.Name ?? string.Empty,
                "Family" => type?.FamilyName ?? string.Empty,
                "Family and Type" => type == null ? string.Empty : $"{type.FamilyName}: {type.Name}",
                "Count" => "1",
                _ => string.Empty,
            };
        }
    }

    public class TableData
    {
        private readonly ViewSchedule _schedule;
        internal TableData(ViewSchedule schedule) { _schedule = schedule; }
        /// <summary>
        /// The sectionType argument is ignored, and the body section is returned for every request.
        /// In Revit, a schedule's table also has a header section, which holds the schedule title.
        /// </summary>
        public TableSectionData GetSectionData(SectionType sectionType) => new(_schedule);
    }

    /// <summary>The body: a heading row, then one row per scheduled element; one column per field.</summary>
    public class TableSectionData
    {
        private readonly ViewSchedule _schedule;
        private readonly IList<Element> _elements;

        internal TableSectionData(ViewSchedule schedule) { _schedule = schedule; _elements = schedule.ScheduledElements; }

        public int NumberOfColumns => _schedule.Definition.GetFieldCount();
        public int NumberOfRows => NumberOfColumns == 0 ? 0 : 1 + _elements.Count;

        public string GetCellText(int row, int column)
        {
            if (row < 0 || row >= NumberOfRows || column < 0 || column >= NumberOfColumns)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The cell is outside the table section.");
            var field = _schedule.Definition.GetField(column);
            return row == 0 ? field.ColumnHeading : _schedule.CellText(_elements[row - 1], field);
        }
    }
}
