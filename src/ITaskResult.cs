namespace PriteTor.RTBI.Revit.Models;

/// <summary>
/// The outcome of a task: its result when it succeeded, or the error message when it failed.
/// </summary>
public interface ITaskResult
{
    bool Success { get; }
    object? Result { get; }
    string? Error { get; }
}
