/*
 * Builds the plan for editing one table from its definition, with optional physical-file metadata,
 * member and write-block reason. Columns are sorted by ordinal and turned into editable fields,
 * then wrapped with the chosen row identity and the member into a RecordSource that also feeds the
 * SQL builder. Build is the only way to get an instance, because the constructor is private. A
 * table with no columns yields a NoFields plan that can neither read nor write. A table with no
 * insertable fields yields NoWritableFields, which can still be read. A write-block reason only
 * disables writing.
 */
namespace MibeTo.DataEditor;

using MibeTo.Core.Localization;
using MibeTo.Core.Model;
using MibeTo.DataEditor.Model;
using MibeTo.DataEditor.Sql;

/// <summary>
/// Plan completo de edición de una tabla: cómo leerla y, si la operación es viable, cómo escribir sobre ella.
/// </summary>
public sealed class RecordEditorPlan
{
    /// <summary>
    /// Creates the builder from the same source, so it uses exactly the fields and identity this
    /// plan exposes.
    /// </summary>
    private RecordEditorPlan(RecordSource source)
    {
        Source = source;
        Builder = new RecordSqlBuilder(source);
    }

    public RecordSource Source { get; }

    public RecordSqlBuilder Builder { get; }

    public RowIdentity Identity => Source.Identity;

    public IReadOnlyList<EditableField> Fields => Source.Fields;

    public bool IsJournaled { get; private init; }

    public string? JournalName { get; private init; }

    public IReadOnlyList<string> Notes { get; private init; } = Array.Empty<string>();

    public TableOrigin Origin { get; private init; }

    public long? RowCount { get; private init; }

    public EditorProblem? Problem { get; private init; }

    public string? ProblemMessage { get; private init; }

    public string? WriteBlockedReason { get; private init; }

    /// <summary>
    /// NoFields disables reading. NoWritableFields still allows reading, so a table with only
    /// generated or LOB columns can be browsed.
    /// </summary>
    public bool CanRead => Problem is null or EditorProblem.NoWritableFields;

    /// <summary>
    /// Both conditions must hold. For example, a table with insertable fields but a
    /// writeBlockedReason stays readable while CanWrite is false.
    /// </summary>
    public bool CanWrite => Problem is null && WriteBlockedReason is null;

    /// <summary>
    /// Filters on CanInsert and builds a new list on every access.
    /// </summary>
    public IReadOnlyList<EditableField> WritableFields => [.. Source.Fields.Where(f => f.CanInsert)];

    public static RecordEditorPlan Build(
        TableDefinition table,
        PhysicalFileMetadata? metadata = null,
        string? member = null,
        string? writeBlockedReason = null)
    {
        ArgumentNullException.ThrowIfNull(table);

        // When metadata is null, or has no entry for the effective system name, FromColumn
        // receives null for that column.
        var fields = table.Columns
            .OrderBy(c => c.Ordinal)
            .Select(c => EditableField.FromColumn(c, metadata?.FindField(c.EffectiveSystemName)))
            .ToList();

        var identity = RowIdentity.Choose(table);
        // A blank or whitespace-only member becomes null. Any other value is trimmed and
        // upper-cased, so " mbr1 " becomes "MBR1".
        var source = new RecordSource(
            table.Library,
            table.Name,
            string.IsNullOrWhiteSpace(member) ? null : member.Trim().ToUpperInvariant(),
            fields,
            identity);

        // This early plan sets no notes, row count or journal name, so Notes stays empty.
        if (fields.Count == 0)
        {
            return new RecordEditorPlan(source)
            {
                Problem = EditorProblem.NoFields,
                ProblemMessage = Textos.T("Ed.Plan.SinCampos", table.QualifiedName),
                Origin = table.Origin,
                IsJournaled = table.IsJournaled == true
            };
        }

        // The identity explanation always comes first. LOB, generated, journal and member notes
        // follow in that order.
        var notes = new List<string> { identity.Explanation };

        var lobs = fields.Where(f => f.Category == FieldEditCategory.LargeObject).Select(f => f.Name).ToList();
        if (lobs.Count > 0)
        {
            notes.Add(Textos.T("Ed.Plan.LobsNoEditables", string.Join(", ", lobs)));
        }

        var generated = fields.Where(f => f.IsServerAssigned).Select(f => f.Name).ToList();
        if (generated.Count > 0)
        {
            notes.Add(Textos.T("Ed.Plan.Generados", string.Join(", ", generated)));
        }

        // Only an explicit true counts as journaled. Any other value adds the not-journaled note.
        if (table.IsJournaled == true)
        {
            notes.Add(Textos.T("Ed.Plan.ConDiario", $"{table.JournalLibrary}/{table.JournalName}"));
        }
        else
        {
            notes.Add(Textos.T("Ed.Plan.SinDiario"));
        }

        if (!string.IsNullOrWhiteSpace(member))
        {
            notes.Add(Textos.T("Ed.Plan.Miembro", member.Trim().ToUpperInvariant()));
        }

        // Zero insertable fields sets NoWritableFields regardless of writeBlockedReason, and both
        // can be present at once.
        var writableFields = fields.Count(f => f.CanInsert);
        return new RecordEditorPlan(source)
        {
            Origin = table.Origin,
            IsJournaled = table.IsJournaled == true,
            JournalName = table.IsJournaled == true ? $"{table.JournalLibrary}/{table.JournalName}" : null,
            RowCount = table.RowCount,
            WriteBlockedReason = writeBlockedReason,
            Notes = notes,
            Problem = writableFields == 0 ? EditorProblem.NoWritableFields : null,
            ProblemMessage = writableFields == 0
                ? Textos.T("Ed.Plan.SinCamposEscribibles", table.QualifiedName)
                : null
        };
    }
}
