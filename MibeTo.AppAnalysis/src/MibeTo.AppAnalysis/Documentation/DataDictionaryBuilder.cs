/*
 * Builds a per-file data dictionary for one snapshot. It loads each snapshot-wide collection from
 * the repository once, then walks the files in name order and keeps, for each file, only the rows
 * whose file name matches, ignoring case. Field lists come from either a per-file usage query or
 * the preloaded fields, depending on includeUsage. The result bundles the snapshot, its library
 * facts, the tables and the unfiltered relation list.
 */
using MibeTo.AppAnalysis.Model;
using MibeTo.AppAnalysis.Repository;
using MibeTo.AppAnalysis.Relations;

namespace MibeTo.AppAnalysis.Documentation;

/// <summary>
/// Construye el diccionario de datos de una instantánea.
///
/// Para cada archivo analizado reúne sus formatos de registro, campos
/// (con tipo, longitud y precisión), claves, llaves ajenas entrantes y
/// salientes, índices, restricciones, desencadenadores y los programas
/// que lo abren y con qué uso E/S (<see cref="RelationViews"/>).
/// </summary>
public sealed class DataDictionaryBuilder
{
    private readonly AnalysisRepository _repositorio;

    /// <summary>Crea un constructor sobre el repositorio dado.</summary>
    public DataDictionaryBuilder(AnalysisRepository repository)
    {
        // A null repository is rejected at construction, so BuildAsync can use the field without
        // further checks.
        _repositorio = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>
    /// Construye el diccionario de la instantánea. Cada tabla se rellena
    /// con los elementos de referencia que correspondan a su identidad.
    /// </summary>
    public async Task<DataDictionary> BuildAsync(
        long snapshotId,
        bool includeUsage = true,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A missing snapshot stops the build before any other query runs, so no partial dictionary
        // is returned.
        AnalysisSnapshot snapshot = await _repositorio.GetSnapshotAsync(snapshotId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"No existe la instantánea {snapshotId}.");
        LibraryFacts library = await _repositorio.GetLibraryAsync(snapshotId, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<AnalyzedFile> files = await _repositorio.GetFilesAsync(snapshotId, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<RecordFormat> formats = await _repositorio.GetFormatsAsync(snapshotId, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<FieldInfo> allFields = await _repositorio.GetFieldsAsync(snapshotId, cancellationToken: cancellationToken).ConfigureAwait(false);
        IReadOnlyList<KeyFieldInfo> keys = await _repositorio.GetKeysAsync(snapshotId, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<ObjectRelation> relations = await _repositorio.GetRelationsAsync(snapshotId, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<IndexInfo> indexes = await _repositorio.GetIndexesAsync(snapshotId, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<ConstraintInfo> constraints = await _repositorio.GetConstraintsAsync(snapshotId, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<TriggerInfo> triggers = await _repositorio.GetTriggersAsync(snapshotId, cancellationToken).ConfigureAwait(false);
        // Program-to-file uses are fetched once for the whole snapshot and filtered per table
        // later, like the collections above.
        IReadOnlyList<ProgramFileUse> programFiles = await new RelationViews(_repositorio).ProgramFilesAsync(snapshotId, cancellationToken).ConfigureAwait(false);

        RelationViews views = new(_repositorio);
        List<DictionaryTable> tables = new(files.Count);
        int done = 0;
        // Tables come out sorted by exact, case-sensitive name, while every filter below ignores
        // case, so files named "Cust" and "CUST" would both pick up the same rows.
        foreach (AnalyzedFile archivo in files.OrderBy(a => a.Name, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Progress is reported before each file is processed, so Done runs from 1 up to Total;
            // with no files, nothing is reported.
            progress?.Report((++done, files.Count));

            // With usage, each file costs a separate FileFieldsAsync query. Without it, the
            // preloaded fields for this file are ordered by Ordinal and wrapped with only Field
            // set, so allFields is used only on this path.
            IReadOnlyList<FieldUsageSummary> campos = includeUsage
                ? await views.FileFieldsAsync(snapshotId, archivo.Name, cancellationToken).ConfigureAwait(false)
                : [.. allFields
                    .Where(c => c.File.Equals(archivo.Name, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(c => c.Ordinal)
                    .Select(c => new FieldUsageSummary { Field = c })];

            // Keys are ordered by Position and programs by program name with ordinal comparison;
            // the other lists keep the order the repository returned. Dependents holds the
            // relations whose FromObject is this file.
            tables.Add(new DictionaryTable
            {
                File = archivo,
                Formats = [.. formats.Where(f => f.File.Equals(archivo.Name, StringComparison.OrdinalIgnoreCase))],
                Fields = campos,
                Keys = [.. keys.Where(k => k.File.Equals(archivo.Name, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(k => k.Position)],
                Dependents = [.. relations.Where(r => r.FromObject.Equals(archivo.Name, StringComparison.OrdinalIgnoreCase))],
                Indexes = [.. indexes.Where(i => i.File.Equals(archivo.Name, StringComparison.OrdinalIgnoreCase))],
                Constraints = [.. constraints.Where(c => c.File.Equals(archivo.Name, StringComparison.OrdinalIgnoreCase))],
                Triggers = [.. triggers.Where(d => d.File.Equals(archivo.Name, StringComparison.OrdinalIgnoreCase))],
                Programs = [.. programFiles.Where(u => u.File.Equals(archivo.Name, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(u => u.Program, StringComparer.Ordinal)],
            });
        }

        // Relations carries the full snapshot list rather than the per-table subsets held in each
        // table's Dependents.
        return new DataDictionary
        {
            Snapshot = snapshot,
            Library = library,
            Tables = tables,
            Relations = relations,
        };
    }
}
