namespace MibeTo.Core.Model;

/// <summary>
/// Ascending is the zero value, so an unset key order is ascending.
/// </summary>
public enum KeyOrder
{
    Ascending,
    Descending,

    /// <summary>Otro nombre de <see cref="Descending"/>.</summary>
    Desc = Descending
}
