namespace MibeTo.Core.Model;

/// <summary>
/// Unicidad de un índice.
/// </summary>
public enum IndexUniqueness
{
    NonUnique,
    Unique,
    /// <summary>
    /// UniqueNotNull is the same value, and Unique and ExplicitUnique also compare equal.
    /// </summary>
    UniqueWhereNotNull,

    /// <summary>Otro nombre de <see cref="UniqueWhereNotNull"/>.</summary>
    UniqueNotNull = UniqueWhereNotNull,

    /// <summary>Otro nombre de <see cref="Unique"/>: clave única declarada (UNIQUE en DDS o SQL).</summary>
    ExplicitUnique = Unique
}
