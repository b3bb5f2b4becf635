/*
 * QueueTask appends each task to a shared linked list and starts a thread-pool worker only while
 * fewer workers than the limit are queued or draining. Each worker takes tasks from the front
 * until the list is empty, then lowers the count. The list, the count and the disposed flag change
 * only under the list's own lock.
 */
namespace ZenriVel.DotNetShared.Threading;

/// <summary>
/// Runs queued tasks in order on thread-pool threads, at most <c>maxDegreeOfParallelism</c> at a time.
/// After <see cref="Dispose"/> no task can be queued; tasks already queued still run, so whoever awaits
/// them is not left waiting.
/// </summary>
public sealed class LimitedConcurrencyTaskScheduler : TaskScheduler, IDisposable
{
    /// <summary>
    /// Set only while a thread runs ProcessTasks, so TryExecuteTaskInline can tell this scheduler's
    /// threads from any other.
    /// </summary>
    [ThreadStatic]
    private static bool currentThreadIsProcessingItems;

    private readonly LinkedList<Task> tasks = new();
    private readonly int maxDegreeOfParallelism;
    /// <summary>
    /// Example with a limit of 1: while one worker drains, the count is 1, so a new QueueTask only
    /// appends and that worker picks the task up.
    /// </summary>
    private int delegatesQueuedOrRunning;
    private bool isDisposed;

    public LimitedConcurrencyTaskScheduler(int maxDegreeOfParallelism)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDegreeOfParallelism, 1);
        this.maxDegreeOfParallelism = maxDegreeOfParallelism;
    }

    public override int MaximumConcurrencyLevel => maxDegreeOfParallelism;

    protected override void QueueTask(Task task)
    {
        lock (tasks)
        {
            ObjectDisposedException.ThrowIf(isDisposed, this);
            tasks.AddLast(task);
            if (delegatesQueuedOrRunning < maxDegreeOfParallelism)
            {
                ++delegatesQueuedOrRunning;
                ThreadPool.UnsafeQueueUserWorkItem(_ => ProcessTasks(), null);
            }
        }
    }

    private void ProcessTasks()
    {
        currentThreadIsProcessingItems = true;
        try
        {
            while (true)
            {
                Task item;
                lock (tasks)
                {
                    if (tasks.Count == 0)
                    {
                        // Lowered in the same lock that QueueTask checks, so a task added at this
                        // moment is either found here or starts a new worker.
                        --delegatesQueuedOrRunning;
                        break;
                    }

                    item = tasks.First!.Value;
                    tasks.RemoveFirst();
                }

                TryExecuteTask(item);
            }
        }
        finally
        {
            currentThreadIsProcessingItems = false;
        }
    }

    /// <summary>
    /// Inline only on a thread of this scheduler, so the limit holds.
    /// </summary>
    protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
    {
        if (!currentThreadIsProcessingItems)
        {
            return false;
        }

        // A task still in the list is run inline only if it could be removed first, so no worker
        // takes it as well.
        if (taskWasPreviouslyQueued && !TryDequeue(task))
        {
            return false;
        }

        return TryExecuteTask(task);
    }

    protected override bool TryDequeue(Task task)
    {
        lock (tasks)
        {
            return tasks.Remove(task);
        }
    }

    protected override IEnumerable<Task>? GetScheduledTasks()
    {
        lock (tasks)
        {
            return tasks.ToArray();
        }
    }

    public void Dispose()
    {
        lock (tasks)
        {
            isDisposed = true;
        }
    }
}
