namespace ZenriVel.DotNetShared.Threading;

/// <summary>
/// Work running in the background that a host shows to the user: what it is, its task, its progress
/// and, when it can be cancelled, the source that cancels it.
/// </summary>
public class BackgroundTask(string name, string description, Task task, Progress<BackgroundTaskProgress>? progress, CancellationTokenSource? cancellationTokenSource)
{
    public string Name { get; } = name;
    public string Description { get; } = description;
    public Task Task { get; } = task;
    public Progress<BackgroundTaskProgress>? Progress { get; } = progress;
}

/// <summary>
/// How far a background task is (0-100) and what it is doing now.
/// </summary>
public record BackgroundTaskProgress(double PercentComplete, string Description);

/// <summary>
/// Keeps the background tasks that parts of the program hand over.
/// </summary>
public interface IBackgroundTaskManager
{
    void Add(BackgroundTask task);
}
