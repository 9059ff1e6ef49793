/*
 * Runs a caller-supplied edit on the active Revit document inside one named transaction, passing
 * the work to the executor so it runs on the Revit thread. Arguments are checked on the calling
 * thread before anything is queued. The stopwatch starts at request time, so elapsed times include
 * any wait before the delegate runs. A commit that does not end as Committed becomes an exception,
 * so every failure takes the same path: roll back if needed, log a warning, and rethrow.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;

namespace ZalsaNia.Revit.Tooling.Transactions;

public static class RevitTransactionRunner
{
    public static Task<T> RunAsync<T>(
        IRevitExecutor executor,
        IRevitToolLogger log,
        string toolName,
        string transactionName,
        Func<Document, T> action,
        Func<T, int> affectedCount = null,
        CancellationToken cancellationToken = default)
    {
        if (executor is null) throw new ArgumentNullException(nameof(executor));
        if (log is null) throw new ArgumentNullException(nameof(log));
        if (string.IsNullOrWhiteSpace(toolName)) throw new ArgumentException("Value must not be null or whitespace.", nameof(toolName));
        if (string.IsNullOrWhiteSpace(transactionName)) throw new ArgumentException("Value must not be null or whitespace.", nameof(transactionName));
        if (action is null) throw new ArgumentNullException(nameof(action));

        var stopwatch = Stopwatch.StartNew();
        log.Debug($"[Tool.{toolName}] Transaction start requested; transaction={transactionName}.");
        return executor.RunOnRevitAsync<T>((UIApplication app) =>
        {
            // This check sits outside the try, so a missing document throws without the rollback
            // warning being logged.
            var document = app.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No active Revit document.");
            using var transaction = new Transaction(document, transactionName);
            try
            {
                transaction.Start();
                log.Debug($"[Tool.{toolName}] Transaction started; transaction={transactionName}.");
                var result = action(document);
                // The count is taken before commit, inside the try, so a throwing count callback
                // also rolls the transaction back.
                var affected = affectedCount?.Invoke(result);
                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the transaction during commit.");
                stopwatch.Stop();
                log.Debug($"[Tool.{toolName}] Transaction committed; transaction={transactionName}; affectedCount={affected?.ToString() ?? "unknown"}; elapsedMs={stopwatch.ElapsedMilliseconds}.");
                return result;
            }
            catch (Exception exception)
            {
                // Only a transaction still in Started state is rolled back, for example after the
                // action throws. A failed commit has already left that state.
                if (transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.RollBack();
                }

                stopwatch.Stop();
                log.Warn($"[Tool.{toolName}] Transaction rolled back; transaction={transactionName}; elapsedMs={stopwatch.ElapsedMilliseconds}; message={exception.Message}");
                // A bare throw keeps the original stack trace for the awaiting caller.
                throw;
            }
        }, cancellationToken);
    }
}
