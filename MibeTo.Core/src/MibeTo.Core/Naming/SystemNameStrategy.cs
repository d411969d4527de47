namespace MibeTo.Core.Naming;

/// <summary>
/// Db2Compatible is the zero value, so it is the default strategy.
/// </summary>
public enum SystemNameStrategy
{
    /// <summary>Genera un identificador compatible con DB2.</summary>
    Db2Compatible,

    /// <summary>Genera un identificador legible.</summary>
    Readable,

    /// <summary>Trunca el nombre lógico.</summary>
    Truncate
}
