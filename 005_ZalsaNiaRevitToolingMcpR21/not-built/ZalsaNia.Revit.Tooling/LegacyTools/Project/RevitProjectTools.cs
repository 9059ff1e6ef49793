 /*
  * Exposes three write tools: create a workset, move elements to a workset, and change the
  * project's survey position. Each tool passes a lambda to RunInTransactionAsync, which runs it on
  * the Revit thread through the injected executor, inside a transaction named after the tool. The
  * lambda returns an affected count, optional ids and a message. A normal return is committed and
  * reported as success. An exception thrown by the lambda or by Commit rolls the transaction back
  * and comes back as a failed result instead of propagating.
  */
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Threading.Tasks;
 using Autodesk.Revit.DB;
 using Autodesk.Revit.UI;
 using ZalsaNia.Revit.ToolModel;

 using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.Tooling.Compatibility;
 
 namespace ZalsaNia.Revit.Tooling.LegacyTools.Project;
 
 /// <summary>
 /// Worksharing and project setup tools for the agent.
 /// Write tools run inside a single Transaction with rollback on failure.
 /// </summary>
 internal sealed class RevitProjectTools
 {
     /// <summary>
     /// Marshals work onto the Revit API thread; every tool goes through it via
     /// RunInTransactionAsync.
     /// </summary>
     private readonly IRevitExecutor _executor;
     private readonly IAgentLog _log;

     public RevitProjectTools(IRevitExecutor executor, IAgentLog log)
     {
         _executor = executor ?? throw new ArgumentNullException(nameof(executor));
         _log = log ?? throw new ArgumentNullException(nameof(log));
     }

    /// <summary>
    /// Returns a count of 1 and the new workset's id, widened from its int IntegerValue to long.
    /// </summary>
    public Task<RevitWriteResult> CreateWorksetAsync(
        [System.ComponentModel.Description("Name of the new workset (must be unique).")] string name)
         => RunInTransactionAsync("create_workset", doc =>
         {
             // Worksharing is checked before the name, so a non-workshared document with a blank
             // name reports the worksharing error.
             if (!doc.IsWorkshared)
             {
                 throw new InvalidOperationException("Document is not workshared; cannot create a workset.");
             }

             if (string.IsNullOrWhiteSpace(name))
             {
                 throw new InvalidOperationException("Workset name is required.");
             }

             // Name uniqueness is not checked here. Any exception from Workset.Create becomes a
             // failed, rolled-back result through the wrapper.
             Workset workset = Workset.Create(doc, name);
             return (1, new long[] { workset.Id.IntegerValue }, $"Created workset '{workset.Name}' (id {workset.Id.IntegerValue}).");
         });

    public Task<RevitWriteResult> AssignWorksetAsync(
        [System.ComponentModel.Description("ElementIds to move to the workset.")] long[] elementIds,
        [System.ComponentModel.Description("Target workset id.")] int worksetId)
         => RunInTransactionAsync("assign_workset", doc =>
         {
             if (!doc.IsWorkshared)
             {
                 throw new InvalidOperationException("Document is not workshared; cannot assign worksets.");
             }

             var affected = new List<long>();
             // A null array is treated as empty. Distinct makes duplicate ids count once: for [5,
             // 5, 9] where 9 is missing, only 5 is set and the count is 1.
             foreach (long id in (elementIds ?? Array.Empty<long>()).Distinct())
             {
                 Element? element = doc.GetElement(id.ToElementId());
                 // ELEM_PARTITION_PARAM holds the element's workset. Missing elements and
                 // read-only parameters are skipped silently, and worksetId itself is not
                 // validated before Set.
                 Parameter? parameter = element?.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                 if (parameter == null || parameter.IsReadOnly)
                 {
                     continue;
                 }

                 parameter.Set(worksetId);
                 affected.Add(id);
             }

             // Throwing here rolls back. When only some ids succeed, those changes are still
             // committed.
             if (affected.Count == 0)
             {
                 throw new InvalidOperationException("No elements could be assigned to the workset.");
             }

             return (affected.Count, affected.ToArray(), $"Assigned workset {worksetId} to {affected.Count} element(s).");
         });

    /// <summary>
    /// Each null argument keeps the current position value, so a call with only eastWest changes
    /// just that offset.
    /// </summary>
    public Task<RevitWriteResult> SetProjectCoordinatesAsync(
        [System.ComponentModel.Description("East/West survey offset (feet); omit to keep the current value.")] double? eastWest = null,
        [System.ComponentModel.Description("North/South survey offset (feet); omit to keep the current value.")] double? northSouth = null,
        [System.ComponentModel.Description("Elevation offset (feet); omit to keep the current value.")] double? elevation = null,
        [System.ComponentModel.Description("Angle to true north (radians); omit to keep the current value.")] double? trueNorthAngleRadians = null)
         => RunInTransactionAsync("set_project_coordinates", doc =>
         {
             ProjectLocation location = doc.ActiveProjectLocation
                 ?? throw new InvalidOperationException("Active project location is not available.");
             // The position is read and written at the internal origin, XYZ.Zero, so only the
             // origin's survey offsets and angle are replaced.
             ProjectPosition position = location.GetProjectPosition(XYZ.Zero)
                 ?? throw new InvalidOperationException("Current project position is not available.");

             var creation = doc.Application.Create;
             ProjectPosition updated = creation.NewProjectPosition(
                 eastWest ?? position.EastWest,
                 northSouth ?? position.NorthSouth,
                 elevation ?? position.Elevation,
                 trueNorthAngleRadians ?? position.Angle);
             location.SetProjectPosition(XYZ.Zero, updated);

             // Reports one affected item but no ids, since no element is changed.
             return (1, null, "Updated project position (survey offsets / true north).");
         });

     /// <summary>
     /// The mutation receives the active document and returns the tuple that becomes the
     /// RevitWriteResult.
     /// </summary>
     private Task<RevitWriteResult> RunInTransactionAsync(string toolName, Func<Document, (int AffectedCount, long[]? AffectedIds, string Message)> mutate)
     {
         return _executor.RunOnRevitAsync(uiApp =>
         {
             // This throw happens before the try block, so this method does not turn it into a
             // failed result.
             UIDocument uiDoc = uiApp.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
             using var transaction = new Transaction(uiDoc.Document, toolName);
             transaction.Start();
             try
             {
                 (int affectedCount, long[]? affectedIds, string message) = mutate(uiDoc.Document);
                 transaction.Commit();
                 _log.Debug($"[Tool.{toolName}] committed; affected={affectedCount}.");
                 return new RevitWriteResult(true, affectedCount, message, affectedIds);
             }
             catch (Exception ex)
             {
                 // RollBack is only attempted while the transaction is still Started; a failure
                 // inside Commit may leave it in another state.
                 if (transaction.GetStatus() == TransactionStatus.Started)
                 {
                     transaction.RollBack();
                 }

                 _log.Error($"[Tool.{toolName}] rolled back.", ex);
                 // Failed results always report zero affected items and no ids, whatever the
                 // mutation had changed before throwing.
                 return new RevitWriteResult(false, 0, ex.Message);
             }
         });
     }
 }
