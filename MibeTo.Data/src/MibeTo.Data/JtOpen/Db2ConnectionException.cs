using MibeTo.Core.Abstractions;

namespace MibeTo.Data.JtOpen;

/// <summary>
/// Una conexión que no se pudo abrir, con su causa ya clasificada para que el
/// asistente dé una sugerencia en lugar del mensaje en bruto del driver.
/// </summary>
public sealed class Db2ConnectionException : Db2Exception
{
    /// <summary>
    /// The message is expected to be user-facing text already. Reason is fixed at construction.
    /// </summary>
    public Db2ConnectionException(Db2ConnectionFailureReason reason, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Reason = reason;
    }

    public Db2ConnectionFailureReason Reason { get; }
}
