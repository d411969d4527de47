using System.Globalization;

namespace MibeTo.Compare;

// ============================================================
// RESULTADO DE COMPARAR DOS ARCHIVOS FÍSICOS (PF-DTA)
//
// Lo produce PhysicalFileComparer: diferencias del archivo, de
// la llave y de los campos, con su gravedad y los textos para
// mostrarlas.
// ============================================================

/// <summary>
/// Dos propiedades del mismo archivo que difieren.
/// </summary>
public sealed record FileDifference(
    string Property,
    string? SourceValue,
    string? TargetValue,
    DifferenceSeverity Severity)
{
    /// <summary>El valor del origen; em dash si falta.</summary>
    public string SourceText => SourceValue ?? "—";

    /// <summary>El valor del destino; em dash si falta.</summary>
    public string TargetText => TargetValue ?? "—";

    /// <summary>
    /// None and any unlisted value show as "—".
    /// </summary>
    public string SeverityText => Severity switch
    {
        DifferenceSeverity.Critical => "Crítica",
        DifferenceSeverity.Warning => "Advertencia",
        DifferenceSeverity.Info => "Informativa",
        _ => "—"
    };

    /// <summary>
    /// Unlike in FieldComparison, the fallback here is the faint text brush, not green.
    /// </summary>
    public string SeverityBrushKey => Severity switch
    {
        DifferenceSeverity.Critical => "OrionRojo",
        DifferenceSeverity.Warning => "OrionAmbar",
        DifferenceSeverity.Info => "OrionAzul",
        _ => "OrionTextoTenue"
    };
}

/// <summary>
/// Estado de un campo al comparar dos archivos.
/// </summary>
public enum FieldComparisonStatus
{
    /// <summary>Existe en los dos archivos y su definición coincide.</summary>
    Equal,

    /// <summary>Existe en los dos archivos pero su definición difiere.</summary>
    Different,

    /// <summary>Solo existe en el origen.</summary>
    OnlyInSource,

    /// <summary>Solo existe en el destino.</summary>
    OnlyInTarget
}

/// <summary>
/// Un campo de los archivos comparados.
/// </summary>
public sealed class FieldComparison
{
    /// <summary>Nombre del campo.</summary>
    public required string Name { get; init; }

    /// <summary>El estado del campo: igual, diferente, solo en el origen o solo en el destino.</summary>
    public required FieldComparisonStatus Status { get; init; }

    /// <summary>
    /// Descripción de la definición en el origen; <c>null</c> si el campo no
    /// existe allí.
    /// </summary>
    public string? SourceDefinition { get; init; }

    /// <summary>
    /// Descripción de la definición en el destino; <c>null</c> si el campo no
    /// existe allí.
    /// </summary>
    public string? TargetDefinition { get; init; }

    /// <summary>
    /// Posición ordinal del campo en el origen; <c>null</c> si el campo no existe allí.
    /// </summary>
    public int? SourceOrdinal { get; init; }

    /// <summary>
    /// Posición ordinal del campo en el destino; <c>null</c> si el campo no existe allí.
    /// </summary>
    public int? TargetOrdinal { get; init; }

    // --------------------------------------------------------
    // DIFERENCIAS PROPIAS DEL CAMPO
    // --------------------------------------------------------

    /// <summary>
    /// Lista de diferencias atributo por atributo; vacía para campos <see cref="FieldComparisonStatus.Equal"/>
    /// o campos que solo existen en un lado.
    /// </summary>
    public List<FileDifference> Differences { get; init; } = [];

    /// <summary>
    /// La gravedad máxima de este campo entre sus diferencias; <see cref="DifferenceSeverity.None"/>
    /// si no tiene diferencias, o <see cref="DifferenceSeverity.Critical"/> cuando el campo
    /// solo existe en un lado.
    /// </summary>
    public DifferenceSeverity Severity
    {
        get
        {
            // A field present on one side only has no entries in Differences, yet it is always
            // Critical.
            if (Status is FieldComparisonStatus.OnlyInSource or FieldComparisonStatus.OnlyInTarget)
                return DifferenceSeverity.Critical;
            // The empty check is needed because Max throws on an empty sequence. Max picks the
            // gravest severity only if Critical is the highest enum value.
            return Differences.Count == 0 ? DifferenceSeverity.None : Differences.Max(d => d.Severity);
        }
    }

    /// <summary>
    /// Estado del campo en términos del usuario; para <see cref="FieldComparisonStatus.Different"/> incluye
    /// cuántas diferencias se encontraron — "Diferente (3)" en lugar de solo "Diferente".
    /// </summary>
    public string StatusText => Status switch
    {
        FieldComparisonStatus.Equal => "Igual",
        FieldComparisonStatus.Different => $"Diferente ({Differences.Count})",
        FieldComparisonStatus.OnlyInSource => "Solo en origen",
        FieldComparisonStatus.OnlyInTarget => "Solo en destino",
        _ => Status.ToString()
    };

    /// <summary>
    /// Texto de <see cref="Severity"/>; <c>—</c> si el campo no tiene diferencias.
    /// </summary>
    public string SeverityText => Severity switch
    {
        DifferenceSeverity.Critical => "Crítica",
        DifferenceSeverity.Warning => "Advertencia",
        DifferenceSeverity.Info => "Informativa",
        _ => "—"
    };

    /// <summary>
    /// Llave del recurso del pincel para <see cref="SeverityText"/>; verde cuando el
    /// campo no tiene diferencias.
    /// </summary>
    public string SeverityBrushKey => Severity switch
    {
        DifferenceSeverity.Critical => "OrionRojo",
        DifferenceSeverity.Warning => "OrionAmbar",
        DifferenceSeverity.Info => "OrionAzul",
        _ => "OrionVerde"
    };

    /// <summary>
    /// Resumen del campo: los nombres de las diferencias separados con " · ", o el
    /// estado (<see cref="StatusText"/>) si no hay diferencias y el campo no es igual.
    /// "—" si el campo es igual.
    /// </summary>
    public string DifferenceSummary => Differences.Count > 0
        ? string.Join(" · ", Differences.Select(d => d.Property))
        : Status is FieldComparisonStatus.Equal ? "—" : StatusText;

    /// <summary>
    /// <c>true</c> para todos los campos que no sean <see cref="FieldComparisonStatus.Equal"/>.
    /// </summary>
    public bool IsDifferent => Status is not FieldComparisonStatus.Equal;
}

public sealed class PhysicalFileComparisonResult
{
    // --------------------------------------------------------
    // IDENTIFICACIÓN
    // --------------------------------------------------------
    public required string SystemName { get; init; }
    /// <summary>
    /// SystemName and UserName are empty when the caller passes none to Compare.
    /// </summary>
    public required string UserName { get; init; }
    /// <summary>
    /// Set to local time when the result is built. SuggestedReportName takes its timestamp from
    /// this value.
    /// </summary>
    public DateTimeOffset ComparedAt { get; init; } = DateTimeOffset.Now;

    public required string SourceLibrary { get; init; }
    public required string TargetLibrary { get; init; }
    public required string SourceFile { get; init; }
    public required string TargetFile { get; init; }

    // --------------------------------------------------------
    // NIVEL DE FORMATO
    // --------------------------------------------------------
    public string? SourceLevelId { get; init; }
    public string? TargetLevelId { get; init; }

    /// <summary>
    /// True si el origen tiene nivel de formato y coincide con el del destino.
    /// </summary>
    public bool LevelIdMatches =>
        SourceLevelId is not null
        && string.Equals(SourceLevelId, TargetLevelId, StringComparison.Ordinal);

    /// <summary>Texto legible del nivel de formato.</summary>
    public string LevelIdText
    {
        get
        {
            // A missing level on either side is checked before the match, so a null target shows
            // "No disponible" rather than "Distinto".
            if (SourceLevelId is null || TargetLevelId is null) return "No disponible";
            return LevelIdMatches
                ? $"Igual ({SourceLevelId})"
                : $"Distinto ({SourceLevelId} ≠ {TargetLevelId})";
        }
    }

    // --------------------------------------------------------
    // DIFERENCIAS
    // --------------------------------------------------------
    public List<FileDifference> FileDifferences { get; init; } = [];
    public List<FileDifference> KeyDifferences { get; init; } = [];
    public List<FieldComparison> Fields { get; init; } = [];

    /// <summary>Definición de llave del origen, en orden posicional.</summary>
    public List<string> SourceKeyFields { get; init; } = [];

    /// <summary>Definición de llave del destino, en orden posicional.</summary>
    public List<string> TargetKeyFields { get; init; } = [];

    /// <summary>
    /// One-sided fields add nothing here because their Differences are empty. CountOf adds them
    /// back for Critical.
    /// </summary>
    public IEnumerable<FileDifference> AllDifferences =>
        FileDifferences.Concat(KeyDifferences).Concat(Fields.SelectMany(f => f.Differences));

    /// <summary>
    /// Each one-sided field counts as one critical difference. For example, two critical attribute
    /// differences plus one field only in the target give a CriticalCount of 3.
    /// </summary>
    public int CountOf(DifferenceSeverity severity) =>
        AllDifferences.Count(d => d.Severity == severity)
        + (severity == DifferenceSeverity.Critical
            ? Fields.Count(f => f.Status is FieldComparisonStatus.OnlyInSource or FieldComparisonStatus.OnlyInTarget)
            : 0);

    /// <summary>
    /// These three counts drive AreIdentical and Summary. A difference with severity None, if
    /// present, is not counted in any of them.
    /// </summary>
    public int CriticalCount => CountOf(DifferenceSeverity.Critical);
    public int WarningCount => CountOf(DifferenceSeverity.Warning);
    public int InfoCount => CountOf(DifferenceSeverity.Info);

    /// <summary>True si no quedó una sola diferencia.</summary>
    public bool AreIdentical =>
        CriticalCount == 0 && WarningCount == 0 && InfoCount == 0;

    /// <summary>Resumen textual para el título del reporte.</summary>
    public string Summary => AreIdentical
        ? "Los dos archivos son idénticos."
        : $"{CriticalCount} crítica(s), {WarningCount} advertencia(s), {InfoCount} informativa(s).";

    // --------------------------------------------------------
    // VISUALIZACIÓN
    // --------------------------------------------------------

    /// <summary>Identificador del origen, en formato BIBLIOTECA/ARCHIVO.</summary>
    public string SourceQualified => $"{SourceLibrary}/{SourceFile}";

    /// <summary>Identificador del destino, en formato BIBLIOTECA/ARCHIVO.</summary>
    public string TargetQualified => $"{TargetLibrary}/{TargetFile}";

    /// <summary>
    /// The format is COMPARA_file_sourcelib_vs_targetlib_yyyyMMdd_HHmm. It uses only the source
    /// file name and the time to the minute, so two comparisons of the same source and libraries
    /// within one minute get the same name. InvariantCulture keeps the digits and the calendar
    /// fixed.
    /// </summary>
    public string SuggestedReportName =>
        $"COMPARA_{SourceFile}_{SourceLibrary}_vs_{TargetLibrary}_{ComparedAt.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture)}";
}
