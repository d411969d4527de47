namespace MibeTo.Core.Model;

/// <summary>
/// Índice SQL (o vía de acceso con clave) de una tabla.
/// </summary>
public sealed class IndexDefinition
{
    /// <summary>Biblioteca del índice.</summary>
    public string Library { get; set; } = string.Empty;

    /// <summary>Nombre SQL del índice.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Nombre de sistema (máx. 10), si se conoce.</summary>
    public string? SystemName { get; set; }

    /// <summary>
    /// These name the indexed table, which may sit in a library other than the index's own Library.
    /// </summary>
    public string TableLibrary { get; set; } = string.Empty;

    public string TableName { get; set; } = string.Empty;

    /// <summary>Columnas de la clave con su orden.</summary>
    public List<KeyColumn> Columns { get; set; } = [];

    /// <summary>Columnas INCLUDE de un índice EVI.</summary>
    public List<string> IncludeColumns { get; set; } = [];

    /// <summary>
    /// Defaults to NonUnique, the enum's zero value.
    /// </summary>
    public IndexUniqueness Uniqueness { get; set; }

    /// <summary>Encoded Vector Index.</summary>
    public bool IsEncodedVector { get; set; }

    /// <summary>Condición WHERE de un índice parcial.</summary>
    public string? WhereClause { get; set; }

    /// <summary>
    /// Object text, kept apart from Comment; null when absent.
    /// </summary>
    public string? Text { get; set; }

    /// <summary>
    /// Clone copies this along with Text. For NeedsForSystemNameClause, SystemName "CLIENTEI1" with
    /// Name "clientei1" needs no FOR SYSTEM NAME, because the comparison ignores case.
    /// </summary>
    public string? Comment { get; set; }

    /// <summary>True si el nombre de sistema difiere del SQL y debe escribirse con FOR SYSTEM NAME.</summary>
    public bool NeedsForSystemNameClause => !string.IsNullOrWhiteSpace(SystemName)
                                            && !string.Equals(SystemName, Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Crea una copia independiente de la definición.</summary>
    public IndexDefinition Clone() => new()
    {
        Library = Library,
        Name = Name,
        SystemName = SystemName,
        TableLibrary = TableLibrary,
        TableName = TableName,
        Columns = [.. Columns],
        IncludeColumns = [.. IncludeColumns],
        Uniqueness = Uniqueness,
        IsEncodedVector = IsEncodedVector,
        WhereClause = WhereClause,
        Text = Text,
        Comment = Comment
    };
}
