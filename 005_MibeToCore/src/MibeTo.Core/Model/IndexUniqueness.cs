namespace MibeTo.Core.Model;

/// <summary>
/// Unicidad de un índice.
/// </summary>
public enum IndexUniqueness
{
    NonUnique,
    Unique,
    UniqueWhereNotNull
}
