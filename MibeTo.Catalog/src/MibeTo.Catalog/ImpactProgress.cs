namespace MibeTo.Catalog;

/// <summary>
/// Estado del análisis de impacto, para la barra de progreso.
///
/// <para><see cref="Total"/> vale 0 cuando aún no se sabe cuántos elementos quedan por
/// revisar. La interfaz debe mostrar entonces una barra indeterminada y nunca un top
/// inventado: decir "de 12" cuando todavía no se ha contado ninguno es peor que no decir
/// nada.</para>
/// </summary>
/// <param name="Stage">Etapa en curso.</param>
/// <param name="Current">Elementos ya revisados en la etapa.</param>
/// <param name="Total">Total de la etapa; 0 si aún no se sabe.</param>
/// <param name="Detail">Objeto, biblioteca o archivo concreto en el que se está ahora.</param>
public sealed record ImpactProgress(ImpactStage Stage, int Current, int Total, string Detail = "")
{
    /// <summary>Texto de la etapa en castellano, para la ventana.</summary>
    public string StageText => Stage switch
    {
        ImpactStage.Format       => "Leyendo el formato de la tabla",
        ImpactStage.Dependents   => "Buscando lógicos, vistas e índices",
        ImpactStage.Simulating   => "Simulando el cambio",
        ImpactStage.References   => "Leyendo las referencias de los programas",
        ImpactStage.Sources      => "Localizando los fuentes",
        ImpactStage.Classifying  => "Clasificando",
        _                        => "Terminado",
    };

    /// <summary>
    /// Si hay un total conocido. Es la decisión que gobierna todo lo demás: una barra
    /// determinada sólo se pinta cuando <see cref="Total"/> es mayor que cero.
    /// </summary>
    public bool IsDeterminate => Total > 0;

    /// <summary>
    /// Porcentaje completado. No tiene sentido sin total, así que devuelve 0 en ese caso
    /// en vez de una división que inventa un porcentaje.
    /// </summary>
    public double Percent => Total <= 0
        ? 0
        : Math.Clamp(Current * 100d / Total, 0, 100);

    /// <summary>"3 de 12", o vacío cuando el total todavía no se conoce.</summary>
    public string CounterText => Total > 0 ? $"{Current} de {Total}" : string.Empty;

    /// <summary>Linea que se muestra junto a la barra.</summary>
    public string FullText
    {
        get
        {
            var partes = new List<string> { StageText };
            // CounterText is empty whenever Total is 0 or less, so an unknown total leaves out the
            // counter instead of showing an invented "0 de 0".
            if (CounterText.Length > 0) partes.Add(CounterText);
            // The property pattern is false for null as well as for an empty string, so a null
            // Detail passed explicitly is skipped like a missing one.
            if (Detail is { Length: > 0 }) partes.Add(Detail);
            // Only the non-empty parts are joined, so no separator is left dangling. For example,
            // Classifying with Current 3, Total 12 and no Detail gives "Clasificando · 3 de 12".
            return string.Join(" · ", partes);
        }
    }
}
