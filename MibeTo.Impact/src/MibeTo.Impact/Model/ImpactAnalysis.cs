using System.Globalization;

namespace MibeTo.Impact.Model;

/// <summary>
/// Resultado completo de analizar el impacto de un cambio de tabla: qué pasa con cada
/// programa y objeto dependiente y qué hay que hacer en cada caso.
/// </summary>
public sealed class ImpactAnalysis
{
    /// <summary>Petición con la que se analizó.</summary>
    public required ImpactRequest Request { get; init; }

    /// <summary>Sistema del que se obtuvieron los datos.</summary>
    public string SystemName { get; init; } = string.Empty;

    /// <summary>Usuario bajo el que se conectó.</summary>
    public string UserName { get; init; } = string.Empty;

    /// <summary>Formato de registro actual de la tabla, si se pudo leer.</summary>
    public RecordFormatInfo? Format { get; init; }

    /// <summary>Identificador que quedará tras aplicar los cambios.</summary>
    public string? NewLevelId { get; init; }

    /// <summary>True cuando <see cref="NewLevelId"/> es una estimación.</summary>
    public bool LevelIdEstimated { get; init; }

    /// <summary>Programas explorados en la caché de dependencias.</summary>
    public int ProgramsScanned { get; init; }

    /// <summary>Tiempo total del análisis.</summary>
    public TimeSpan Elapsed { get; init; }

    /// <summary>Severidad más alta de los cambios propuestos.</summary>
    public ImpactSeverity MaxSeverity => Request.Changes.Count == 0
        ? ImpactSeverity.None
        : Request.Changes.Max(c => c.Severity);

    /// <summary>True cuando el formato de registro cambia.</summary>
    public bool FormatChanges =>
        NewLevelId is { Length: > 0 } && Format is not null &&
        !string.Equals(NewLevelId, Format.LevelId, StringComparison.OrdinalIgnoreCase);

    /// <summary>Objetos dependientes de la tabla.</summary>
    public List<DependentObject> Dependents { get; init; } = [];

    /// <summary>Programas afectados y la acción a tomar con cada uno.</summary>
    public List<AffectedProgram> Programs { get; init; } = [];

    /// <summary>Consultas guardadas que referencian la tabla.</summary>
    public List<SavedQuery> Queries { get; init; } = [];

    /// <summary>Avisos no bloqueantes para mostrar en pantalla.</summary>
    public List<string> Warnings { get; init; } = [];

    /// <summary>Instante en que terminó el análisis.</summary>
    public DateTimeOffset RunAt { get; init; }

    /// <summary>Número de objetos dependientes.</summary>
    public int DependentCount => Dependents.Count;

    /// <summary>Programas que es preciso recompilar.</summary>
    public int RecompileCount => Programs.Count(p => p.Action == ProgramAction.Recompile);

    /// <summary>Programas que hay que revisar.</summary>
    public int ReviewCount => Programs.Count(p => p.Action == ProgramAction.Review);

    /// <summary>Consultas guardadas afectadas.</summary>
    public int QueryCount => Queries.Count;

    /// <summary>Programas que ya están rotos hoy.</summary>
    public int AlreadyBrokenCount => Programs.Count(p => p.Action == ProgramAction.AlreadyBroken);

    /// <summary>Programas a los que no se localizó el fuente y no se pueden recompilar.</summary>
    public int MissingSourceCount => Programs.Count(p => p.Action == ProgramAction.CannotRecompile);

    /// <summary>
    /// Programas con la comprobación de nivel de registro desactivada: en ellos un cambio de
    /// formato no falla en compilación pero lee datos mal desplazados.
    /// </summary>
    public IReadOnlyList<AffectedProgram> LevelCheckDisabled
    {
        get
        {
            // Builds a new list on every read, filtered by the reference flag. Callers get a
            // snapshot that does not follow later changes to Programs.
            return [.. Programs.Where(p => p.Reference.LevelCheckDisabled)];
        }
    }

    /// <summary>Nivel del semáforo.</summary>
    public ImpactLevel Level
    {
        // Computed on every access, and each count walks Programs again, so keep the result if it
        // is needed more than once.
        get
        {
            // Red conditions are tested before the yellow ones. A destructive change, a program
            // without source or a program already broken therefore wins over any recompile or
            // review count.
            if (MaxSeverity == ImpactSeverity.Destructive || MissingSourceCount > 0 || AlreadyBrokenCount > 0)
            {
                return ImpactLevel.Red;
            }

            // A format change alone is enough for yellow, even when no program needs recompiling.
            // FormatChanges is false when NewLevelId is empty or the current format could not be
            // read, so an unknown format never raises the level here.
            return RecompileCount > 0 || ReviewCount > 0 || FormatChanges
                ? ImpactLevel.Yellow
                : ImpactLevel.Green;
        }
    }

    /// <summary>Texto del semáforo para la interfaz.</summary>
    public string LevelText => Level switch
    {
        ImpactLevel.Yellow => "Hay que recompilar",
        ImpactLevel.Red => "Requiere atención",
        _ => "Sin impacto",
    };

    /// <summary>Clave de recurso del color del semáforo.</summary>
    public string LevelBrushKey => Level switch
    {
        ImpactLevel.Yellow => "OrionAmbar",
        ImpactLevel.Red => "OrionRojo",
        _ => "OrionVerde",
    };

    /// <summary>True cuando conviene proponer la tabla de sustitución y el lógico paralelo.</summary>
    public bool SuggestSubstitute =>
        FormatChanges && (MissingSourceCount > 0 || RecompileCount >= 5);

    /// <summary>Resumen de una línea para el cuadro de la cabecera.</summary>
    public string Summary
    {
        get
        {
            // This check runs before Level. With no proposed changes the summary says so even when
            // Level is red because of missing sources or programs already broken.
            if (Request.Changes.Count == 0)
            {
                return $"{Request.QualifiedTable}: no hay cambios propuestos que analizar.";
            }

            // Reached only with at least one change, so this message never appears for an empty
            // request.
            if (Level == ImpactLevel.Green)
            {
                return $"{Request.QualifiedTable}: el cambio no altera el formato de registro, así que no hay que recompilar nada.";
            }

            // Parts keep a fixed order and zero counts are left out. With 3 to recompile and 2
            // dependents the result is "LIB/TAB: 3 programa(s) a recompilar, 2 objeto(s)
            // dependiente(s)."
            var partes = new List<string>();
            if (RecompileCount > 0)
            {
                partes.Add($"{RecompileCount} programa(s) a recompilar");
            }

            if (ReviewCount > 0)
            {
                partes.Add($"{ReviewCount} a revisar");
            }

            if (MissingSourceCount > 0)
            {
                partes.Add($"{MissingSourceCount} sin fuente");
            }

            if (AlreadyBrokenCount > 0)
            {
                partes.Add($"{AlreadyBrokenCount} ya roto(s) hoy");
            }

            if (DependentCount > 0)
            {
                partes.Add($"{DependentCount} objeto(s) dependiente(s)");
            }

            return $"{Request.QualifiedTable}: {string.Join(", ", partes)}.";
        }
    }

    /// <summary>Tiempo empleado, con un decimal por debajo de los diez segundos.</summary>
    public string ElapsedText => Elapsed.TotalSeconds < 10
        ? Elapsed.TotalSeconds.ToString("0.0", CultureInfo.CurrentCulture) + " s"
        : Elapsed.TotalSeconds.ToString("0", CultureInfo.CurrentCulture) + " s";

    /// <summary>Número formateado con separador de miles para la interfaz.</summary>
    public static string Formatear(long value) => value.ToString("N0", CultureInfo.CurrentCulture);
}
