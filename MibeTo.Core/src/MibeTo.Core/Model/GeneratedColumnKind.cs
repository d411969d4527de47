namespace MibeTo.Core.Model;

/// <summary>
/// Tipos de columna generada que distingue MibeTo.
/// </summary>
public enum GeneratedColumnKind
{
    None,
    RowChangeTimestamp,
    Expression,
    DataChangeOperation,
    RowBegin,
    RowEnd,
    /// <summary>
    /// AlwaysExpression shares this group's Expression value, so both names compare equal.
    /// </summary>
    TransactionStartId,

    /// <summary>Otro nombre de <see cref="Expression"/> (GENERATED ALWAYS AS (expresión)).</summary>
    AlwaysExpression = Expression
}
