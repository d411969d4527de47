using MibeTo.DataEditor.Model;
using MibeTo.DataEditor.Sql;

namespace MibeTo.Catalog;

/// <summary>One page of a table's rows.</summary>
public sealed record RecordPage(
    IReadOnlyList<EditableRow> Rows,
    long Offset,
    bool HasMore,
    TimeSpan Elapsed);

/// <summary>The first failed statement of an apply.</summary>
public sealed record ApplyFailure(
    RecordStatement Statement,
    EditableRow Row,
    string Message,
    bool IsConflict);

/// <summary>
/// Whether an apply landed. Ok is true when there is no failure.
/// </summary>
public sealed record ApplyOutcome(int Applied, ApplyFailure? Failure, bool RolledBack, bool PendingCommit)
{
    /// <summary>
    /// Only Failure is checked, so an outcome still marked PendingCommit or RolledBack reports Ok
    /// whenever Failure is null.
    /// </summary>
    public bool Ok => Failure is null;
}
