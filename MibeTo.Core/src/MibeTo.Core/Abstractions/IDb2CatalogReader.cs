using MibeTo.Core.Model;

namespace MibeTo.Core.Abstractions;

/// <summary>
/// Lectura del catálogo de Db2 for i. Un diseñador, un inspector de tabla
/// y un exportador no hacen más que consumir este contrato.
/// </summary>
public interface IDb2CatalogReader
{
    /// <param name="filter">Patrón de nombre.</param>
    Task<IReadOnlyList<LibraryInfo>> GetLibrariesAsync(string? filter = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Db2ObjectInfo>> GetObjectsAsync(
        string library, Db2ObjectType type, CancellationToken cancellationToken = default);

    /// <summary>
    /// The returned definition comes without statistics. LoadStatisticsAsync fills them in with a
    /// separate query, only when they are needed.
    /// </summary>
    Task<TableDefinition> GetTableAsync(string library, string table, CancellationToken cancellationToken = default);

    Task<ViewDefinition> GetViewAsync(string library, string view, CancellationToken cancellationToken = default);

    /// <param name="table">Si se informa, solo los índices de esa tabla.</param>
    Task<IReadOnlyList<IndexDefinition>> GetIndexesAsync(
        string library, string? table = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RoutineDefinition>> GetRoutinesAsync(string library, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TriggerDefinition>> GetTriggersAsync(string library, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SequenceDefinition>> GetSequencesAsync(string library, CancellationToken cancellationToken = default);

    /// <param name="progress">
    /// Opcional: progreso de la lectura, por objeto. <c>Total</c> es el
    /// número de objetos, y <c>Current</c> el del que va.
    /// </param>
    Task<LibraryModel> ReadLibraryModelAsync(
        string library, LibraryReadOptions? options = null,
        IProgress<CatalogReadProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The script follows GenerateSqlOptions. With IncludeDrop it can be rerun, and with
    /// ReplaceLibraryWith it targets another library without touching the source.
    /// </summary>
    Task<string> GenerateSqlAsync(
        string library, string name, Db2ObjectType type, GenerateSqlOptions? options = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The release decides which features are turned on or off, as IDb2Connection.Release does.
    /// </summary>
    Task<Db2Release> GetReleaseAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// maxRows caps the rows that are read, so a preview of a large table stays bounded.
    /// </summary>
    Task<Db2QueryResult> PreviewDataAsync(
        string library, string table, int maxRows = 1000, CancellationToken cancellationToken = default);

    /// <summary>
    /// Completa las estadísticas de una tabla ya leída. Son una consulta
    /// aparte.
    /// </summary>
    Task LoadStatisticsAsync(
        TableDefinition table, CancellationToken cancellationToken = default);
}
