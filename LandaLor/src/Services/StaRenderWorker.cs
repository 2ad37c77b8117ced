/*
 * Runs caller-supplied work one item at a time on a single background STA thread, which starts on
 * first use, and returns each result as a task. RunAsync wraps the function so its outcome
 * completes a TaskCompletionSource, then adds the wrapper to the shared queue. The worker thread
 * takes items in the order they were added and runs them. After each item it lets its own
 * dispatcher process pending work.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace LandaLor.Services;

/// <summary>
/// Serialized STA background worker for heavy UI/capture work (accepts blocking sync work).
/// </summary>
public static class StaRenderWorker
{
    private static readonly BlockingCollection<Action> Queue = new();
    private static readonly object StartLock = new();
    private static Thread? _workerThread;

    private static void EnsureStarted()
    {
        // This check skips the lock once the thread is running. It is repeated inside the lock so
        // that two first callers cannot both start a thread.
        if (_workerThread is { IsAlive: true })
        {
            return;
        }

        lock (StartLock)
        {
            if (_workerThread is { IsAlive: true })
            {
                return;
            }

            _workerThread = new Thread(() =>
            {
                var dispatcher = Dispatcher.CurrentDispatcher;
                // Blocks while the queue is empty, so the thread stays alive and idle between
                // jobs.
                foreach (var action in Queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch
                    {
                        // Individual tasks own their completion/exception behavior.
                    }

                    try
                    {
                        // On its own thread, Invoke at Background priority pumps the dispatcher
                        // until this empty operation runs. Pending higher-priority operations,
                        // such as layout or rendering queued by the last item, run first.
                        dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                    catch
                    {
                        // Never block STA rendering if the UI pump hiccups.
                    }
                }
            })
            {
                IsBackground = true,
                Name = "TelmeLinStaRenderWorker"
            };
            _workerThread.SetApartmentState(ApartmentState.STA);
            _workerThread.Start();
        }
    }

    public static Task<T> RunAsync<T>(Func<T> work)
    {
        EnsureStarted();
        // Continuations of awaiting callers then run elsewhere instead of inside SetResult on the
        // worker, where they would hold up the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Queue.Add(() =>
        {
            try
            {
                tcs.SetResult(work());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }
}
