/*
 * Implements the confirmation step for agent code with a modal Yes/No TaskDialog run through the
 * shared executor. The dialog therefore appears on Revit's thread, and the task completes with the
 * user's answer.
 */
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;
using ZalsaNia.Revit.DynamicExecution;

namespace ZalsaNia.Revit.Tooling.Hosting
{
    /// <summary>Asks the Revit user, on Revit's thread, whether the agent's code may run.</summary>
    internal sealed class TaskDialogCodeConfirmation : IDynamicCodeConfirmation
    {
        private readonly IRevitExecutor _executor;

        public TaskDialogCodeConfirmation(IRevitExecutor executor)
        {
            _executor = executor;
        }

        public Task<bool> ConfirmAsync(string correlationId, string sourceCode, CancellationToken cancellationToken)
        {
            return _executor.RunOnRevitAsync(app =>
            {
                var dialog = new TaskDialog("ZalsaNia MCP")
                {
                    MainInstruction = "Run the C# code sent by the MCP agent?",
                    MainContent = sourceCode,
                    ExpandedContent = "Correlation id: " + correlationId,
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    DefaultButton = TaskDialogResult.No,
                };
                return dialog.Show() == TaskDialogResult.Yes;
            }, cancellationToken);
        }
    }
}
