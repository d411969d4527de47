namespace MibeTo.Impact.Model;

/// <summary>
/// Un archivo lógico, vista SQL o índice afectado por el cambio de formato. Declarado a mano
/// como clase porque el grid edita <see cref="NewLevelId"/> en línea.
/// </summary>
public sealed class DependentObject
{
    /// <summary>
    /// Library and Name are joined as LIB/NAME in QualifiedName without trimming or changing case.
    /// </summary>
    public required string Library { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Drives KindText; any value outside LogicalFile, Index and Table shows as "Vista".
    /// </summary>
    public required DependentKind Kind { get; init; }

    /// <summary>Formato nativo del dependiente.</summary>
    public string? Format { get; init; }

    /// <summary>Levelcheck compilado en el dependiente (token actual contra el físico).</summary>
    public string? LevelId { get; init; }

    /// <summary>
    /// Levelcheck objetivo calculado por el simulador tras el cambio: vacío hasta simular y si
    /// el dependiente no se ve afectado. Se puede corregir en el grid antes de ejecutar.
    /// </summary>
    public string? NewLevelId { get; set; }

    /// <summary>¿Comparte formato con el físico modificado?</summary>
    public bool SharesFormat { get; init; }

    /// <summary>Motivo por el que se considera que comparte (o no) formato con el físico.</summary>
    public string? SharesFormatReason { get; init; }

    /// <summary>Registros del objeto; 0 en vistas e índices.</summary>
    public long RecordCount { get; set; }

    /// <summary>Nombre calificado <c>LIB/NAME</c> en notación IBM i.</summary>
    public string QualifiedName => $"{Library}/{Name}";

    /// <summary>Texto del tipo de objeto para el grid.</summary>
    public string KindText => Kind switch
    {
        DependentKind.LogicalFile => "Lógico",
        DependentKind.Index => "Índice",
        DependentKind.Table => "Tabla",
        _ => "Vista"
    };

    /// <summary>
    /// ¿Altera el formato del levelcheck que da su registro? Compara el
    /// <see cref="NewLevelId"/> simulado con el <see cref="LevelId"/> compilado de forma
    /// insensible a mayúsculas. En vacío no alteran.
    /// </summary>
    public bool FormatChanges =>
        SharesFormat
        && !string.IsNullOrEmpty(NewLevelId)
        && !string.Equals(NewLevelId, LevelId, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Tipo de objeto dependiente del archivo físico.</summary>
public enum DependentKind
{
    /// <summary>
    /// Logical further down shares this value, so the two names compare equal and both display as
    /// "Lógico".
    /// </summary>
    LogicalFile,
    Index,
    /// <summary>
    /// Has no case of its own in KindText; it takes the default branch.
    /// </summary>
    View,

    /// <summary>Un físico que depende del archivo (DSPDBR lo da y no es un lógico).</summary>
    Table,

    /// <summary>Otro nombre de <see cref="LogicalFile"/>.</summary>
    Logical = LogicalFile
}
