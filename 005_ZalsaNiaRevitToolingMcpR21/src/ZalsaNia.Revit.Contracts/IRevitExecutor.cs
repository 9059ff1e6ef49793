using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace ZalsaNia.Revit.Contracts
{
    /// <summary>
    /// Runs work on Revit's API thread and hands its result back to the caller.
    /// </summary>
    public interface IRevitExecutor
    {
        /// <summary>
        /// The action is given the UIApplication on Revit's API thread, and the task completes with
        /// its result.
        /// </summary>
        Task<TResult> RunOnRevitAsync<TResult>(
            Func<UIApplication, TResult> action,
            CancellationToken cancellationToken = default);
    }
}
