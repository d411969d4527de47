namespace MibeTo.AppAnalysis.Model;

/// <summary>
/// One analysis of a library: what was asked for, what was achieved and when. It matches the
/// <c>instantanea</c> table of the local repository.
/// </summary>
public sealed record AnalysisSnapshot
{
    public long Id { get; init; }

    public required string Library { get; init; }

    /// <summary>When the collection started: the date the data is as of.</summary>
    public DateTime AsOf { get; init; }

    public SnapshotState State { get; init; }

    public AnalysisScope RequestedScope { get; init; }

    public AnalysisScope CompletedScope { get; init; }

    /// <summary>Release of IBM i the data was read from.</summary>
    public string? Release { get; init; }

    public string? User { get; init; }

    /// <summary>
    /// Whether the snapshot was closed with something collected: a cancelled or failed analysis
    /// keeps what it collected up to that point.
    /// </summary>
    public bool IsUsable => State != SnapshotState.Running && CompletedScope != AnalysisScope.None;
}

/// <summary>
/// Progress of a collection, for the person who waits for it.
/// </summary>
public sealed record AnalysisProgress(AnalysisPhase Phase, string? Detail, int Done, int Total);

/// <summary>
/// An incidence found during the analysis. It matches the <c>problema</c> table.
/// </summary>
public sealed record AnalysisIssue
{
    public IssueKind Kind { get; init; }

    public string? Library { get; init; }

    public string? Object { get; init; }

    public required string Detail { get; init; }
}

/// <summary>
/// The changes between a reference snapshot and a later one of the same library.
/// </summary>
public sealed record SnapshotComparison
{
    /// <summary>The reference snapshot.</summary>
    public required AnalysisSnapshot Before { get; init; }

    public IReadOnlyList<SnapshotChange> Changes { get; init; } = [];

    public bool IsEmpty => Changes.Count == 0;
}

/// <summary>
/// One change between two snapshots.
/// </summary>
public sealed record SnapshotChange
{
    public ChangeKind Kind { get; init; }

    public required string Object { get; init; }

    /// <summary>The format or field that changed, if the change is below the object.</summary>
    public string Detail { get; init; } = string.Empty;

    public string Before { get; init; } = string.Empty;

    public string After { get; init; } = string.Empty;
}
