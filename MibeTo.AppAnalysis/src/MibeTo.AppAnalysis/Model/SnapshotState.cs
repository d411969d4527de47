namespace MibeTo.AppAnalysis.Model;

/// <summary>
/// State of an analysis snapshot.
/// </summary>
public enum SnapshotState
{
    Running,
    Completed,
    Cancelled,
    Failed,
    Complete = Completed,
}
