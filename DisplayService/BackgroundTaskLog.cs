using Microsoft.Extensions.Logging;
using ZenriVel.DotNetShared.Threading;

namespace DisplayService;

/// <summary>
/// The start's background-task manager: it logs each task handed over, its progress and how it ended.
/// </summary>
internal sealed class BackgroundTaskLog(ILogger logger) : IBackgroundTaskManager
{
    public void Add(BackgroundTask task)
    {
        logger.LogInformation("{Name}: {Description}", task.Name, task.Description);
        if (task.Progress is not null)
        {
            task.Progress.ProgressChanged += (_, p) => logger.LogInformation("{Name}: {Percent:0}% {Description}", task.Name, p.PercentComplete, p.Description);
        }
        task.Task.ContinueWith(t => logger.Log(t.IsFaulted ? LogLevel.Error : LogLevel.Information, t.Exception, "{Name}: {Status}", task.Name, t.Status));
    }
}
