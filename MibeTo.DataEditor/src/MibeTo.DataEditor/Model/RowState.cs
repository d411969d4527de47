namespace MibeTo.DataEditor.Model;

/// <summary>
/// Whether a row differs from the table and how a commit must treat it.
/// </summary>
public enum RowState
{
    /// <summary>
    /// Matches the loaded value, so a commit writes nothing for it.
    /// </summary>
    Unchanged,

    /// <summary>
    /// Added by this editing session and not yet written. Commits as an INSERT.
    /// </summary>
    New,

    /// <summary>
    /// Changed relative to the loaded value. Commits as an UPDATE.
    /// </summary>
    Modified,

    /// <summary>
    /// Marked for removal. Commits as a DELETE.
    /// </summary>
    Deleted,
}
