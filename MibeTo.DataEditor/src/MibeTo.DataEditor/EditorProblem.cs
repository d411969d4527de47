namespace MibeTo.DataEditor;

/// <summary>
/// Why a file cannot be opened for editing at all.
/// </summary>
public enum EditorProblem
{
    /// <summary>
    /// The file has no fields, so there are no rows to show.
    /// </summary>
    NoFields,

    /// <summary>
    /// The file has no field that can be written.
    /// </summary>
    NoWritableFields,
}
