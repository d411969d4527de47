using MibeTo.Core.Localization;
using MibeTo.DataEditor.Model;
using MibeTo.DdlGenerator;

namespace MibeTo.DataEditor.Sql;

/// <summary>
/// El lote de cambios pendientes de un archivo: una sentencia por registro cambiado, con
/// el registro del que sale, listo para revisar y aplicar.
/// </summary>
public sealed class PendingChangeSet
{
    /// <summary>
    /// _statements and _rows are parallel lists. Entry i of one belongs to entry i of the other.
    /// </summary>
    private readonly List<RecordStatement> _statements;
    private readonly List<EditableRow> _rows;
    private readonly RecordEditorPlan _plan;

    private PendingChangeSet(RecordEditorPlan plan, List<RecordStatement> statements, List<EditableRow> rows)
    {
        _plan = plan;
        _statements = statements;
        _rows = rows;
    }

    /// <summary>Si el archivo está en diario: el lote se aplica con control de compromiso.</summary>
    public bool IsJournaled => _plan.IsJournaled;

    /// <summary>Las sentencias, en el orden en que se aplican.</summary>
    public IReadOnlyList<RecordStatement> Statements => _statements;

    /// <summary>El registro de cada sentencia, en la misma posición que en <see cref="Statements"/>.</summary>
    public IReadOnlyList<EditableRow> Rows => _rows;

    /// <summary>Número de sentencias del lote.</summary>
    public int Count => _statements.Count;

    /// <summary>Resumen de una línea: cuántas altas, cambios y bajas y en qué archivo.</summary>
    public string Summary => Count == 0
        ? Textos.T("Ed.Lote.Vacio")
        : Textos.T("Ed.Lote.Resumen",
            _statements.Count(s => s.Kind == PendingChangeKind.Insert),
            _statements.Count(s => s.Kind == PendingChangeKind.Update),
            _statements.Count(s => s.Kind == PendingChangeKind.Delete),
            _plan.Builder.QualifiedName);

    /// <summary>
    /// Arma el lote con los registros que tienen algo pendiente. Primero las bajas, luego los
    /// cambios y al final las altas: así un registro borrado deja libre su llave para uno nuevo.
    /// </summary>
    public static PendingChangeSet Build(RecordEditorPlan plan, IEnumerable<EditableRow> rows)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(rows);

        var statements = new List<RecordStatement>();
        var pending = new List<EditableRow>();
        // OrderBy is stable, so rows with the same state keep their input order. The default
        // branch puts New rows last.
        foreach (var row in rows.Where(r => r.IsDirty).OrderBy(r => r.State switch
                 {
                     RowState.Deleted => 0,
                     RowState.Modified => 1,
                     _ => 2,
                 }))
        {
            // This switch must send each state to the same branch as the ordering above.
            statements.Add(row.State switch
            {
                RowState.Deleted => plan.Builder.BuildDelete(row),
                RowState.Modified => plan.Builder.BuildUpdate(row),
                _ => plan.Builder.BuildInsert(row),
            });
            // The row is added right after its statement, which keeps both lists aligned.
            pending.Add(row);
        }

        return new PendingChangeSet(plan, statements, pending);
    }

    /// <summary>Deja todos los registros del lote como recién leídos. Se llama tras confirmar.</summary>
    public void AcceptAll()
    {
        // AcceptChanges is called without an RRN, so rows inserted by this batch keep a null Rrn.
        foreach (var row in _rows)
        {
            row.AcceptChanges();
        }
    }

    /// <summary>El lote como script de revisión: cada sentencia con sus parámetros y sus avisos.</summary>
    public DdlScript ToScript()
    {
        var script = new DdlScript();
        script.AddComment(Summary);
        script.AddComment(Textos.T("Ed.Lote.Identidad", _plan.Identity.ShortText));

        // The notice tells the reviewer the batch runs without commitment control.
        if (!IsJournaled)
        {
            script.AddComment(Textos.T("Ed.Lote.SinDiario"));
        }

        // Statements go into the script in the order they are applied, with their parameters
        // unchanged.
        foreach (var statement in _statements)
        {
            script.Add(statement.Sql, statement.StatementKind, statement.Risk, statement.Description,
                _plan.Builder.QualifiedName, statement.Warnings, statement.Parameters);
        }

        return script;
    }
}
