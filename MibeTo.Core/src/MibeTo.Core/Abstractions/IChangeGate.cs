namespace MibeTo.Core.Abstractions;

/// <summary>
/// Decide si el cliente puede aplicar cambios al catálogo. La lectura no pasa por aquí.
/// </summary>
public interface IChangeGate
{
    bool AllowsChanges { get; }

    /// <summary>
    /// Null for the open gate. BlockedChangeGate always returns a non-blank text.
    /// </summary>
    string? BlockedReason { get; }

    /// <summary>Lanza <see cref="Db2ChangesBlockedException"/> si no se permite aún la operación.</summary>
    void Require(string operation);

    /// <summary>
    /// Fuerza la reevaluación de la aceptación, p. ej. tras aceptar en la interfaz. Por defecto no
    /// hace nada (las puertas sin estado no lo necesitan).
    /// </summary>
    void Invalidate() { }
}

/// <summary>
/// Puerta de cambios abierta.
/// </summary>
public sealed class AlwaysAllowChangeGate : IChangeGate
{
    /// <summary>
    /// The gate has no state, so one shared instance serves everyone and Invalidate keeps its empty
    /// default.
    /// </summary>
    public static AlwaysAllowChangeGate Instance { get; } = new();
    public bool AllowsChanges => true;
    public string? BlockedReason => null;
    public void Require(string operation) { }
}

/// <summary>
/// Puerta con un motivo fijo.
/// </summary>
public sealed class BlockedChangeGate : IChangeGate
{
    public BlockedChangeGate(string reason)
    {
        // A blank reason is rejected, so the exception message is never empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        BlockedReason = reason;
    }

    public bool AllowsChanges => false;
    public string BlockedReason { get; }

    public void Require(string operation) => throw new Db2ChangesBlockedException(BlockedReason, operation);
}

public sealed class Db2ChangesBlockedException : Db2Exception
{
    /// <summary>
    /// With operation "DROP" and reason "read only" the message is "DROP: read only". A blank
    /// operation leaves just the reason. Reason is kept separately, without the prefix.
    /// </summary>
    public Db2ChangesBlockedException(string reason, string? operation = null)
        : base(string.IsNullOrWhiteSpace(operation)
            ? reason
            : $"{operation}: {reason}")
    {
        Reason = reason;
        Operation = operation;
    }

    public string Reason { get; }
    public string? Operation { get; }
}
