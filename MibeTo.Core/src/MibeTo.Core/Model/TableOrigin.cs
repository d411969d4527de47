namespace MibeTo.Core.Model;

/// <summary>
/// Origen del modelo: sentencia SQL o fuente DDS.
/// </summary>
public enum TableOrigin
{
    /// <summary>
    /// Unknown is zero, so an unset origin is neither Sql nor Dds.
    /// </summary>
    Unknown,
    Sql,
    Dds
}
