using System.Globalization;

namespace MibeTo.Compare.DataComparison;

/// <summary>
/// Dónde va la comparación y cuánto lleva, para pintarlo en la barra de progreso.
///
/// Es un modelo puro: no toca la interfaz. El motor lo emite mientras trabaja y la ventana lo
/// convierte en texto y en el porcentaje de la barra.
/// </summary>
public sealed record DataComparisonProgress(
    DataComparisonStage Stage,
    int Chunk,
    int ChunkCount,
    TimeSpan Elapsed,
    string? Detail = null)
{
    /// <summary>
    /// Lo que se está haciendo ahora, en una frase que un usuario entienda.
    /// </summary>
    public string StageText => Stage switch
    {
        DataComparisonStage.Validating    => "Validando los archivos",
        DataComparisonStage.Counting      => "Contando registros",
        DataComparisonStage.Totals        => "Obteniendo los totales",
        DataComparisonStage.OnlyInSource  => "Buscando lo que solo está en el origen",
        DataComparisonStage.OnlyInTarget  => "Buscando lo que solo está en el destino",
        DataComparisonStage.Differences   => "Comparando campo por campo",
        DataComparisonStage.Done          => "Terminada",
        _                                  => Stage.ToString()
    };

    /// <summary>"Tramo 7 de 40", o vacío cuando la fase no va por tramos.</summary>
    public string ChunkText => ChunkCount > 0 ? $"Tramo {Chunk} de {ChunkCount}" : string.Empty;

    /// <summary>Si la fase va por tramos y se puede dar un porcentaje.</summary>
    public bool HasChunks => ChunkCount > 0;

    /// <summary>Tiempo transcurrido, en un formato que no se salga de la ventana.</summary>
    public string ElapsedText => Elapsed.TotalHours >= 1
        ? Elapsed.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
        : Elapsed.ToString(@"m\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Porcentaje de la fase en curso, de 0 a 100, calculado a partir de <see cref="Chunk"/> y
    /// <see cref="ChunkCount"/>.
    /// </summary>
    public double Percent
    {
        get
        {
            // With no chunk count the percentage is 0. Without this guard the division would give
            // Infinity or NaN instead of a usable bar value.
            if (ChunkCount <= 0) return 0;
            // The clamp keeps the bar within 0 to 100 even when Chunk is negative or passes
            // ChunkCount. For example, chunk 7 of 40 gives 17.5, and chunk 45 of 40 gives 100.
            return Math.Clamp(Chunk * 100.0 / ChunkCount, 0, 100);
        }
    }

    /// <summary>Si se conoce el tamaño total de la fase y se puede dar un porcentaje de la barra.</summary>
    public bool IsDeterminate => ChunkCount > 0;
}
