namespace SydeTor.Agent.Business;

/// <summary>What a tool effect targets: the work's source, or otherwise its partition.</summary>
public enum OperatorWorkTargetKind
{
    Partition,
    Source,
}
