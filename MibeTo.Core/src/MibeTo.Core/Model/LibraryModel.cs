namespace MibeTo.Core.Model;

/// <summary>
/// Estructura completa de una biblioteca en un momento dado: lo que lee
/// <c>IDb2CatalogReader.ReadLibraryModelAsync</c>, lo que compara el comparador de bibliotecas y lo
/// que se guarda en una instantánea (JSON).
/// </summary>
public sealed class LibraryModel
{
    /// <summary>Nombre de la biblioteca.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Sistema IBM i del que se leyó.</summary>
    public string? SystemName { get; set; }

    /// <summary>Momento de la lectura.</summary>
    public DateTimeOffset CapturedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Each list starts empty, so a new model can be iterated without null checks; CapturedAt is
    /// local time with its offset.
    /// </summary>
    public List<TableDefinition> Tables { get; set; } = [];

    public List<ViewDefinition> Views { get; set; } = [];

    public List<IndexDefinition> Indexes { get; set; } = [];

    public List<RoutineDefinition> Routines { get; set; } = [];

    public List<TriggerDefinition> Triggers { get; set; } = [];

    public List<SequenceDefinition> Sequences { get; set; } = [];
}
