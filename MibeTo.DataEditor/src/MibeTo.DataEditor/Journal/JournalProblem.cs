namespace MibeTo.DataEditor.Journal;

/// <summary>
/// Why a file's changes cannot be followed.
/// </summary>
public enum JournalProblem
{
    /// <summary>
    /// The file is not journaled, so its changes are not recorded.
    /// </summary>
    NotJournaled,

    /// <summary>
    /// The file is journaled but the journal it is journaled to is not known.
    /// </summary>
    JournalUnknown,

    /// <summary>
    /// The layout of the journal entry is not known, so its fields cannot be cut out.
    /// </summary>
    LayoutUnknown,
}
