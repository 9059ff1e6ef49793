/*
 * Lists pipes and electrical elements of the active Revit document as id, name and category
 * records for the agent tool layer. Each public method runs its collector inside the executor's
 * RunOnRevitAsync, caps the number of results through Clamp and logs how many items it returned.
 * Results follow collector order, and only the first matches up to the cap are materialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Compatibility;
using ZalsaNia.Revit.ToolModel;
using System.ComponentModel;

namespace ZalsaNia.Revit.Tooling.LegacyTools.Read
{
    /// <summary>
    /// Read-only MEP inventory queries: pipes and electrical.
    /// All queries MUST stay on the Revit thread through <see cref="IRevitExecutor"/>; the executor
    /// owns marshalling, the tool layer only builds the read.
    /// </summary>
    internal sealed class RevitMepQueryTools
    {
        /// <summary>
        /// Applies when the argument is omitted and also when the caller passes zero or a negative
        /// number.
        /// </summary>
        private const int DefaultLimit = 200;
        /// <summary>
        /// Hard upper bound; any larger request is cut down to this value.
        /// </summary>
        private const int MaxLimit = 1000;

        private readonly IRevitExecutor _executor;
        private readonly IAgentLog _log;

        public RevitMepQueryTools(IRevitExecutor executor, IAgentLog log)
        {
            this._executor = executor ?? throw new ArgumentNullException(nameof(executor));
            this._log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public Task<IReadOnlyList<RevitElementInfo>> GetPipesAsync(
            [Description("Maximum number of pipes to return (1-1000).")] int maxItems = DefaultLimit)
            => this._executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
            {
                // Take runs before Select, so at most the clamped number of Pipe elements is
                // enumerated and converted.
                var pipes = new FilteredElementCollector(RequireDocument(app))
                    .OfClass(typeof(Pipe))
                    .Take(Clamp(maxItems))
                    .Select(pipe => new RevitElementInfo(
                        pipe.Id.ToInt64(),
                        pipe.Name,
                        pipe.Category?.Name))
                    .ToList();

                this._log.Debug($"[Tool.get_pipes] count={pipes.Count}.");
                return pipes;
            });

        public Task<IReadOnlyList<RevitElementInfo>> GetElectricalAsync(
            [Description("Maximum number of elements to return (1-1000).")] int maxItems = DefaultLimit)
            => this._executor.RunOnRevitAsync<IReadOnlyList<RevitElementInfo>>(app =>
            {
                var doc = RequireDocument(app);

                // One pass over the three electrical categories.
                var filter = new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_ElectricalEquipment,
                    BuiltInCategory.OST_ElectricalFixtures,
                    BuiltInCategory.OST_LightingFixtures,
                });

                var elements = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(filter)
                    .Take(Clamp(maxItems))
                    .Select(element => new RevitElementInfo(
                        element.Id.ToInt64(),
                        element.Name,
                        element.Category?.Name))
                    .ToList();

                this._log.Debug($"[Tool.get_electrical] count={elements.Count}.");
                return elements;
            });

        /// <summary>
        /// With no active UI document, both tools fail with this exception before collecting
        /// anything.
        /// </summary>
        private static Document RequireDocument(Autodesk.Revit.UI.UIApplication app)
            => (app.ActiveUIDocument?.Document)
               ?? throw new InvalidOperationException("No active Revit document.");

        /// <summary>
        /// For example, -3 or 0 gives 200, 50 stays 50, and 5000 becomes 1000.
        /// </summary>
        private static int Clamp(int value)
            => value <= 0 ? DefaultLimit : Math.Min(value, MaxLimit);
    }
}
