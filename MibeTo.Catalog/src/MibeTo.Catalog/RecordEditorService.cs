using System.Data;
using System.Globalization;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Localization;
using MibeTo.Audit;
using MibeTo.Core.Model;
using MibeTo.DataEditor;
using MibeTo.DataEditor.Model;
using MibeTo.DataEditor.Sql;
using MibeTo.DataEditor.Validation;
using MibeTo.DdlGenerator;
using Microsoft.Extensions.Logging;

namespace MibeTo.Catalog;

/// <summary>
/// Servicio que da de comer al editor de registros de DB2.
///
/// Lee el archivo físico con el conector y construye el SQL de DML con el constructor del plan.
/// No trae librerías externas: sólo <see cref="IDb2Connection"/> como puente.
///
/// Cada cambio se aplica con INSERT/UPDATE/DELETE parametrizados, uno por uno, dentro
/// de la misma transacción cuando el archivo tiene diario. Así, si uno falla, se informa cuál fue y se deshace todo el lote.
/// La transacción puede quedar abierta hasta que el editor confirma (haciendo commit) o
/// cancela los cambios (haciendo rollback).
/// </summary>
public sealed class RecordEditorService : IAsyncDisposable
{
    private readonly IDb2Connection _connection;
    private readonly IDb2CatalogReader _catalog;
    private readonly IPhysicalFileMetadataService? _metadata;
    private readonly ILogger _logger;
    /// <summary>
    /// Non-null only between an ApplyAsync that held its transaction and the matching CommitAsync
    /// or RollbackAsync. While it is set, ApplyAsync refuses a new batch.
    /// </summary>
    private IDb2Transaction? _pending;
    /// <summary>
    /// The builder whose alias currently exists in QTEMP, compared by reference. It is null when no
    /// alias was created or the last one was dropped.
    /// </summary>
    private RecordSqlBuilder? _aliasOwner;
    /// <summary>
    /// Batch id of the held transaction, so the closing audit entry joins the same batch.
    /// </summary>
    private string? _pendingBatchId;
    private readonly IAuditLog? _audit;
    private readonly AuditContext? _auditContext;
    private readonly bool _logQueries;

    public RecordEditorService(
        IDb2Connection connection,
        IDb2CatalogReader catalog,
        IPhysicalFileMetadataService? metadata = null,
        ILogger? logger = null,
        IAuditLog? audit = null,
        AuditContext? auditContext = null,
        bool logQueries = false)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _metadata = metadata;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _audit = audit;
        _auditContext = auditContext;
        _logQueries = logQueries;
    }

    /// <summary>Indica si el servicio tiene bitácora y contexto con los que dejar rastro.</summary>
    public bool IsAuditing => _audit is not null && _auditContext is not null;

    /// <summary>Indicates whether changes were applied and are waiting for an explicit commit or rollback.</summary>
    public bool HasPendingCommit => _pending is not null;

    /// <summary>
    /// Abre el archivo, recoge sus metadatos y devuelve el plan ya listo para el editor.
    /// <paramref name="member"/> elige el miembro dentro de archivos con varios miembros.
    /// </summary>
    public async Task<RecordEditorPlan> LoadPlanAsync(
        string library,
        string file,
        string? member = null,
        string? writeBlockedReason = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        ArgumentException.ThrowIfNullOrWhiteSpace(file);

        // A table missing from the catalog is reported as Db2Exception, the same type used for
        // connection errors.
        var tableMetadata = await _catalog.GetTableAsync(library, file, cancellationToken).ConfigureAwait(false)
            ?? throw new Db2Exception(Textos.T("Ed.Plan.NoEncontrado", $"{library}/{file}"));

        await _catalog.LoadStatisticsAsync(tableMetadata, cancellationToken).ConfigureAwait(false);

        // Null when there is no metadata service or the read fails; the plan is then built from
        // the SQL catalog alone.
        var metadata = await TryReadMetadataAsync(library, file, cancellationToken).ConfigureAwait(false);

        return RecordEditorPlan.Build(tableMetadata, metadata, member, writeBlockedReason);
    }

    private async Task<PhysicalFileMetadata?> TryReadMetadataAsync(string library, string file, CancellationToken cancellationToken)
    {
        if (_metadata is null)
        {
            return null;
        }

        try
        {
            // Only Db2Exception falls back to null; an ArgumentException for an invalid name
            // propagates.
            return await _metadata.ReadAsync(library, file, cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            // Sin permiso para DSPFD, por ejemplo. El catálogo SQL ya nos deja leer el archivo.
            _logger.LogInformation(ex, "No se pudieron leer los metadatos de {Biblioteca}/{Archivo}; se sigue con el catálogo SQL", library, file);
            return null;
        }
    }

    /// <summary>Miembros de un archivo físico multimiembro (vacío si no hay metadatos).</summary>
    public async Task<IReadOnlyList<PhysicalFileMember>> ListMembersAsync(string library, string file, CancellationToken cancellationToken = default)
    {
        if (_metadata is null)
        {
            // Without the metadata service the list is empty, never null.
            return Array.Empty<PhysicalFileMember>();
        }

        try
        {
            return await _metadata.ListMembersAsync(library, file, cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            _logger.LogInformation(ex, "No se pudieron listar los miembros de {Biblioteca}/{Archivo}", library, file);
            return Array.Empty<PhysicalFileMember>();
        }
    }

    /// <summary>
    /// Cuenta los registros (respetando el WHERE que aplique). Es aparte de la lectura
    /// para que la paginación nunca se acople a repetir el pedido de datos completo.
    /// </summary>
    public async Task<long> CountAsync(
        RecordEditorPlan plan,
        FilterBuildResult? filter = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The alias is created on the first read, count or apply that needs it, not when the plan
        // is loaded.
        await EnsureAliasAsync(plan, cancellationToken).ConfigureAwait(false);
        var result = await _connection.QueryAsync(plan.Builder.CountSql(filter), filter?.Parameters, 1, cancellationToken)
            .ConfigureAwait(false);
        // A count query that returns no row gives 0.
        return result.Rows.Count == 0 ? 0 : result.Rows[0].TryGetLong("ODBN") ?? 0;
    }

    /// <summary>Lee una página. Pide una fila de más para saber si hay una siguiente.</summary>
    public async Task<RecordPage> ReadPageAsync(
        RecordEditorPlan plan,
        FilterBuildResult filter,
        IReadOnlyList<SortColumn> sort,
        long offset,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);

        await EnsureAliasAsync(plan, cancellationToken).ConfigureAwait(false);
        // One row more than the page is requested. With pageSize 50 the query asks for 51, keeps
        // 50, and uses the 51st only to report that a next page exists.
        var sql = plan.Builder.PageSql(filter, sort, offset, pageSize + 1);
        var result = await _connection.QueryAsync(sql, filter?.Parameters, 0, cancellationToken).ConfigureAwait(false);

        var rows = new List<EditableRow>(Math.Min(result.Rows.Count, pageSize));
        var take = 0;
        foreach (var row in result.Rows)
        {
            // Because of the post-increment, the check sees 0 to pageSize-1 for the kept rows and
            // breaks on the row counted as pageSize.
            if (take++ >= pageSize)
            {
                break;
            }

            rows.Add(ToEditableRow(plan, row));
        }

        // The audit entry counts the rows returned to the caller, not the extra probe row.
        await AuditQueryAsync(plan, sql, rows.Count, cancellationToken).ConfigureAwait(false);
        return new RecordPage(rows, offset, result.Rows.Count > pageSize, result.Elapsed);
    }

    /// <summary>Relee una fila por su identidad. Null si ya no existe.</summary>
    public async Task<EditableRow?> RereadAsync(
        RecordEditorPlan plan,
        EditableRow row,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(row);

        await EnsureAliasAsync(plan, cancellationToken).ConfigureAwait(false);
        // The row's identity values become the parameters of the reread query.
        var result = await _connection.QueryAsync(
                plan.Builder.RereadSql(),
                row.IdentityValues(plan.Identity),
                1,
                cancellationToken)
            .ConfigureAwait(false);

        return result.Rows.Count == 0 ? null : ToEditableRow(plan, result.Rows[0]);
    }

    /// <summary>Interpreta la primera columna como identidad (RRN) y el resto como campos.</summary>
    private static EditableRow ToEditableRow(RecordEditorPlan plan, Db2Row row)
    {
        // Column 0 holds the identity, so field i reads column i+1. With 3 fields the row should
        // carry 4 values, and a shorter row leaves the missing fields null.
        var values = new object?[plan.Fields.Count];
        for (var i = 0; i < plan.Fields.Count; i++)
        {
            var raw = row.Values.Length > i + 1 ? row.Values[i + 1] : null;
            values[i] = raw is DBNull ? null : raw;
        }

        long? identity = null;
        // A null or non-numeric identity leaves the row without an RRN instead of failing the page
        // read.
        if (row.Values.Length > 0 && row.Values[0] is { } rrn and not DBNull)
        {
            try
            {
                identity = Convert.ToInt64(rrn, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                identity = null;
            }
        }

        return EditableRow.FromDatabase(plan.Fields, values, identity);
    }

    /// <summary>
    /// Aplica los cambios con sentencias parametrizadas. <paramref name="progress"/>
    /// informa (aplicadas, total). Con <paramref name="holdForConfirmation"/> y diario,
    /// la transacción queda abierta hasta <see cref="CommitAsync"/> o <see cref="RollbackAsync"/>.
    /// </summary>
    public async Task<ApplyOutcome> ApplyAsync(
        RecordEditorPlan plan,
        PendingChangeSet changes,
        bool holdForConfirmation,
        IProgress<(int Applied, int Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(changes);

        // A blocked plan throws before any alias, audit entry or transaction is created.
        if (!plan.CanWrite)
        {
            throw new Db2ChangesBlockedException(plan.WriteBlockedReason ?? Textos.T("Ed.Plan.SinEscritura"), Textos.T("Ed.Op.Aplicar"));
        }

        if (_pending is not null)
        {
            throw new InvalidOperationException(Textos.T("Ed.Error.LotePendiente"));
        }

        await EnsureAliasAsync(plan, cancellationToken).ConfigureAwait(false);

        // Un id que agrupa las entradas de la bitácora de este envío:
        // deja claro qué operaciones corresponden a qué lote.
        var batchId = Guid.NewGuid().ToString("N")[..16];

        // Written before any transaction opens, so a batch that dies at any later point still has
        // its start recorded.
        await AuditBatchStartedAsync(plan, changes, batchId, cancellationToken).ConfigureAwait(false);

        // Sin diario no hay transacción: autocommit y lo que se aplicó, quedó aplicado.
        var transaction = changes.IsJournaled
            ? await _connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken).ConfigureAwait(false)
            : null;

        var applied = 0;
        try
        {
            for (var i = 0; i < changes.Statements.Count; i++)
            {
                // Cancellation is checked only between statements.
                cancellationToken.ThrowIfCancellationRequested();

                var statement = changes.Statements[i];
                // Statements and Rows are read by the same index, so they must match in length and
                // order.
                var row = changes.Rows[i];

                // Antes de ejecutar a propósito: si el proceso muere a mitad del lote,
                // igual queda registro de cuál iba y de que el lote nunca cerró.
                await AuditOperationAsync(plan, statement, row, batchId, cancellationToken).ConfigureAwait(false);

                var result = await _connection.ExecuteAsync(statement.Sql, statement.Parameters, cancellationToken).ConfigureAwait(false);
                // An INSERT that reports 0 rows is not treated as a conflict; only UPDATE and
                // DELETE are.
                if (result.RowsAffected == 0 && statement.Kind != PendingChangeKind.Insert)
                {
                    // Cero filas afectadas en un UPDATE o DELETE es un conflicto:
                    // la fila ya no está como se leyó.
                    var conflict = new ApplyFailure(statement, row, Textos.T("Ed.Conflicto.NoEncontrado"), IsConflict: true);
                    // FailAsync rolls back when there is a transaction. Without a journal, the
                    // statements already run stay applied.
                    return await FailAsync(transaction, applied, conflict, plan, batchId).ConfigureAwait(false);
                }

                applied++;
                // Reported after each successful statement, as (applied, total).
                progress?.Report((applied, changes.Statements.Count));
            }
        }
        catch (OperationCanceledException)
        {
            // The rollback and closing entry use CancellationToken.None because the caller's token
            // is already cancelled. The exception is then rethrown unchanged.
            await RollbackQuietlyAsync(transaction).ConfigureAwait(false);
            await AuditBatchEndAsync(plan, batchId, AuditEntryKind.Rollback, AuditOutcome.Cancelled, Textos.T("Ed.Bitacora.Cancelado"), CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch (Db2Exception ex)
        {
            // applied counts only the statements that finished, so index applied is the one that
            // threw. With 3 applied, the failure is reported on index 3, the fourth statement.
            // Math.Min keeps the index inside the list.
            var failedStatement = Math.Min(applied, changes.Statements.Count - 1);
            var failure = new ApplyFailure(changes.Statements[failedStatement], changes.Rows[failedStatement], ex.Message, IsConflict: false);
            return await FailAsync(transaction, applied, failure, plan, batchId).ConfigureAwait(false);
        }

        // A held batch leaves the changes unaccepted and writes no closing entry; CommitAsync or
        // RollbackAsync does both later. Without a journal, holdForConfirmation has no effect.
        if (transaction is not null && holdForConfirmation)
        {
            _pending = transaction;
            _pendingBatchId = batchId;
            return new ApplyOutcome(applied, Failure: null, RolledBack: false, PendingCommit: true);
        }

        if (transaction is not null)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            await transaction.DisposeAsync().ConfigureAwait(false);
        }

        // Reached both after a commit and in autocommit, where each statement was already final.
        changes.AcceptAll();
        await AuditBatchEndAsync(plan, batchId, AuditEntryKind.Commit, AuditOutcome.Success, Textos.T("Ed.Bitacora.Aplicado", applied), cancellationToken).ConfigureAwait(false);
        return new ApplyOutcome(applied, Failure: null, RolledBack: false, PendingCommit: false);
    }

    /// <summary>Confirma los cambios que <see cref="ApplyAsync"/> dejó pendientes de confirmación.</summary>
    public async Task CommitAsync(PendingChangeSet changes, RecordEditorPlan? plan = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // With nothing pending this returns without accepting the changes or writing an audit
        // entry.
        if (_pending is null)
        {
            return;
        }

        await _pending.CommitAsync(cancellationToken).ConfigureAwait(false);
        await _pending.DisposeAsync().ConfigureAwait(false);
        _pending = null;
        changes.AcceptAll();

        // plan may be null, in which case the entry has no library, file or member.
        await AuditBatchEndAsync(plan, _pendingBatchId, AuditEntryKind.Commit, AuditOutcome.Success, Textos.T("Ed.Bitacora.Confirmado", changes.Count), cancellationToken).ConfigureAwait(false);
        _pendingBatchId = null;
    }

    /// <summary>Deshace los cambios aplicados. Sin commit queda sin efecto todo lo hecho.</summary>
    public async Task RollbackAsync(RecordEditorPlan? plan = null, CancellationToken cancellationToken = default)
    {
        // With nothing pending there is no rollback and no audit entry, so DisposeAsync can call
        // this whether or not a batch is held.
        if (_pending is null)
        {
            return;
        }

        await _pending.RollbackAsync(cancellationToken).ConfigureAwait(false);
        await _pending.DisposeAsync().ConfigureAwait(false);
        _pending = null;

        await AuditBatchEndAsync(plan, _pendingBatchId, AuditEntryKind.Rollback, AuditOutcome.Cancelled, Textos.T("Ed.Bitacora.Deshecho"), cancellationToken).ConfigureAwait(false);
        _pendingBatchId = null;
    }

    private async Task<ApplyOutcome> FailAsync(IDb2Transaction? transaction, int applied, ApplyFailure failure, RecordEditorPlan? plan, string? batchId)
    {
        var rolledBack = transaction is not null;
        if (transaction is not null)
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            await transaction.DisposeAsync().ConfigureAwait(false);
        }

        await AuditBatchEndAsync(
                plan,
                batchId,
                AuditEntryKind.Failure,
                rolledBack ? AuditOutcome.Cancelled : AuditOutcome.Failure,
                rolledBack
                    ? Textos.T("Ed.Bitacora.FalloDeshecho", failure.Message)
                    : Textos.T("Ed.Bitacora.FalloSinDeshacer", applied, failure.Message),
                CancellationToken.None)
            .ConfigureAwait(false);

        // A rolled-back batch reports 0 applied because nothing of it remains. Without a
        // transaction, applied is the number of statements left in the database.
        return rolledBack
            ? new ApplyOutcome(0, failure, true, false)
            : new ApplyOutcome(applied, failure, false, false);
    }

    // ------- Bitácora. Todo inerte si no hay bitácora o contexto con quién firmar ------------
    //
    // Aparte de lo que queda cuando el lote cierra, el principio del lote se anota
    // en una entrada antes de tocar la base de datos. Si el proceso muere en medio,
    // igual queda constancia de que el lote nunca terminó.

    private async Task AuditBatchStartedAsync(
        RecordEditorPlan plan,
        PendingChangeSet changes,
        string batchId,
        CancellationToken cancellationToken)
    {
        if (_audit is null || _auditContext is null)
        {
            return;
        }

        var entry = _auditContext.Draft(AuditEntryKind.BatchStarted, batchId) with
        {
            Library = plan.Source.Library,
            File = plan.Source.File,
            Member = plan.Source.Member,
            Statement = changes.ToScript().ToReviewText(),
            Result = changes.Summary,
            Outcome = AuditOutcome.Info,
        };

        await _audit.AppendAsync(entry, cancellationToken).ConfigureAwait(false);
    }

    private async Task AuditOperationAsync(
        RecordEditorPlan plan,
        RecordStatement statement,
        EditableRow row,
        string batchId,
        CancellationToken cancellationToken)
    {
        if (_audit is null || _auditContext is null)
        {
            return;
        }

        // Any kind other than Insert or Update is logged as Delete.
        var kind = statement.Kind switch
        {
            PendingChangeKind.Insert => AuditEntryKind.Insert,
            PendingChangeKind.Update => AuditEntryKind.Update,
            _ => AuditEntryKind.Delete,
        };

        var entry = _auditContext.Draft(kind, batchId) with
        {
            Library = plan.Source.Library,
            File = plan.Source.File,
            Member = plan.Source.Member,
            RecordKey = DescribeKey(plan, row),
            Rrn = row.Rrn,
            Statement = statement.Sql,
            Parameters = [.. statement.Parameters.Select(DdlScript.DescribeParameter)],

            // INSERT no tiene imagen anterior y DELETE no tiene posterior: en esos casos queda vacía.
            Before = statement.Kind == PendingChangeKind.Insert ? new Dictionary<string, string?>(StringComparer.Ordinal) : Image(plan, row, original: true),
            After = statement.Kind == PendingChangeKind.Delete ? new Dictionary<string, string?>(StringComparer.Ordinal) : Image(plan, row, original: false),
            Outcome = AuditOutcome.Info,
        };

        await _audit.AppendAsync(entry, cancellationToken).ConfigureAwait(false);
    }

    private async Task AuditBatchEndAsync(RecordEditorPlan? plan, string? batchId, AuditEntryKind kind, AuditOutcome outcome, string result, CancellationToken cancellationToken)
    {
        // Without a batch id there is no batch to close, so nothing is written.
        if (_audit is null || _auditContext is null || batchId is null)
        {
            return;
        }

        var entry = _auditContext.Draft(kind, batchId) with
        {
            Library = plan?.Source.Library,
            File = plan?.Source.File,
            Member = plan?.Source.Member,
            Outcome = outcome,
            Result = result,
        };

        await _audit.AppendAsync(entry, cancellationToken).ConfigureAwait(false);
    }

    private async Task AuditQueryAsync(RecordEditorPlan plan, string sql, int rows, CancellationToken cancellationToken)
    {
        // Reads are audited only when logQueries was set and an audit log and context exist.
        if (!_logQueries || _audit is null || _auditContext is null)
        {
            return;
        }

        // Las lecturas no forman lote: todas comparten el id fijo "lectura".
        var entry = _auditContext.Draft(AuditEntryKind.Query, "lectura") with
        {
            Library = plan.Source.Library,
            File = plan.Source.File,
            Member = plan.Source.Member,
            Statement = sql,
            Outcome = AuditOutcome.Success,
            Result = Textos.T("Ed.Bitacora.Leidos", rows),
        };

        await _audit.AppendAsync(entry, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// La imagen que recibe la bitácora: valores en texto, no tipados como DB2.
    ///
    /// NULL queda como <c>null</c> y no como la cadena vacía: "Cliente: (null)" no es
    /// lo mismo que un registro con Razón Social en blanco, y una revisión sacada de
    /// la bitácora necesita poder distinguir uno del otro.
    /// </summary>
    private static Dictionary<string, string?> Image(RecordEditorPlan plan, EditableRow row, bool original)
    {
        var image = new Dictionary<string, string?>(StringComparer.Ordinal);
        for (var i = 0; i < plan.Fields.Count; i++)
        {
            var field = plan.Fields[i];

            // Un campo que no se puede leer en línea (binario, por ejemplo) no tiene texto que valga: se deja fuera.
            if (!field.CanReadInline)
            {
                continue;
            }

            var value = original ? row.Original(i) : row.Current(i);
            image[field.Name] = value is null
                ? null
                : FieldValueFormatter.ToText(field, value);
        }

        return image;
    }

    /// <summary>La llave del registro en palabras, que es como se identifica en la bitácora.</summary>
    private static string DescribeKey(RecordEditorPlan plan, EditableRow row)
    {
        // With RRN identity the key reads "RRN 42"; an unknown RRN shows as "RRN ?".
        if (plan.Identity.UsesRrn)
        {
            return "RRN " + (row.Rrn?.ToString(CultureInfo.InvariantCulture) ?? "?");
        }

        var parts = plan.Identity.Columns.Select(c =>
        {
            // Identity columns are shown with their original value, as in "A=1, B=2". A column
            // missing from the row appears as its bare name.
            var index = row.IndexOf(c);
            return index >= 0
                ? $"{c}={FieldValueFormatter.ToDisplayText(plan.Fields[index], row.Original(index))}"
                : c;
        });

        return string.Join(", ", parts);
    }

    private async Task RollbackQuietlyAsync(IDb2Transaction? transaction)
    {
        if (transaction is null)
        {
            return;
        }

        try
        {
            // CancellationToken.None lets the rollback run even after the caller cancelled. A
            // failed rollback is logged, and the transaction is disposed either way.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            _logger.LogWarning(ex, "No se pudo deshacer el lote del editor de registros");
        }
        finally
        {
            await transaction.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Crea en QTEMP el alias que pide el constructor de SQL del plan, una sola vez por
    /// constructor: el alias de un plan anterior se borra antes de crear el nuevo.
    /// </summary>
    private async Task EnsureAliasAsync(RecordEditorPlan plan, CancellationToken cancellationToken)
    {
        // The comparison is by reference. A new plan with its own builder recreates the alias,
        // even for the same file.
        if (!plan.Builder.NeedsAlias || ReferenceEquals(_aliasOwner, plan.Builder))
        {
            return;
        }

        // The previous alias is dropped first. DropAliasAsync clears the owner even when the drop
        // fails. If the create then throws, the owner stays null and the next call tries again.
        await DropAliasAsync().ConfigureAwait(false);
        await _connection.ExecuteAsync(plan.Builder.CreateAliasSql(), cancellationToken: cancellationToken).ConfigureAwait(false);
        _aliasOwner = plan.Builder;
    }

    private async Task DropAliasAsync()
    {
        if (_aliasOwner is null)
        {
            return;
        }

        try
        {
            await _connection.ExecuteAsync(_aliasOwner.DropAliasSql()).ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            _logger.LogInformation(ex, "No se pudo borrar el alias de QTEMP del editor de registros");
        }
        finally
        {
            _aliasOwner = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Un lote aplicado pero sin confirmar se deshace al cerrar el editor,
        // y queda constancia de ello en la bitácora.
        await RollbackAsync().ConfigureAwait(false);
        await DropAliasAsync().ConfigureAwait(false);
    }
}
