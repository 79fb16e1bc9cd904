/*
 * Lets code outside Revit's API context run work inside it and await the result. Execute(callback)
 * pairs each callback with a completion source, queues the pair and raises the external event.
 * When Revit calls Execute(UIApplication), the queue is drained. Each callback's return value, or
 * its exception message, is wrapped in a TaskResult that completes the caller's task.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using PriteTor.RTBI.Revit.Models;

namespace PriteTor.RTBI.Revit.Addin.Models;

/// <summary>
/// Runs task callbacks inside Revit's API context. Each callback is queued and the external event
/// is raised; Revit then calls <see cref="Execute(UIApplication)"/>, which runs every queued
/// callback and completes its task.
/// </summary>
public class TaskExecutor : IExternalEventHandler
{
    private readonly ConcurrentQueue<(Func<UIApplication, object?> Callback, TaskCompletionSource<ITaskResult> Completion)> queue = new();
    private readonly ExternalEvent externalEvent;

    public TaskExecutor()
    {
        externalEvent = ExternalEvent.Create(this);
    }

    public Task<ITaskResult> Execute(Func<UIApplication, object?> callback)
    {
        var completion = new TaskCompletionSource<ITaskResult>();
        queue.Enqueue((callback, completion));
        externalEvent.Raise();
        return completion.Task;
    }

    /// <summary>
    /// Loops until the queue is empty, so a single handler run serves every callback queued before
    /// it.
    /// </summary>
    public void Execute(UIApplication app)
    {
        while (queue.TryDequeue(out var item))
        {
            TaskResult result;
            try
            {
                result = new TaskResult(true, item.Callback(app), null);
            }
            catch (Exception e)
            {
                // Only the message is kept, and the task completes rather than faults, so callers
                // must check Success.
                result = new TaskResult(false, null, e.Message);
            }

            item.Completion.SetResult(result);
        }
    }

    public string GetName() => "RTBI Task Executor";
}

public class TaskResult : ITaskResult
{
    public TaskResult(bool success, object? result, string? error)
    {
        Success = success;
        Result = result;
        Error = error;
    }

    public bool Success { get; }
    public object? Result { get; }
    public string? Error { get; }
}
