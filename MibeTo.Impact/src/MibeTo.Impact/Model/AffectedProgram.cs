namespace MibeTo.Impact.Model;

/// <summary>Cómo trata un programa afectado: recompilar, revisar su SQL o (ya roto) nada.</summary>
public enum ProgramAction
{
    /// <summary>El cambio no le afecta: no hay nada que hacer.</summary>
    None,

    /// <summary>La recompilación lo repara.</summary>
    Recompile,

    /// <summary>SQL embebido con columnas afectadas: hay que abrirlo y corregirlo a mano (nunca se ejecuta solo).</summary>
    Review,

    /// <summary>Toca la zona y no se puede recompilar: falta el fuente.</summary>
    CannotRecompile,

    /// <summary>Formato distinto al actual (huella antigua): excluido de la operación.</summary>
    AlreadyBroken,
}

/// <summary>
/// Un programa, <c>*SRVPGM</c> o <c>*MODULE</c> afectado por el cambio: fila de
/// <c>DSPPGMREF</c> unida con fuente, acción y explicación. Si llega al físico a través de un
/// lógico o índice, lo indica <see cref="Through"/>.
/// </summary>
public sealed class AffectedProgram
{
    /// <summary>Programa, <c>*SRVPGM</c> o <c>*MODULE</c> con el uso.</summary>
    public required ProgramReference Reference { get; init; }

    /// <summary>Acción recomendada para este programa.</summary>
    public required ProgramAction Action { get; init; }

    /// <summary>Explicación de la acción recomendada.</summary>
    public required string Explanation { get; init; }

    /// <summary>Localización del fuente (ficha y recompilación). No es <c>null</c>: vacía = <see cref="SourceState.Missing"/>.</summary>
    public SourceLocation Source { get; init; } = SourceLocation.NotFound;

    /// <summary>
    /// Columnas destructivas que usa; vacío si no se puede calcular o no aplica.
    /// </summary>
    public IReadOnlyList<string> UsedBreakingColumns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Lógico o índice por el que se llega al físico; ausente cuando el programa abre el físico
    /// directamente.
    /// </summary>
    public DependentObject? Through { get; init; }

    /// <summary>Nombre calificado <c>LIB/NAME</c> en notación IBM i.</summary>
    public string QualifiedName => Reference.QualifiedName;

    /// <summary>
    /// Texto de la columna Abre: el archivo que usa el programa y, si lo hay, el tipo del lógico
    /// o índice intermedio.
    /// </summary>
    public string OpensText => Through is null
        ? Reference.FileName
        : $"{Reference.FileName} ({Through.KindText.ToLowerInvariant()} con formato)";

    /// <summary>Texto de la columna Acción.</summary>
    public string ActionText => Action switch
    {
        ProgramAction.Recompile => "Recompilar",
        ProgramAction.Review => UsedBreakingColumns.Count > 0
            ? $"Revisar: usa {string.Join(", ", UsedBreakingColumns)}"
            : "Revisar",
        ProgramAction.CannotRecompile => "No se puede recompilar",
        ProgramAction.AlreadyBroken => "Ya roto: huella antigua",
        _ => "Sin acción",
    };

    /// <summary>Clave del pincel de la acción.</summary>
    public string ActionBrushKey => Action switch
    {
        ProgramAction.Recompile => "OrionAmbar",
        ProgramAction.Review => "OrionAzul",
        ProgramAction.CannotRecompile or ProgramAction.AlreadyBroken => "OrionRojo",
        _ => "OrionTextoTenue",
    };
}
