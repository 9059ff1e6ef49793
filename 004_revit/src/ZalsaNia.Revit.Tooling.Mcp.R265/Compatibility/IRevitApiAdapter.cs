/*
 * Gathers the Revit calls for adding family parameters and creating floors and ceilings behind one
 * interface; parameter group and data type arrive as strings.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZalsaNia.Revit.Tooling.Compatibility
{
    public interface IRevitApiAdapter
    {
        FamilyParameter AddFamilyParameter(FamilyManager manager, string name, string groupUnder, string dataType, bool isInstance);

        Floor CreateFloor(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId);

        Ceiling CreateCeiling(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId);
    }
}
