namespace MibeTo.DataEditor.Sql;

/// <summary>
/// Comparison a filter row applies to its column.
/// </summary>
public enum FilterOperator
{
    Equals,

    NotEquals,

    Greater,

    GreaterOrEqual,

    Less,

    LessOrEqual,

    /// <summary>
    /// Substring search.
    /// </summary>
    Contains,

    /// <summary>
    /// Prefix search.
    /// </summary>
    StartsWith,

    /// <summary>
    /// Suffix search.
    /// </summary>
    EndsWith,

    /// <summary>
    /// Matches a null column.
    /// </summary>
    IsNull,

    IsNotNull,

    /// <summary>
    /// Range comparison between two bounds.
    /// </summary>
    Between,
}
