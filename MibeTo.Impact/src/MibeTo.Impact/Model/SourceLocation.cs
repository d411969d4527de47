namespace MibeTo.Impact.Model;

/// <summary>
/// Estado de la localización del fuente de un programa/módulo.
/// </summary>
public enum SourceState
{
    /// <summary>Localizado por huella exacta; se recompila igual que se desplegó.</summary>
    Exact,

    /// <summary>Localizado, pero el fuente ha cambiado: la recompilación sale distinta.</summary>
    Modified,

    /// <summary>Varios repositorios con la misma huella: se pregunta de cuál recompilar.</summary>
    Candidates,

    /// <summary>No se localiza el fuente.</summary>
    Missing
}

/// <summary>
/// Resultado de localizar un fuente. Con varios candidatos <see cref="Library"/>,
/// <see cref="File"/> y <see cref="Member"/> quedan a null hasta elegir.
/// </summary>
public sealed record SourceLocation(
    string? Library,
    string? File,
    string? Member,
    SourceState State,
    DateTime? MemberChanged = null,
    DateTime? CompiledFrom = null,
    IReadOnlyList<string>? Candidates = null)
{
    /// <summary>Sin localizar.</summary>
    public static SourceLocation NotFound { get; } =
        new(null, null, null, SourceState.Missing);

    /// <summary>Se puede pulsar el botón Recompilar (hay miembro localizado).</summary>
    public bool CanRecompile => State is SourceState.Exact or SourceState.Modified;

    /// <summary>Texto para la columna Fuente: BIBLIOTECA/ARCHIVO(MIEMBRO) o "(sin fuente)".</summary>
    public string Display =>
        Library is not null && File is not null && Member is not null
            ? $"{Library}/{File}({Member})"
            : "(sin fuente)";

    /// <summary>Texto del estado para el grid.</summary>
    public string StateText => State switch
    {
        SourceState.Exact => "Exacto",
        SourceState.Modified => "Modificado",
        SourceState.Candidates => "Candidatos",
        _ => "Sin fuente",
    };

    /// <summary>Clave del pincel del estado.</summary>
    public string StateBrushKey => State switch
    {
        SourceState.Exact => "OrionVerde",
        SourceState.Modified => "OrionAmbar",
        SourceState.Candidates => "OrionAzul",
        _ => "OrionRojo",
    };
}
