using System.Text.Json.Serialization;

namespace ZenriVel.DotNetShared.Shows;

/// <summary>
/// Sequences started by input triggers. An independent group plays beside everything else; an
/// interruptible one lets a new trigger stop what the group plays.
/// </summary>
public class InteractiveGroup
{
    public List<TriggeredSequences> TriggeredSequences { get; init; } = [];
    public bool LightsOffAtEnd { get; init; } = true;
    public bool Independent { get; init; }
    public bool Interruptible { get; init; }
    public int TotalSequenceCount => TriggeredSequences.Sum(t => t.Sequences.Count);
}

/// <summary>
/// The sequences one trigger starts, one per trigger in turn (round robin).
/// </summary>
public class TriggeredSequences(Trigger trigger, List<string> sequences)
{
    public Trigger Trigger { get; } = trigger;
    public List<string> Sequences { get; } = sequences;

    [JsonIgnore]
    public int RoundRobinIndex { get; private set; }

    public void BumpRoundRobinIndex() => RoundRobinIndex = Sequences.Count == 0 ? 0 : (RoundRobinIndex + 1) % Sequences.Count;
}
