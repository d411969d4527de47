namespace MibeTo.Impact.Model;

/// <summary>
/// Un cambio de formato pendiente de ejecutar, con su severidad.
/// </summary>
public sealed class ImpactChange
{
    /// <summary>SQL literal a ejecutar sobre el archivo físico.</summary>
    public required string Sql { get; init; }

    /// <summary>
    /// Drives SeverityText and SeverityBrushKey. Any value other than FormatChange or Destructive,
    /// including one added to ImpactSeverity later, falls to the default arm and shows as "Sin
    /// impacto" with the OrionVerde brush.
    /// </summary>
    public required ImpactSeverity Severity { get; init; }

    /// <summary>Explicación de por qué el cambio tiene ese impacto.</summary>
    public string? Description { get; init; }

    /// <summary>Columnas afectadas por el cambio.</summary>
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

    /// <summary>Columnas concretas de un cambio destructivo.</summary>
    public IReadOnlyList<string> BreakingColumns { get; init; } = Array.Empty<string>();

    /// <summary>Texto de la severidad para el grid.</summary>
    public string SeverityText => Severity switch
    {
        ImpactSeverity.FormatChange => "Cambia formato",
        ImpactSeverity.Destructive => "Destructivo",
        _ => "Sin impacto",
    };

    /// <summary>Clave del pincel de la severidad.</summary>
    public string SeverityBrushKey => Severity switch
    {
        ImpactSeverity.FormatChange => "OrionAmbar",
        ImpactSeverity.Destructive => "OrionRojo",
        _ => "OrionVerde",
    };
}
