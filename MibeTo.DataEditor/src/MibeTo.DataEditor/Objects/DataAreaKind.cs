namespace MibeTo.DataEditor.Objects;

/// <summary>
/// The type of value a data area holds.
/// </summary>
public enum DataAreaKind
{
    /// <summary>
    /// *CHAR.
    /// </summary>
    Character,

    /// <summary>
    /// *DEC.
    /// </summary>
    Decimal,

    /// <summary>
    /// *LGL.
    /// </summary>
    Logical,

    /// <summary>
    /// Anything else.
    /// </summary>
    System,
}
