namespace MibeTo.Core.Abstractions;

/// <summary>
/// Error de la capa de datos: una sentencia, un mandato CL o una operación rechazada. Los servicios
/// lo capturan para degradar con un mensaje en vez de caerse.
/// </summary>
public class Db2Exception : Exception
{
    /// <summary>
    /// Neither constructor sets VendorCode; a caller with an SQLCODE passes it in an object
    /// initializer.
    /// </summary>
    public Db2Exception(string message)
        : base(message)
    {
    }

    public Db2Exception(string message, Exception? innerException)
        : base(message, innerException)
    {
    }

    /// <summary>Código del proveedor (SQLCODE, p. ej. -204); null si el error no viene de Db2.</summary>
    public int? VendorCode { get; init; }
}
