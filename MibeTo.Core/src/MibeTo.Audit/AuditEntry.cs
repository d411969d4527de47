namespace MibeTo.Audit;

/// <summary>Qué anota una entrada de la bitácora.</summary>
public enum AuditEntryKind
{
    /// <summary>Empieza un lote de cambios.</summary>
    BatchStarted,
    /// <summary>
    /// Insert, Update and Delete each record one changed record. Before is empty for an insert and
    /// After is empty for a delete.
    /// </summary>
    Insert,
    Update,
    Delete,

    /// <summary>El lote se confirmó.</summary>
    Commit,

    /// <summary>El lote se deshizo.</summary>
    Rollback,

    /// <summary>El lote falló.</summary>
    Failure,

    /// <summary>Una consulta de datos (solo si el perfil pide anotarlas).</summary>
    Query
}

/// <summary>Cómo terminó lo anotado.</summary>
public enum AuditOutcome
{
    Info,
    Success,
    Failure,
    Cancelled
}

/// <summary>
/// Una anotación de la bitácora de auditoría: quién, dónde, qué sentencia y la imagen del registro
/// antes y después. La bitácora la numera (<see cref="Sequence"/>) y la encadena con la anterior
/// por <see cref="Hash"/> al guardarla.
/// </summary>
public sealed record AuditEntry
{
    /// <summary>Número de orden en la bitácora; 0 mientras no se ha guardado.</summary>
    public long Sequence { get; init; }

    /// <summary>
    /// Draft sets this to local time with its offset when the entry is built, not when it is saved.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; }

    public AuditEntryKind Kind { get; init; }

    /// <summary>Lote al que pertenece la anotación.</summary>
    public string BatchId { get; init; } = string.Empty;

    /// <summary>Usuario del equipo.</summary>
    public string LocalUser { get; init; } = string.Empty;

    /// <summary>Perfil de usuario del IBM i.</summary>
    public string IbmiUser { get; init; } = string.Empty;

    /// <summary>Sistema IBM i.</summary>
    public string System { get; init; } = string.Empty;

    /// <summary>
    /// Copied from AuditContext, so every entry of a session carries the same value.
    /// </summary>
    public bool IsProduction { get; init; }

    public string? Library { get; init; }

    public string? File { get; init; }

    /// <summary>
    /// QualifiedName uses the parts that are set. Library "LIB", File "F" and no member give
    /// "LIB/F". No library, File "F" and Member "M" give "F(M)".
    /// </summary>
    public string? Member { get; init; }

    /// <summary>Clave legible del registro afectado.</summary>
    public string? RecordKey { get; init; }

    /// <summary>Número relativo de registro, si se conoce.</summary>
    public long? Rrn { get; init; }

    /// <summary>Sentencia ejecutada.</summary>
    public string? Statement { get; init; }

    /// <summary>Parámetros de la sentencia, ya en texto.</summary>
    public IReadOnlyList<string> Parameters { get; init; } = [];

    /// <summary>Imagen anterior del registro por campo; vacía en una inserción.</summary>
    public IReadOnlyDictionary<string, string?> Before { get; init; } = new Dictionary<string, string?>(StringComparer.Ordinal);

    /// <summary>Imagen posterior del registro por campo; vacía en un borrado.</summary>
    public IReadOnlyDictionary<string, string?> After { get; init; } = new Dictionary<string, string?>(StringComparer.Ordinal);

    /// <summary>
    /// Paired with Kind. A failed batch can be recorded both as a Failure kind and with a Failure
    /// outcome.
    /// </summary>
    public AuditOutcome Outcome { get; init; }

    /// <summary>Resultado para el usuario.</summary>
    public string? Result { get; init; }

    /// <summary>Hash de la anotación encadenado con el de la anterior.</summary>
    public string Hash { get; init; } = string.Empty;

    /// <summary><c>BIBLIOTECA/ARCHIVO(MIEMBRO)</c>, con lo que se conozca.</summary>
    public string QualifiedName =>
        (string.IsNullOrEmpty(Library) ? string.Empty : Library + "/")
        + (File ?? string.Empty)
        + (string.IsNullOrEmpty(Member) ? string.Empty : "(" + Member + ")");
}
