namespace MibeTo.Compare.DataComparison;

/// <summary>
/// Qué comparar y cómo.
///
/// Solo se comparan archivos físicos, cada uno en su biblioteca.
/// </summary>
public sealed class DataComparisonRequest
{
    /// <summary>Biblioteca del archivo origen.</summary>
    public required string SourceLibrary { get; init; }

    /// <summary>Biblioteca del archivo destino.</summary>
    public required string TargetLibrary { get; init; }

    /// <summary>Nombre del archivo en la biblioteca origen.</summary>
    public required string FileName { get; init; }

    /// <summary>
    /// Nombre del archivo en la biblioteca destino.
    ///
    /// Normalmente coincide con <see cref="FileName"/> y se deja vacío para que se tome de éste.
    /// Se admite indicarlo distinto para que un archivo se llame EMPLEADOS en una biblioteca y
    /// EMPLEADOS2 en la otra.
    /// </summary>
    public string? TargetFileName { get; init; }

    /// <summary>Miembro a comparar. Valgan tanto *FIRST como un miembro concreto.</summary>
    public string Member { get; init; } = "*FIRST";

    /// <summary>Cómo se emparejan los registros de los dos lados.</summary>
    public KeyMode KeyMode { get; init; }

    /// <summary>Filtro opcional sobre los registros a comparar.</summary>
    public string? WhereFilter { get; init; }

    /// <summary>
    /// Campos por los que se emparejan, cuando <see cref="KeyMode"/> es ChosenFields. Se comparan
    /// en el orden en que se indican.
    /// </summary>
    public List<string> KeyFields { get; init; } = new();

    /// <summary>
    /// Campos que no se comparan.
    ///
    /// Existe porque no todo campo que difiere es una diferencia: la fecha de última modificación,
    /// los campos de auditoría o un contador de versiones casi siempre cambian solos y, si entran
    /// en la comparación, hacen que todos los registros salgan distintos y que el informe resulte
    /// inútil.
    /// </summary>
    public List<string> ExcludedFields { get; init; } = new();

    /// <summary>
    /// Si las cadenas de tipo carácter se comparan ignorando los espacios finales.
    ///
    /// El valor por defecto es encendido. Hay que poder apagarlo: una comparación rigurosa
    /// distingue un campo con un espacio de más de uno que no lo lleva.
    /// </summary>
    public bool IgnoreTrailingBlanks { get; init; } = true;

    /// <summary>Tope de filas de detalle que aparecen en el informe PDF.</summary>
    public int MaxPdfDifferences { get; init; } = 5000;

    /// <summary>Tamaño del tramo RRN.</summary>
    public int ChunkSize { get; init; } = 50_000;

    /// <summary>
    /// Tiempo máximo por consulta, en segundos.
    ///
    /// Un archivo grande no cabe en el tiempo por defecto del proveedor.
    /// </summary>
    public int CommandTimeoutSeconds { get; init; } = 600;

    /// <summary>
    /// Permite la vía de comparación rápida por hash. Apagada por defecto.
    /// </summary>
    public bool UseHashFastCompare { get; init; }

    /// <summary>
    /// Nombre del archivo destino tal y como se va a usar: el indicado, o el del origen cuando no
    /// se indicó ninguno.
    /// </summary>
    public string EffectiveTargetFileName => string.IsNullOrWhiteSpace(TargetFileName) ? FileName : TargetFileName;

    /// <summary>Archivo físico calificado del origen (BIBLIOTECA/ARCHIVO).</summary>
    public string SourceQualified => $"{SourceLibrary}/{FileName}";

    /// <summary>Archivo físico calificado del destino (BIBLIOTECA/ARCHIVO).</summary>
    public string TargetQualified => $"{TargetLibrary}/{EffectiveTargetFileName}";

    /// <summary>
    /// Si se indicó un miembro concreto.
    ///
    /// *FIRST o vacío deja que el sistema elija el primer miembro del archivo.
    /// </summary>
    public bool HasExplicitMember =>
        !string.IsNullOrWhiteSpace(Member)
        && !string.Equals(Member, "*FIRST", StringComparison.OrdinalIgnoreCase);
}
