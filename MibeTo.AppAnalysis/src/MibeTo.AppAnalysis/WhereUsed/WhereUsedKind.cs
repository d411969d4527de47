namespace MibeTo.AppAnalysis.WhereUsed;

/// <summary>
/// Kind of target whose usages are requested.
/// </summary>
public enum WhereUsedKind
{
    /// <summary>
    /// Database field.
    /// </summary>
    Field,

    /// <summary>
    /// Database physical or logical file or any other database object.
    /// </summary>
    Object,

    /// <summary>
    /// Variable of the source code.
    /// </summary>
    Variable,

    /// <summary>
    /// Procedure or callable program.
    /// </summary>
    Procedure,
}
