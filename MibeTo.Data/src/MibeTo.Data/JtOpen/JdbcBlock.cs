using MibeTo.Core.Abstractions;

namespace MibeTo.Data.JtOpen;

/// <summary>
/// Ejecuta las llamadas bloqueantes del driver JDBC fuera del hilo de quien
/// llama y convierte sus <c>SQLException</c> en <see cref="Db2Exception"/>
/// con el SQLCODE como código del proveedor.
/// </summary>
internal static class JdbcBlock
{
    public static Task RunAsync(Action action, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        // This routes through the generic overload so that both share the SQLException
        // translation.
        return RunAsync<object?>(() =>
        {
            action();
            return null;
        }, ct);
    }

    public static async Task<T> RunAsync<T>(Func<T> call, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(call);
        // An already-cancelled token throws before any work is queued. Task.Run only checks the
        // token before start, so a call already running is not interrupted.
        ct.ThrowIfCancellationRequested();
        try
        {
            return await Task.Run(call, ct).ConfigureAwait(false);
        }
        catch (java.sql.SQLException ex)
        {
            // Only SQLException is translated; any other exception propagates unchanged.
            throw ToDb2Exception(ex);
        }
    }

    /// <summary>El error del driver, con los mensajes encadenados detrás del primero.</summary>
    public static Db2Exception ToDb2Exception(java.sql.SQLException ex)
    {
        // If getMessage is null, the .NET Message is used. Chained messages are joined with single
        // spaces, for example "A B C".
        var message = ex.getMessage() ?? ex.Message;
        for (var next = ex.getNextException(); next is not null; next = next.getNextException())
            message += " " + next.getMessage();
        return new Db2Exception(message, ex) { VendorCode = ex.getErrorCode() };
    }
}
