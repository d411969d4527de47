namespace MibeTo.Audit;

/// <summary>
/// Quién y dónde: lo que comparten todas las anotaciones de una sesión. Da el borrador de cada
/// anotación con la fecha y esos datos ya puestos.
/// </summary>
public sealed record AuditContext(string LocalUser, string IbmiUser, string System, bool IsProduction)
{
    /// <summary>Borrador de una anotación del lote <paramref name="batchId"/>, con la hora actual.</summary>
    public AuditEntry Draft(AuditEntryKind kind, string batchId) => new()
    {
        Timestamp = DateTimeOffset.Now,
        Kind = kind,
        BatchId = batchId,
        LocalUser = LocalUser,
        IbmiUser = IbmiUser,
        System = System,
        IsProduction = IsProduction,
    };
}
