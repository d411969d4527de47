namespace MibeTo.DataEditor.Journal;

/// <summary>
/// What a journal entry says happened.
/// </summary>
public enum JournalEntryType
{
    /// <summary>
    /// A row was removed.
    /// </summary>
    Delete,

    /// <summary>
    /// A row was added.
    /// </summary>
    Insert,

    /// <summary>
    /// The row as it was before the change.
    /// </summary>
    UpdateBefore,

    /// <summary>
    /// The row as it is after the change.
    /// </summary>
    UpdateAfter,

    /// <summary>
    /// Any other kind of entry.
    /// </summary>
    Other,
}
