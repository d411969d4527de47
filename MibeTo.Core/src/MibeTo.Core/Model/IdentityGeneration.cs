namespace MibeTo.Core.Model;

/// <summary>
/// Never and None are the same value: a column without identity.
/// </summary>
public enum IdentityGeneration
{
    None,
    Always,
    ByDefault,

    /// <summary>Otro nombre de <see cref="None"/>: la columna no es de identidad.</summary>
    Never = None
}
