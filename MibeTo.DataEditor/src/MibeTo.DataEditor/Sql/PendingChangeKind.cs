namespace MibeTo.DataEditor.Sql;

/// <summary>
/// The kind of change a commit would make to the file.
/// </summary>
public enum PendingChangeKind
{
    /// <summary>
    /// Adds a row.
    /// </summary>
    Insert,

    /// <summary>
    /// Changes an existing row.
    /// </summary>
    Update,

    /// <summary>
    /// Removes a row.
    /// </summary>
    Delete,
}
