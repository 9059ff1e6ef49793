/*
 * Runs read-only analytics queries against the active Revit document, each inside the executor's
 * RunOnRevitAsync callback. Every public method gets the document through RequireDocument, builds
 * a FilteredElementCollector query, writes one debug log line, and returns either a number or a
 * list of RevitElementInfo records holding id, name and category name. The facade-direction and
 * opening-ratio queries share the same exterior-wall selection, and requested list sizes go
 * through Clamp. A bad direction or domain string, or no active document, raises
 * InvalidOperationException inside the callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.ToolModel;
using ZalsaNia.Revit.Tooling.Categories;
using ZalsaNia.Revit.Tooling.Compatibility;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Read
{
    /// <summary>
    /// Revit analytics tools: building orientation, facade filter by direction, facade opening
    /// ratio, category filter by discipline domain, and recently created elements.
    /// </summary>
    internal sealed class RevitAnalyticsTools
    {
        /// <summary>
        /// Used both as the default for maxItems and as Clamp's fallback when a caller passes zero
        /// or a negative size.
        /// </summary>
        private const int DefaultLimit = 200;
        private const int MaxLimit = 1000;

        private readonly IRevitExecutor _executor;
        private readonly IAgentLog _log;

        /// <summary>
        /// Both dependencies are checked here, so a null fails at construction and not later inside
        /// a Revit callback.
        /// </summary>
        public RevitAnalyticsTools(IRevitExecutor executor, IAgentLog log)
        {
            _executor = executor ?? throw new ArgumentNullException(nameof(executor));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>[get_building_orientation] the project's true north rotation in degrees,
        /// derived from the active project location.</summary>
        public Task<double> GetBuildingOrientationAsync()
        {
            return _executor.RunOnRevitAsync<double>(app =>
            {
                var doc = RequireDocument(app);
                // Reads the project position at the internal origin and converts its Angle from
                // radians to degrees, so an Angle of π/2 gives 90. The result is not normalized
                // into any range.
                double degrees = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).Angle * 180.0 / Math.PI;
                _log.Debug($"[Tool.get_building_orientation] degrees={degrees}.");
                return degrees;
            });
        }

        /// <summary>[get_facade_by_direction] exterior walls whose outward orientation matches
        /// the cardinal direction (N/S/E/W).</summary>
        public Task<IReadOnlyList<RevitElementInfo>> GetFacadeByDirectionAsync(
            [Description("Cardinal direction: N, S, E, or W (north/south/east/west also accepted).")] string direction)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
            {
                var doc = RequireDocument(app);
                // The direction is parsed before any walls are collected, so an unknown string
                // throws before the query runs.
                XYZ target = DirectionVector(direction);
                // Orientation and target are unit vectors, so a dot product above 0.5 keeps walls
                // facing less than 60 degrees off the target. A wall facing exactly northeast
                // (0.707, 0.707) matches both N and E.
                var results = ExteriorWalls(doc)
                    .Where(wall => wall.Orientation.DotProduct(target) > 0.5)
                    .Select(wall => new RevitElementInfo(
                        wall.Id.ToInt64(),
                        wall.Name,
                        wall.Category?.Name))
                    .ToList();
                _log.Debug($"[Tool.get_facade_by_direction] dir={direction}, count={results.Count}.");
                return results;
            });
        }

        /// <summary>[get_facade_opening_ratio] area of the openings in exterior walls over exterior wall area.</summary>
        public Task<double> GetFacadeOpeningRatioAsync()
        {
            return _executor.RunOnRevitAsync<double>(app =>
            {
                var doc = RequireDocument(app);
                // Materialized into a list because it is enumerated twice: once for the area sum
                // and once for the id set.
                var exteriorWalls = ExteriorWalls(doc).ToList();
                // A wall without the computed area parameter adds 0 to the total.
                double wallArea = exteriorWalls
                    .Sum(w => w.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0);
                // A hash set makes each opening's host check a constant-time lookup.
                var exteriorWallIds = new HashSet<ElementId>(exteriorWalls.Select(w => w.Id));
                var openings = new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                        { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows }))
                    .WhereElementIsNotElementType()
                    .Where(opening => opening is FamilyInstance { Host: Wall host } && exteriorWallIds.Contains(host.Id));
                double openingArea = openings.Sum(OpeningArea);
                // The guard returns 0 when there are no exterior walls or their area is
                // effectively zero, which avoids dividing by zero. For example, 120 of opening
                // area over 600 of wall area gives 0.2. The area units cancel in the ratio.
                double ratio = wallArea > 1e-9 ? openingArea / wallArea : 0.0;
                _log.Debug($"[Tool.get_facade_opening_ratio] openings={openingArea}, walls={wallArea}, ratio={ratio}.");
                return ratio;
            });
        }

        /// <summary>[get_domain_elements] elements of a discipline domain
        /// (architecture/structure/mep), via <see cref="RevitCategoryCatalog"/>.</summary>
        public Task<IReadOnlyList<RevitElementInfo>> GetDomainElementsAsync(
            [Description("Discipline domain: 'architecture', 'structure', or 'mep'.")] string domain,
            [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
            {
                var doc = RequireDocument(app);
                // An unknown domain throws here, before the collector is built.
                var categories = DomainCategories(domain);
                var filter = new ElementMulticategoryFilter(categories);
                var results = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(filter)
                    .Take(Clamp(maxItems))
                    .Select(element => new RevitElementInfo(
                        element.Id.ToInt64(), element.Name, element.Category?.Name))
                    .ToList();
                _log.Debug($"[Tool.get_domain_elements] domain={domain}, count={results.Count}.");
                return results;
            });
        }

        /// <summary>[get_recently_created_elements] the most recently created elements, ordered
        /// by descending element id, taking the first <paramref name="count"/>.</summary>
        public Task<IReadOnlyList<RevitElementInfo>> GetRecentlyCreatedElementsAsync(
            [Description("How many of the most recently created elements to return (1-1000).")] int count = 50)
        {
            return _executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
            {
                var doc = RequireDocument(app);
                var results = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .OrderByDescending(element => element.Id.ToInt64())
                    .Take(Clamp(count))
                    .Select(element => new RevitElementInfo(
                        element.Id.ToInt64(), element.Name, element.Category?.Name))
                    .ToList();
                _log.Debug($"[Tool.get_recently_created_elements] count={results.Count}.");
                return results;
            });
        }

        /// <summary>Exterior walls = walls whose type function is Exterior.</summary>
        private static IEnumerable<Wall> ExteriorWalls(Document doc)
        {
            // Each wall's type is looked up in the document, and a wall whose type is not a
            // WallType is skipped.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Where(wall =>
                    doc.GetElement(wall.GetTypeId()) is WallType type
                    && type.Function == WallFunction.Exterior);
        }

        /// <summary>Width×height for doors/windows (the instance's, else its type's); falls back to the element's computed host
        /// area parameter when neither is present.</summary>
        private static double OpeningArea(Element element)
        {
            // The type may be null, which the null-conditional lookups below handle.
            var type = element.Document.GetElement(element.GetTypeId());
            var width = (element.LookupParameter("Width") ?? type?.LookupParameter("Width"))?.AsDouble();
            var height = (element.LookupParameter("Height") ?? type?.LookupParameter("Height"))?.AsDouble();
            // The instance's own parameter wins over the type's. Both dimensions must be positive:
            // width 3 and height 7 give 21 in internal square units.
            if (width is double w && w > 0 && height is double h && h > 0)
            {
                return w * h;
            }

            // Used when width or height is missing or non-positive, and gives 0 if the area
            // parameter is absent too.
            return element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0.0;
        }

        /// <summary>Cardinal direction to a horizontal unit vector (north = +Y per Revit site
        /// compass convention).</summary>
        private static XYZ DirectionVector(string direction)
        {
            // Input is trimmed and upper-cased, so " north " matches NORTH. A null direction falls
            // through to the throwing default arm.
            return direction?.Trim().ToUpperInvariant() switch
            {
                "N" or "NORTH" => new XYZ(0, 1, 0),
                "S" or "SOUTH" => new XYZ(0, -1, 0),
                "E" or "EAST" => new XYZ(1, 0, 0),
                "W" or "WEST" => new XYZ(-1, 0, 0),
                _ => throw new InvalidOperationException("Direction must be N, S, E, or W."),
            };
        }

        /// <summary>
        /// Accepts the aliases "arch" and "structural", then keeps the built-in categories of
        /// catalog entries whose Domain matches case-insensitively. The list follows the catalog's
        /// order.
        /// </summary>
        private static List<BuiltInCategory> DomainCategories(string domain)
        {
            string normalized = domain?.Trim().ToLowerInvariant();
            string[] aliases = normalized switch
            {
                "architecture" or "arch" => new[] { "architecture" },
                "structure" or "structural" => new[] { "structure" },
                "mep" => new[] { "mep" },
                _ => throw new InvalidOperationException(
                    "Domain must be 'architecture', 'structure', or 'mep'."),
            };

            return RevitCategoryCatalog.CuratedEntries
                .Where(entry => aliases.Contains(entry.Domain, StringComparer.OrdinalIgnoreCase))
                .Select(entry => entry.BuiltInCategory)
                .ToList();
        }

        private static Document RequireDocument(UIApplication app)
        {
            // ActiveUIDocument can be null when no project is open, which the check below turns
            // into a clear exception.
            Document doc = app.ActiveUIDocument?.Document;
            if (doc == null)
            {
                throw new InvalidOperationException("No active Revit document.");
            }

            return doc;
        }

        private static int Clamp(int value)
        {
            // Values of zero or less become DefaultLimit, and anything above MaxLimit is capped.
            // For example, -3 gives 200, 50 stays 50, and 1500 gives 1000.
            return value <= 0 ? DefaultLimit : Math.Min(value, MaxLimit);
        }
    }
}
