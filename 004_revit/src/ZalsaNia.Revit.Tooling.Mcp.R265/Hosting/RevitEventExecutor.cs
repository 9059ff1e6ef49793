/*
 * Lets any thread run work on Revit's API thread. RunOnRevitAsync wraps the action in a closure
 * that completes a task, enqueues the closure and raises the ExternalEvent. Revit later calls
 * Execute, which drains the whole queue in order. After each item, the callback given to the
 * constructor runs on the same thread.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using ZalsaNia.Revit.Contracts;

namespace ZalsaNia.Revit.Tooling.Hosting
{
    /// <summary>
    /// Queues work for Revit's API thread and raises one ExternalEvent that drains the queue.
    /// Work whose token is cancelled before it starts is skipped.
    /// </summary>
    internal sealed class RevitEventExecutor : IRevitExecutor, IExternalEventHandler, IDisposable
    {
        private readonly ConcurrentQueue<Action<UIApplication>> _queue = new ConcurrentQueue<Action<UIApplication>>();
        private readonly ExternalEvent _event;
        private readonly Action<UIApplication> _afterWork;

        public RevitEventExecutor(Action<UIApplication> afterWork)
        {
            _afterWork = afterWork;
            _event = ExternalEvent.Create(this);
        }

        public Task<TResult> RunOnRevitAsync<TResult>(Func<UIApplication, TResult> action, CancellationToken cancellationToken = default)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            // RunContinuationsAsynchronously stops code awaiting the task from running inline on
            // Revit's thread when the result is set.
            var completion = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancelling before the work runs completes the task as cancelled at once. The closure
            // then sees IsCompleted and skips the action.
            var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
            _queue.Enqueue(app =>
            {
                // Once the action is running, cancelling the token no longer completes the task
                // from outside. Only an OperationCanceledException thrown while the token is set
                // ends it as cancelled.
                registration.Dispose();
                if (completion.Task.IsCompleted) return;
                try
                {
                    completion.TrySetResult(action(app));
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    completion.TrySetCanceled(cancellationToken);
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
            });
            // Several raises before Revit services the event are still drained by one Execute,
            // because Execute loops until the queue is empty.
            _event.Raise();
            return completion.Task;
        }

        public void Execute(UIApplication app)
        {
            while (_queue.TryDequeue(out var work))
            {
                // Each closure catches its own exceptions, so one failing action does not stop the
                // loop. The callback runs after skipped items too.
                work(app);
                _afterWork(app);
            }
        }

        public string GetName() => "ZalsaNia MCP tool executor";

        public void Dispose() => _event.Dispose();
    }
}
