namespace MibeTo.Audit;

/// <summary>
/// Bitácora de auditoría local: cada cambio aplicado en el IBM i queda anotado, y las anotaciones
/// se encadenan por hashes para que se note si alguien cambia o quita una.
/// </summary>
public interface IAuditLog
{
    /// <summary>Añade la anotación al final de la bitácora (le pone número y hash).</summary>
    Task AppendAsync(AuditEntry entry, CancellationToken cancellationToken = default);
}
