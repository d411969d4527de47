namespace MibeTo.Core.Model;

/// <summary>
/// Metadatos declarativos de un tipo de datos DB2 for i.
/// </summary>
/// <param name="Type">Tipo enumerado asociado.</param>
/// <param name="SqlName">Nombre SQL canónico.</param>
/// <param name="Synonyms">Sinónimos aceptados por DB2 for i.</param>
/// <param name="LengthKind">Cómo se aplica la longitud.</param>
/// <param name="SupportsScale">Indica si usa escala además de precisión o longitud.</param>
/// <param name="SupportsCcsid">Indica si admite CCSID.</param>
/// <param name="SupportsAllocate">Indica si admite ALLOCATE.</param>
/// <param name="IsCharacter">Indica si es carácter.</param>
/// <param name="IsGraphic">Indica si es gráfico DBCS.</param>
/// <param name="IsBinary">Indica si es binario.</param>
/// <param name="IsLob">Indica si es LOB.</param>
/// <param name="IsNumeric">Indica si es numérico.</param>
/// <param name="MaxLength">Longitud o precisión máxima.</param>
/// <param name="DefaultLength">Valor por defecto sugerido.</param>
/// <param name="MinimumRelease">
/// Release IBM i mínimo para el tipo (omitir ⇒ V7R3, el base). Filtra los
/// tipos del IntelliSense y del dropdown del editor por el release detectado.
/// </param>
public sealed record Db2TypeInfo(
    Db2DataType Type,
    string SqlName,
    IReadOnlyList<string> Synonyms,
    Db2LengthKind LengthKind,
    bool SupportsScale,
    bool SupportsCcsid,
    bool SupportsAllocate,
    bool IsCharacter,
    bool IsGraphic,
    bool IsBinary,
    bool IsLob,
    bool IsNumeric,
    int MaxLength,
    int DefaultLength,
    Db2Release MinimumRelease = Db2Release.V7R3)
{
    /// <summary>Indica si el tipo es válido como columna de clave primaria o índice.</summary>
    public bool CanBeKey => !IsLob && Type is not (Db2DataType.Xml or Db2DataType.DataLink);

    /// <summary>Indica si el tipo es textual (incluye binarios interpretados como string).</summary>
    public bool IsString => IsCharacter || IsGraphic || IsBinary;
}
