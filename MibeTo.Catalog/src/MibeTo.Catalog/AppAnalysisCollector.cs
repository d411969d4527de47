/*
 * Collects a read-only picture of one IBM i library and stores it, phase by phase, in a snapshot
 * kept by the analysis repository. AnalyzeAsync opens the snapshot and runs each requested phase
 * through EjecutarFaseAsync. It always closes the snapshot with a final state, the flags of the
 * phases that finished, and the issues gathered along the way. Phases read either SQL catalog
 * views and table functions, or CL display commands whose outfiles are written to QTEMP, cleared
 * first and then queried. Later phases read back what earlier ones saved: relations need Files'
 * formats, sources need Members' list, embedded SQL needs References' modules. Issues pile up in
 * the shared _problemas list, so calls on one instance must not overlap.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MibeTo.AppAnalysis.Model;
using MibeTo.AppAnalysis.Repository;
using MibeTo.Core.Abstractions;
using MibeTo.SourceAnalysis;

namespace MibeTo.Catalog;

/// <summary>
/// Recorre una biblioteca de AS/400 con consultas de catálogo de solo lectura y vuelca lo que ve
/// en el almacén de la aplicación: esquema físico y lógico, relaciones entre archivos, inventario
/// de objetos con origen y fecha de última modificación, y miembros de fuente con sus metadatos.
/// </summary>
public sealed class AppAnalysisCollector
{
    // Archivos de salida que usa la recogida, todos en QTEMP; se borran antes de cada uso.
    private const string OutRcdFmt  = "ODBARF";
    /// <summary>
    /// Several queries below name these outfiles as literals instead of through the constant:
    /// QTEMP.ODBAOD, ODBAFD, ODBAML, ODBAPR, ODBAPF and ODBADB. Renaming a constant therefore also
    /// means editing the matching query, or the query will read a file the command never wrote.
    /// </summary>
    private const string OutFieldFmt = "ODBAFD";
    private const string OutAccPth  = "ODBAAP";
    private const string OutMbrList = "ODBAML";
    private const string OutPhysical = "ODBAPF";
    private const string OutLogical  = "ODBALF";
    private const string OutPgmRef   = "ODBAPR";
    private const string OutObjDesc  = "ODBAOD";
    private const string OutDbr      = "ODBADB";
    /// <summary>
    /// Name of the alias LeerMiembroAsync creates in QTEMP for each member it reads. It is dropped
    /// both before and after every read, so at most one such alias exists at a time.
    /// </summary>
    private const string SourceAlias = "ODBASRC";

    /// <summary>
    /// Runs both CL commands and SQL. The QTEMP outfiles and the alias belong to the job behind
    /// this connection, so every step of a run must go through this same connection for a query to
    /// see what a command wrote.
    /// </summary>
    private readonly IDb2Connection _connection;
    private readonly AnalysisRepository _repository;
    private readonly ILogger _logger;

    /// <summary>Problemas encontrados mientras se recoge, para guardarlos al cerrar la instantánea.</summary>
    private readonly List<AnalysisIssue> _problemas = [];

    /// <summary>
    /// Connection and repository are required. Without a logger the collector writes to a no-op
    /// logger, so logging calls never need a null check.
    /// </summary>
    public AppAnalysisCollector(IDb2Connection connection, AnalysisRepository repository, ILogger<AppAnalysisCollector>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(repository);
        _connection = connection;
        _repository = repository;
        _logger     = logger ?? NullLogger<AppAnalysisCollector>.Instance;
    }

    /// <summary>Recoge una biblioteca de principio a fin y devuelve la instantánea ya cerrada.</summary>
    public async Task<AnalysisSnapshot> AnalyzeAsync(
        string library,
        AnalysisScope scope = AnalysisScope.Inventory | AnalysisScope.Files | AnalysisScope.Members
                              | AnalysisScope.References | AnalysisScope.Relations,
        IProgress<AnalysisProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only names fail here with ArgumentException, before any
        // snapshot row exists.
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        // The normalized name is the one used in every command, query and saved record; for
        // example " mylib " becomes MYLIB.
        string lib = Normalizar(library);
        // Issues live in an instance field, so each run starts by discarding those left by the
        // previous run on this collector.
        _problemas.Clear();

        // The snapshot is opened before the try block. A failure here reaches the caller directly
        // and leaves nothing to close; every later failure ends as a closed snapshot instead. The
        // connection's release and user name are recorded with it.
        long snapshotId = await _repository.BeginSnapshotAsync(
            lib, scope, _connection.Release.ToString(), _connection.UserName, DateTime.Now, cancellationToken)
            .ConfigureAwait(false);

        // El alcance logrado es el de las partes que acabaron bien.
        AnalysisScope logrado = AnalysisScope.None;
        // Starts as Complete and changes only in the two catch blocks. A phase that fails with a
        // Db2Exception is absorbed by EjecutarFaseAsync, so the run stays Complete and the gap
        // shows only in logrado and in the saved issues.
        SnapshotState estado  = SnapshotState.Complete;
        string? motivo        = null;

        try
        {
            // Preparation, Cleanup and Completion are reported with zero counts. Only the
            // per-member and per-program reports fill done and total.
            Avisar(progress, AnalysisPhase.Preparation, lib, 0, 0);

            // La instantánea anterior deja reaprovechar los miembros fuente que no cambiaron.
            AnalysisSnapshot? anterior = await UltimaInstantaneaAnteriorAsync(lib, snapshotId, cancellationToken)
                .ConfigureAwait(false);

            // El inventario va primero: los datos de la biblioteca y de cada objeto.
            if (scope.HasFlag(AnalysisScope.Inventory))
            {
                // Each phase passes a lambda that ORs its own flag into logrado. EjecutarFaseAsync
                // calls it only when the work finished without throwing, so a failed phase leaves
                // its bit clear. For example, Inventory succeeding and Files failing gives logrado
                // = Inventory.
                await EjecutarFaseAsync(AnalysisScope.Inventory, AnalysisPhase.Inventory, lib, progress,
                    () => RecogerInventarioAsync(snapshotId, lib, cancellationToken), r => logrado |= r,
                    cancellationToken).ConfigureAwait(false);
            }

            // Must run before Relations: AnadirFormatosCompartidosAsync reads the formats this
            // phase saved to the snapshot. If Files is out of scope or fails before saving
            // formats, no shared-format relations are produced.
            if (scope.HasFlag(AnalysisScope.Files))
            {
                await EjecutarFaseAsync(AnalysisScope.Files, AnalysisPhase.Files, lib, progress,
                    () => RecogerArchivosAsync(snapshotId, lib, cancellationToken), r => logrado |= r,
                    cancellationToken).ConfigureAwait(false);
            }

            // Must run before Source, which reads the member list back from the repository for
            // this snapshot. Without it, the Source phase finds no members and returns at once.
            if (scope.HasFlag(AnalysisScope.Members))
            {
                await EjecutarFaseAsync(AnalysisScope.Members, AnalysisPhase.Members, lib, progress,
                    () => RecogerMiembrosAsync(snapshotId, lib, cancellationToken), r => logrado |= r,
                    cancellationToken).ConfigureAwait(false);
            }

            // Saves bound modules, which the EmbeddedSql phase later reads to decide which
            // programs to query. Without it, EmbeddedSql does nothing.
            if (scope.HasFlag(AnalysisScope.References))
            {
                await EjecutarFaseAsync(AnalysisScope.References, AnalysisPhase.References, lib, progress,
                    () => RecogerReferenciasAsync(snapshotId, lib, cancellationToken), r => logrado |= r,
                    cancellationToken).ConfigureAwait(false);
            }

            // Runs after Files so that its shared-format step can find this snapshot's saved
            // formats.
            if (scope.HasFlag(AnalysisScope.Relations))
            {
                await EjecutarFaseAsync(AnalysisScope.Relations, AnalysisPhase.Relations, lib, progress,
                    () => RecogerRelacionesAsync(snapshotId, lib, cancellationToken), r => logrado |= r,
                    cancellationToken).ConfigureAwait(false);
            }

            // Source and EmbeddedSql are not in the default scope, so they run only when the
            // caller asks for them explicitly.
            if (scope.HasFlag(AnalysisScope.Source))
            {
                await EjecutarFaseAsync(AnalysisScope.Source, AnalysisPhase.Sources, lib, progress,
                    () => RecogerFuentesAsync(snapshotId, lib, anterior, progress, cancellationToken),
                    r => logrado |= r, cancellationToken).ConfigureAwait(false);
            }

            // Reads the modules saved by References in this same snapshot; programs are queried
            // only when at least one of their modules reports SQL statements.
            if (scope.HasFlag(AnalysisScope.EmbeddedSql))
            {
                await EjecutarFaseAsync(AnalysisScope.EmbeddedSql, AnalysisPhase.EmbeddedSql, lib, progress,
                    () => RecogerSqlEmbebidoAsync(snapshotId, lib, progress, cancellationToken),
                    r => logrado |= r, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any phase lands here. Phases already saved stay in the snapshot,
            // and logrado keeps only their flags.
            estado = SnapshotState.Cancelled;
            motivo = "La recogida se canceló; lo recogido hasta ese punto sigue siendo válido.";
        }
        catch (Exception ex)
        {
            // Lo que se recogió antes de reventar se queda; la instantánea se cierra como fallo
            // con el motivo, en vez de quedarse colgada en «En curso» para siempre.
            estado = SnapshotState.Failed;
            // Db2Exceptions inside phases are absorbed by EjecutarFaseAsync, so this block gets
            // other exception types from the phases. It also gets any failure in
            // UltimaInstantaneaAnteriorAsync. The message becomes the snapshot's reason.
            motivo = ex.Message;
            _logger.LogError(ex, "El análisis de {Biblioteca} falló.", lib);
        }

        Avisar(progress, AnalysisPhase.Cleanup, lib, 0, 0);
        if (_problemas.Count > 0)
        {
            // The issue save and the closing call use CancellationToken.None. Passing the caller's
            // token would throw again on a cancelled run and leave the snapshot open and its
            // issues unsaved.
            await _repository.SaveIssuesAsync(snapshotId, _problemas, CancellationToken.None)
                .ConfigureAwait(false);
        }
        // Se cierra siempre, también cancelado o fallido: el registro jamás queda en «En curso».
        await _repository.FinishSnapshotAsync(snapshotId, estado, logrado, DateTime.Now, motivo,
            CancellationToken.None).ConfigureAwait(false);

        Avisar(progress, AnalysisPhase.Completion, lib, 0, 0);

        // The snapshot is read back after closing, so the caller gets the stored final state,
        // scope and times rather than local values.
        return await _repository.GetSnapshotAsync(snapshotId, CancellationToken.None).ConfigureAwait(false)
            ?? throw new InvalidOperationException("La instantánea desapareció al cerrarla.");
    }

    /// <summary>
    /// Ejecuta una parte de la recogida y, si acaba bien, la anota como lograda. Un error de DB2 en
    /// una parte no aborta la recogida: queda como problema y se sigue con las demás. La
    /// cancelación sí corta, para poder parar.
    /// </summary>
    private async Task EjecutarFaseAsync(
        AnalysisScope parte, AnalysisPhase fase, string lib, IProgress<AnalysisProgress>? progress,
        Func<Task> trabajo, Action<AnalysisScope> marcar, CancellationToken cancellationToken)
    {
        // Checked before the phase is reported, so a cancellation between phases stops the run
        // without announcing a phase that never starts.
        cancellationToken.ThrowIfCancellationRequested();
        Avisar(progress, fase, lib, 0, 0);
        try
        {
            // marcar runs only after trabajo completes. Any exception thrown by trabajo skips it,
            // which keeps the phase out of the achieved scope.
            await trabajo().ConfigureAwait(false);
            marcar(parte);
        }
        catch (OperationCanceledException)
        {
            // Rethrown unchanged so AnalyzeAsync records the run as Cancelled instead of as a
            // phase gap.
            throw;
        }
        catch (Db2Exception ex)
        {
            // A DB2 error ends only this phase. Whatever the phase saved before the error stays in
            // the snapshot, its scope bit stays clear, and the next phase still runs. Other
            // exception types are not caught here and end the whole run as Failed.
            _logger.LogWarning(ex, "La fase {Fase} de {Biblioteca} falló.", fase, lib);
            // Object holds the enum name of the phase, while Detail uses the Spanish label from
            // Nombre.
            _problemas.Add(new AnalysisIssue
            {
                Kind    = IssueKind.CollectionGap,
                Library = lib,
                Object  = fase.ToString(),
                Detail  = $"La fase «{Nombre(fase)}» no se pudo completar: {ex.Message}",
            });
        }
    }

    /// <summary>Avisa de la fase en curso; el cliente decide si lo pinta o no.</summary>
    private static void Avisar(IProgress<AnalysisProgress>? progress, AnalysisPhase fase,
        string? detalle, int hecho, int total)
    {
        // Without a progress sink the call does nothing.
        progress?.Report(new AnalysisProgress(fase, detalle, hecho, total));
    }

    /// <summary>
    /// Maps a phase to the label used in issue text. Phases with no label, such as Preparation,
    /// fall back to the enum name.
    /// </summary>
    private static string Nombre(AnalysisPhase fase) => fase switch
    {
        AnalysisPhase.Inventory   => "inventario",
        AnalysisPhase.Files       => "archivos",
        AnalysisPhase.Members     => "miembros",
        AnalysisPhase.References  => "referencias",
        AnalysisPhase.Relations   => "relaciones",
        AnalysisPhase.Sources     => "fuentes",
        AnalysisPhase.EmbeddedSql => "SQL embebido",
        _ => fase.ToString(),
    };

    /// <summary>
    /// Looks at no more than ten recent snapshots of the library. It takes the first one, in the
    /// order the repository returns them, that is not the run just opened and is marked usable. If
    /// none qualifies, the Source phase reads every member afresh.
    /// </summary>
    private async Task<AnalysisSnapshot?> UltimaInstantaneaAnteriorAsync(
        string lib, long actual, CancellationToken cancellationToken)
    {
        var recientes = await _repository.ListSnapshotsAsync(lib, limit: 10, cancellationToken)
            .ConfigureAwait(false);

        return recientes.FirstOrDefault(s => s.Id != actual && s.IsUsable);
    }

    /// <summary>
    /// Recoge el inventario de la biblioteca: sus datos, cada objeto con su origen, propietario,
    /// fechas y uso, y el estado de diario de cada objeto.
    /// </summary>
    private async Task RecogerInventarioAsync(long snapshotId, string lib, CancellationToken cancellationToken)
    {
        // Library facts may be missing, either because no row came back or because the read
        // failed. That only skips this save; the objects are still read and saved.
        LibraryFacts? biblioteca = await LeerBibliotecaAsync(lib, cancellationToken).ConfigureAwait(false);
        if (biblioteca is not null)
        {
            await _repository.SaveLibraryAsync(snapshotId, biblioteca, cancellationToken)
                .ConfigureAwait(false);
        }

        List<AnalyzedObject> objetos = await LeerObjetosAsync(lib, cancellationToken).ConfigureAwait(false);
        await _repository.SaveObjectsAsync(snapshotId, objetos, cancellationToken).ConfigureAwait(false);

        // DSPOBJD aporta el estado de diario por objeto.
        await LeerDiarioDeObjetosAsync(snapshotId, lib, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Lee los datos de la biblioteca del catálogo: tamaño, diario y descripción.</summary>
    private async Task<LibraryFacts?> LeerBibliotecaAsync(string lib, CancellationToken cancellationToken)
    {
        try
        {
            // Only one row is expected for the single library; zero rows yields null rather than
            // an issue.
            Db2QueryResult resultado = await _connection.QueryAsync(
                """
                SELECT OBJECT_COUNT, LIBRARY_SIZE, LIBRARY_TYPE, TEXT_DESCRIPTION, IASP_NAME,
                       JOURNALED, JOURNAL_LIBRARY, JOURNAL_NAME, INHERIT_JOURNALING
                  FROM TABLE(QSYS2.LIBRARY_INFO(?)) X
                """,
                [lib], maxRows: 1, cancellationToken).ConfigureAwait(false);

            if (resultado.Rows.Count == 0)
            {
                return null;
            }

            Db2Row fila = resultado.Rows[0];
            // Counts default to 0 when the column is null. The journal flags go through EsSi, so a
            // value starting with 1, S or Y counts as true.
            return new LibraryFacts
            {
                Name               = lib,
                ObjectCount        = fila.TryGetInt("OBJECT_COUNT") ?? 0,
                Size               = fila.TryGetLong("LIBRARY_SIZE") ?? 0,
                LibraryType        = fila.GetTrimmedString("LIBRARY_TYPE"),
                Text               = fila.GetTrimmedString("TEXT_DESCRIPTION"),
                Asp                = fila.GetTrimmedString("IASP_NAME"),
                Journaled          = EsSi(fila.GetTrimmedString("JOURNALED")),
                JournalLibrary     = fila.GetTrimmedString("JOURNAL_LIBRARY"),
                JournalName        = fila.GetTrimmedString("JOURNAL_NAME"),
                InheritJournaling  = EsSi(fila.GetTrimmedString("INHERIT_JOURNALING")),
            };
        }
        catch (Db2Exception ex)
        {
            // No tener los datos de la biblioteca no impide analizar sus objetos.
            _logger.LogWarning(ex, "No se pudo leer LIBRARY_INFO de {Biblioteca}.", lib);
            // Recorded as a gap and null is returned, so the caller skips SaveLibraryAsync but the
            // Inventory phase can still count as achieved.
            _problemas.Add(new AnalysisIssue
            {
                Kind    = IssueKind.CollectionGap,
                Library = lib,
                Detail  = $"No se pudieron leer los datos de la biblioteca (tamaño, diario): {ex.Message}",
            });
            return null;
        }
    }

    /// <summary>
    /// Lee los objetos con QSYS2.OBJECT_STATISTICS. Le dejamos el origen real (programa, archivo,
    /// miembro) como columnas de la función para no pedirlas después atributo a atributo.
    /// </summary>
    private async Task<List<AnalyzedObject>> LeerObjetosAsync(string lib, CancellationToken cancellationToken)
    {
        // Unlike the library read, a DB2 error here is not caught. It ends the Inventory phase
        // through EjecutarFaseAsync, so neither the objects nor the journal states are saved.
        Db2QueryResult resultado = await _connection.QueryAsync(
            """
            SELECT OBJNAME, OBJTYPE, OBJATTRIBUTE, OBJSIZE, OBJTEXT, OBJOWNER,
                   OBJCREATED, CHANGE_TIMESTAMP, LAST_USED_TIMESTAMP, DAYS_USED_COUNT,
                   LAST_RESET_TIMESTAMP, SOURCE_LIBRARY, SOURCE_FILE, SOURCE_MEMBER,
                   SOURCE_TIMESTAMP
              FROM TABLE(QSYS2.OBJECT_STATISTICS(?, '*ALL')) X
            """,
            [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

        // Capacity comes from the row count, although rows without a name are dropped below.
        var objetos = new List<AnalyzedObject>(resultado.RowCount);

        foreach (Db2Row fila in resultado.Rows)
        {
            string? nombre = fila.GetTrimmedString("OBJNAME");
            // Rows without a name are skipped instead of being stored under an empty key.
            if (nombre is null || nombre.Length == 0)
            {
                continue;
            }

            // Type falls back to *UNKNOWN, so it is never null. Size and days used default to 0,
            // while the dates stay null when absent.
            objetos.Add(new AnalyzedObject
            {
                Library         = lib,
                Name            = nombre,
                Type            = fila.GetTrimmedString("OBJTYPE") ?? "*UNKNOWN",
                Attribute       = fila.GetTrimmedString("OBJATTRIBUTE"),
                Text            = fila.GetTrimmedString("OBJTEXT"),
                Owner           = fila.GetTrimmedString("OBJOWNER"),
                Size            = fila.TryGetLong("OBJSIZE") ?? 0,
                CreatedAt       = fila.TryGetDateTime("OBJCREATED"),
                ChangedAt       = fila.TryGetDateTime("CHANGE_TIMESTAMP"),
                LastUsedAt      = fila.TryGetDateTime("LAST_USED_TIMESTAMP"),
                DaysUsed        = fila.TryGetInt("DAYS_USED_COUNT") ?? 0,
                UseResetAt      = fila.TryGetDateTime("LAST_RESET_TIMESTAMP"),
                SourceLibrary   = fila.GetTrimmedString("SOURCE_LIBRARY"),
                SourceFile      = fila.GetTrimmedString("SOURCE_FILE"),
                SourceMember    = fila.GetTrimmedString("SOURCE_MEMBER"),
                SourceChangedAt = fila.TryGetDateTime("SOURCE_TIMESTAMP"),
            });
        }

        return objetos;
    }

    /// <summary>
    /// DSPOBJD da el estado de diario de cada objeto.
    /// Si falla se sigue sin esos datos: el inventario ya está guardado para entonces.
    /// </summary>
    private async Task LeerDiarioDeObjetosAsync(long snapshotId, string lib, CancellationToken cancellationToken)
    {
        try
        {
            // The outfile is deleted first and its member replaced by the command, so rows left by
            // an earlier run in the same job never mix in.
            await LimpiarOutfileAsync(OutObjDesc, cancellationToken).ConfigureAwait(false);
            await _connection.ExecuteReadOnlyCommandAsync(
                $"DSPOBJD OBJ({lib}/*ALL) OBJTYPE(*ALL) DETAIL(*FULL) OUTPUT(*OUTFILE) " +
                $"OUTFILE(QTEMP/{OutObjDesc}) OUTMBR(*FIRST *REPLACE)", cancellationToken).ConfigureAwait(false);

            // Reads QTEMP.ODBAOD, the same file as OutObjDesc. Objects whose journal status column
            // is blank are filtered out and produce nothing here.
            Db2QueryResult salida = await _connection.QueryAsync(
                """
                SELECT ODOBNM, ODOBTP, ODJRST, ODJRNM, ODJRLB
                  FROM QTEMP.ODBAOD
                 WHERE ODJRST <> ' '
                """, cancellationToken: cancellationToken).ConfigureAwait(false);

            var conDiario = new List<AnalyzedObject>();
            foreach (Db2Row fila in salida.Rows)
            {
                string? nombre = fila.GetTrimmedString("ODOBNM");
                if (nombre is null || nombre.Length == 0)
                {
                    continue;
                }

                // Each entry carries only identity and journal fields; the full object was already
                // saved by SaveObjectsAsync, and these entries go through their own save. Type
                // falls back to *FILE when blank.
                conDiario.Add(new AnalyzedObject
                {
                    Library        = lib,
                    Name           = nombre,
                    Type           = fila.GetTrimmedString("ODOBTP") ?? "*FILE",
                    Journaled      = EsSi(fila.GetTrimmedString("ODJRST")),
                    JournalLibrary = fila.GetTrimmedString("ODJRLB"),
                    JournalName    = fila.GetTrimmedString("ODJRNM"),
                });
            }

            // The save is skipped when no object reported a journal status.
            if (conDiario.Count > 0)
            {
                await _repository.SaveObjectJournalsAsync(snapshotId, conDiario, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Db2Exception ex)
        {
            // Logged at information level and recorded as a gap. The exception does not escape, so
            // the Inventory phase still counts as achieved.
            _logger.LogInformation(ex, "DSPOBJD no devolvió el diario de {Biblioteca}.", lib);
            _problemas.Add(new AnalysisIssue
            {
                Kind    = IssueKind.CollectionGap,
                Library = lib,
                Detail  = $"No se pudo leer el estado de diario por objeto: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// Recorta y pasa a mayúsculas el nombre de la biblioteca y lo valida como nombre de sistema,
    /// porque va por concatenación dentro de los mandatos.
    /// </summary>
    private static string Normalizar(string nombre)
    {
        // Trims and uppercases first, so the checks below see the final form. A lowercase ñ
        // becomes Ñ, which the character test accepts.
        string normalizado = nombre.Trim().ToUpperInvariant();
        // For example, an 11-character name throws, and so does a name that becomes empty after
        // trimming.
        if (normalizado.Length is > 10 or 0)
        {
            throw new ArgumentException($"«{nombre}» no es un nombre de sistema válido: debe tener entre 1 y 10 caracteres.", nameof(nombre));
        }

        foreach (char c in normalizado)
        {
            // Allowed characters are ASCII letters and digits, #, $, @, _ and Ñ. A slash, quote,
            // space, parenthesis or any other character throws, so none of them ever reaches the
            // command strings built from the library name.
            bool valida = char.IsAsciiLetterOrDigit(c) || c is '#' or '$' or '@' or '_' or 'Ñ';
            if (!valida)
            {
                throw new ArgumentException($"«{nombre}» tiene el carácter «{c}», que no vale en un nombre de sistema.", nameof(nombre));
            }
        }

        return normalizado;
    }

    /// <summary>Los indicadores del catálogo llegan en varias grafías; se reconoce lo afirmativo.</summary>
    private static bool EsSi(string? valor)
        => valor is { Length: > 0 } && valor[0] is '1' or 'S' or 'Y';

    /// <summary>
    /// Deletes an outfile from QTEMP before a command recreates it. Every DB2 error is swallowed,
    /// not only "file not found", so a delete that failed for another reason shows up later, when
    /// the command or the query that follows runs.
    /// </summary>
    private async Task LimpiarOutfileAsync(string archivo, CancellationToken cancellationToken)
    {
        try
        {
            await _connection.ExecuteReadOnlyCommandAsync($"DLTF FILE(QTEMP/{archivo})", cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Db2Exception)
        {
            // No estaba: es el caso normal la primera vez.
        }
    }

    /// <summary>
    /// Recoge toda la estructura de datos de la biblioteca: formatos de registro, campos del DDS,
    /// claves de acceso, archivos físicos y lógicos con sus atributos, y las reglas SQL.
    /// </summary>
    private async Task RecogerArchivosAsync(long snapshotId, string lib, CancellationToken cancellationToken)
    {
        // Formats are read first because LeerArchivosAsync uses them to count formats per file. A
        // DB2 error in formats, fields, keys or files ends the Files phase; lists saved before the
        // error stay, and the SQL rules are then not read.
        List<RecordFormat> formatos = await LeerFormatosAsync(lib, cancellationToken).ConfigureAwait(false);
        if (formatos.Count > 0)
        {
            // Each list is saved only when it has rows, so an empty library produces no save calls
            // for it.
            await _repository.SaveFormatsAsync(snapshotId, formatos, cancellationToken).ConfigureAwait(false);
        }

        List<FieldInfo> campos = await LeerCamposAsync(lib, cancellationToken).ConfigureAwait(false);
        if (campos.Count > 0)
        {
            await _repository.SaveFieldsAsync(snapshotId, campos, cancellationToken).ConfigureAwait(false);
        }

        List<KeyFieldInfo> claves = await LeerClavesAsync(lib, cancellationToken).ConfigureAwait(false);
        if (claves.Count > 0)
        {
            await _repository.SaveKeysAsync(snapshotId, claves, cancellationToken).ConfigureAwait(false);
        }

        // Receives the format list already read, instead of querying it again, to fill each file's
        // format count.
        List<AnalyzedFile> archivos = await LeerArchivosAsync(lib, formatos, cancellationToken)
            .ConfigureAwait(false);
        if (archivos.Count > 0)
        {
            await _repository.SaveFilesAsync(snapshotId, archivos, cancellationToken).ConfigureAwait(false);
        }

        // Las reglas de datos —índices, restricciones y disparadores— salen del catálogo SQL y no de
        // DSPFD: es donde están los que nacen con CREATE TABLE o con ADDPFCST.
        await RecogerReglasAsync(snapshotId, lib, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Recoge índices, restricciones y disparadores desde el catálogo SQL del sistema. Es una parte
    /// a parte: si falla, el esquema DDS ya está guardado y el aviso queda como problema, en lugar
    /// de tirar por la borda todo lo que se había recogido antes.
    /// </summary>
    private async Task RecogerReglasAsync(long snapshotId, string lib, CancellationToken cancellationToken)
    {
        // Indexes, constraints and triggers share one try. If constraints fail, triggers are not
        // read either, while the indexes already saved stay.
        try
        {
            List<IndexInfo> indices = await LeerIndicesAsync(lib, cancellationToken).ConfigureAwait(false);
            if (indices.Count > 0)
            {
                await _repository.SaveIndexesAsync(snapshotId, indices, cancellationToken).ConfigureAwait(false);
            }

            List<ConstraintInfo> restricciones = await LeerRestriccionesAsync(lib, cancellationToken)
                .ConfigureAwait(false);
            if (restricciones.Count > 0)
            {
                await _repository.SaveConstraintsAsync(snapshotId, restricciones, cancellationToken)
                    .ConfigureAwait(false);
            }

            List<TriggerInfo> disparadores = await LeerDisparadoresAsync(lib, cancellationToken)
                .ConfigureAwait(false);
            if (disparadores.Count > 0)
            {
                await _repository.SaveTriggersAsync(snapshotId, disparadores, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Db2Exception ex)
        {
            // El resto del esquema no se pierde por esto.
            _logger.LogWarning(ex, "No se pudieron leer las reglas SQL de {Biblioteca}.", lib);
            _problemas.Add(new AnalysisIssue
            {
                Kind    = IssueKind.CollectionGap,
                Library = lib,
                Detail  = $"No se pudieron leer los índices, restricciones y disparadores del catálogo SQL: {ex.Message}",
            });
        }
    }

    /// <summary>
    /// Los índices, con sus columnas y su orden. Un índice llega partido en filas, una por columna:
    /// aquí se vuelven a juntar, porque se guarda por índice y no por columna.
    /// </summary>
    private async Task<List<IndexInfo>> LeerIndicesAsync(string lib, CancellationToken cancellationToken)
    {
        // Maps each index name, ignoring case, to its key columns in ordinal order. It is filled
        // from SYSKEYS and then joined onto each SYSINDEXES row by name.
        var columnas = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Sorting by index and ordinal position is what puts each index's column list in key
        // order, since rows are appended as they come.
        Db2QueryResult filas = await _connection.QueryAsync(
            """
            SELECT INDEX_NAME, COLUMN_NAME, ORDERING, ORDINAL_POSITION
              FROM QSYS2.SYSKEYS
             WHERE INDEX_SCHEMA = ?
             ORDER BY INDEX_NAME, ORDINAL_POSITION
            """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

        foreach (Db2Row fila in filas.Rows)
        {
            string? indice = fila.GetTrimmedString("INDEX_NAME");
            string? campo  = fila.GetTrimmedString("COLUMN_NAME");
            if (indice is not { Length: > 0 } || campo is not { Length: > 0 })
            {
                continue;
            }

            if (!columnas.TryGetValue(indice, out List<string>? lista))
            {
                lista = [];
                columnas[indice] = lista;
            }

            // Only an ORDERING value starting with D or d marks the column as descending; blank or
            // other values count as ascending. An index over A ascending and B descending ends as
            // "A, B DESC".
            bool descendente = fila.GetTrimmedString("ORDERING") is { Length: > 0 } orden
                               && orden[0] is 'D' or 'd';
            lista.Add(descendente ? $"{campo} DESC" : campo);
        }

        Db2QueryResult indices = await _connection.QueryAsync(
            """
            SELECT *
              FROM QSYS2.SYSINDEXES
             WHERE INDEX_SCHEMA = ?
             ORDER BY TABLE_NAME, INDEX_NAME
            """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

        var salida = new List<IndexInfo>(indices.RowCount);
        foreach (Db2Row fila in indices.Rows)
        {
            string? nombre  = fila.GetTrimmedString("INDEX_NAME");
            // The file name prefers the system table name and falls back to the SQL table name.
            // Rows with neither, or without an index name, are skipped.
            string? archivo = fila.GetTrimmedString("SYSTEM_TABLE_NAME")
                              ?? fila.GetTrimmedString("TABLE_NAME");
            if (nombre is not { Length: > 0 } || archivo is not { Length: > 0 })
            {
                continue;
            }

            // Library and file library fall back to lib when null. IS_UNIQUE U becomes UNIQUE, V
            // becomes UNIQUE WHERE NOT NULL, and anything else becomes null. Columns is null for
            // an index that had no rows in SYSKEYS.
            salida.Add(new IndexInfo
            {
                Library       = fila.GetTrimmedString("INDEX_SCHEMA") ?? lib,
                Name          = nombre,
                SystemName    = fila.GetTrimmedString("SYSTEM_INDEX_NAME"),
                File          = archivo,
                FileLibrary   = fila.GetTrimmedString("TABLE_SCHEMA") ?? lib,
                Uniqueness    = fila.GetTrimmedString("IS_UNIQUE")?.ToUpperInvariant() switch
                {
                    "U" => "UNIQUE",
                    "V" => "UNIQUE WHERE NOT NULL",
                    _   => null,
                },
                Columns       = columnas.TryGetValue(nombre, out List<string>? cols)
                                ? string.Join(", ", cols)
                                : null,
                Text          = fila.GetTrimmedString("INDEX_TEXT"),
            });
        }

        return salida;
    }

    /// <summary>Las restricciones, con su clase, sus columnas y —si es una clave foránea— su padre.</summary>
    private async Task<List<ConstraintInfo>> LeerRestriccionesAsync(string lib, CancellationToken cancellationToken)
    {
        // Las columnas vienen aparte, una fila por columna y con su orden dentro de la restricción.
        var columnas = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Builds each constraint's column list in position order; SYSKEYCST gives one row per
        // column.
        Db2QueryResult columnasFilas = await _connection.QueryAsync(
            """
            SELECT CONSTRAINT_NAME, COLUMN_NAME, ORDINAL_POSITION
              FROM QSYS2.SYSKEYCST
             WHERE CONSTRAINT_SCHEMA = ?
             ORDER BY CONSTRAINT_NAME, ORDINAL_POSITION
            """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

        foreach (Db2Row fila in columnasFilas.Rows)
        {
            string? restriccion = fila.GetTrimmedString("CONSTRAINT_NAME");
            string? campo       = fila.GetTrimmedString("COLUMN_NAME");
            if (restriccion is not { Length: > 0 } || campo is not { Length: > 0 })
            {
                continue;
            }

            if (!columnas.TryGetValue(restriccion, out List<string>? lista))
            {
                lista = [];
                columnas[restriccion] = lista;
            }

            // Rows keep their sorted order, so a constraint over CUSTNO then ORDNO joins as
            // "CUSTNO, ORDNO".
            lista.Add(campo);
        }

        // Las foráneas salen de SYSREFCST, que lleva la regla de borrado/actualización y, cruzada
        // con la tabla única del padre, el archivo al que apunta.
        Dictionary<string, (string? Padre, string? Borrado, string? Actualizacion)> foraneas =
            await LeerForaneasAsync(lib, cancellationToken).ConfigureAwait(false);

        // Check clauses are read before the main list so that each constraint can pick its clause
        // by name.
        Dictionary<string, string> comprobaciones = await LeerComprobacionesAsync(lib, cancellationToken)
            .ConfigureAwait(false);

        // The main list of constraints. The key columns, foreign-key data and check clauses read
        // above are attached to each row by constraint name, ignoring case.
        Db2QueryResult filas = await _connection.QueryAsync(
            """
            SELECT *
              FROM QSYS2.SYSCST
             WHERE CONSTRAINT_SCHEMA = ?
             ORDER BY TABLE_NAME, CONSTRAINT_TYPE, CONSTRAINT_NAME
            """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

        var salida = new List<ConstraintInfo>(filas.RowCount);
        foreach (Db2Row fila in filas.Rows)
        {
            string? nombre  = fila.GetTrimmedString("CONSTRAINT_NAME");
            string? archivo = fila.GetTrimmedString("SYSTEM_TABLE_NAME")
                              ?? fila.GetTrimmedString("TABLE_NAME");
            if (nombre is not { Length: > 0 } || archivo is not { Length: > 0 })
            {
                continue;
            }

            // A constraint that is not a foreign key has no entry. datos then stays the default
            // tuple, so the parent table and both rules are stored as null.
            foraneas.TryGetValue(nombre, out var datos);

            // Enabled tries IS_ENABLED, then ENABLED, and otherwise assumes true. Kind comes from
            // ClaseDe, and any type it does not know becomes Other.
            salida.Add(new ConstraintInfo
            {
                Library            = fila.GetTrimmedString("CONSTRAINT_SCHEMA") ?? lib,
                File               = archivo,
                Name               = nombre,
                SystemName         = fila.TryGetString("SYSTEM_CONSTRAINT_NAME"),
                Kind               = ClaseDe(fila.GetTrimmedString("CONSTRAINT_TYPE")),
                Columns            = columnas.TryGetValue(nombre, out List<string>? cols)
                                     ? string.Join(", ", cols)
                                     : null,
                ReferencedTable    = datos.Padre,
                DeleteRule         = datos.Borrado,
                UpdateRule         = datos.Actualizacion,
                CheckClause        = comprobaciones.GetValueOrDefault(nombre),
                Enabled            = fila.TryGetFlag("IS_ENABLED") ?? fila.TryGetFlag("ENABLED") ?? true,
            });
        }

        return salida;
    }

    /// <summary>Las foráneas de la biblioteca, con su padre y sus reglas de borrado y de cambio.</summary>
    private async Task<Dictionary<string, (string? Padre, string? Borrado, string? Actualizacion)>> LeerForaneasAsync(
        string lib, CancellationToken cancellationToken)
    {
        // The LEFT JOIN keeps a foreign key even when its parent constraint row is missing. In
        // that case the parent table is null, but the delete and update rules are still kept.
        Db2QueryResult filas = await _connection.QueryAsync(
            """
            SELECT R.CONSTRAINT_NAME, R.DELETE_RULE, R.UPDATE_RULE,
                   P.TABLE_SCHEMA AS PADRE_BIB, P.SYSTEM_TABLE_NAME AS PADRE_TABLA
              FROM QSYS2.SYSREFCST R
              LEFT JOIN QSYS2.SYSCST P
                ON P.CONSTRAINT_SCHEMA = R.UNIQUE_CONSTRAINT_SCHEMA
               AND P.CONSTRAINT_NAME = R.UNIQUE_CONSTRAINT_NAME
             WHERE R.CONSTRAINT_SCHEMA = ?
            """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

        var mapa = new Dictionary<string, (string?, string?, string?)>(StringComparer.OrdinalIgnoreCase);
        foreach (Db2Row fila in filas.Rows)
        {
            string? nombre = fila.GetTrimmedString("CONSTRAINT_NAME");
            if (nombre is not { Length: > 0 })
            {
                continue;
            }

            string? bib   = fila.GetTrimmedString("PADRE_BIB");
            string? tabla = fila.GetTrimmedString("PADRE_TABLA");
            // The parent is written as library/table, falling back to lib when the parent schema
            // is null; parent schema LIBB and table ORDERS give "LIBB/ORDERS". A later row with
            // the same constraint name replaces the earlier one.
            mapa[nombre] = (
                tabla is { Length: > 0 } ? $"{bib ?? lib}/{tabla}" : null,
                fila.GetTrimmedString("DELETE_RULE"),
                fila.GetTrimmedString("UPDATE_RULE"));
        }
        return mapa;
    }

    /// <summary>El texto de las comprobaciones (CHECK); su cláusula viene suelta en otra vista.</summary>
    private async Task<Dictionary<string, string>> LeerComprobacionesAsync(
        string lib, CancellationToken cancellationToken)
    {
        Db2QueryResult filas = await _connection.QueryAsync(
            """
            SELECT CONSTRAINT_NAME, CHECK_CLAUSE
              FROM QSYS2.SYSCHKCST
             WHERE CONSTRAINT_SCHEMA = ?
            """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

        // Constraints with an empty clause are left out, so their CheckClause comes back null
        // through GetValueOrDefault.
        var mapa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Db2Row fila in filas.Rows)
        {
            string? nombre = fila.GetTrimmedString("CONSTRAINT_NAME");
            string? clausula = fila.GetTrimmedString("CHECK_CLAUSE");
            if (nombre is { Length: > 0 } && clausula is { Length: > 0 })
            {
                mapa[nombre] = clausula;
            }
        }
        return mapa;
    }

    /// <summary>Los disparadores de la biblioteca, con el evento que los manda y el programa que llaman.</summary>
    private async Task<List<TriggerInfo>> LeerDisparadoresAsync(string lib, CancellationToken cancellationToken)
    {
        // Selects triggers by the schema the trigger belongs to. AnadirDisparadoresAsync instead
        // selects them by the schema of the table they fire on.
        Db2QueryResult filas = await _connection.QueryAsync(
            """
            SELECT *
              FROM QSYS2.SYSTRIGGERS
             WHERE TRIGGER_SCHEMA = ?
             ORDER BY EVENT_OBJECT_TABLE, TRIGGER_NAME
            """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

        var salida = new List<TriggerInfo>(filas.RowCount);
        foreach (Db2Row fila in filas.Rows)
        {
            string? nombre  = fila.GetTrimmedString("TRIGGER_NAME");
            string? archivo = fila.GetTrimmedString("SYSTEM_EVENT_OBJECT_TABLE")
                              ?? fila.GetTrimmedString("EVENT_OBJECT_TABLE");
            if (nombre is not { Length: > 0 } || archivo is not { Length: > 0 })
            {
                continue;
            }

            string? programa     = fila.GetTrimmedString("TRIGGER_PROGRAM_NAME");
            string? bibPrograma  = fila.GetTrimmedString("TRIGGER_PROGRAM_LIBRARY");

            // Program is "LIB/PGM" when both parts exist, just the name when the library is blank,
            // and null without a program name. Enabled assumes true when the column is null.
            salida.Add(new TriggerInfo
            {
                Library     = fila.GetTrimmedString("TRIGGER_SCHEMA") ?? lib,
                File        = archivo,
                Name        = nombre,
                Timing      = fila.GetTrimmedString("ACTION_TIMING"),
                Event       = fila.GetTrimmedString("EVENT_MANIPULATION"),
                Granularity = fila.GetTrimmedString("ACTION_ORIENTATION"),
                Program     = programa is { Length: > 0 }
                              ? (bibPrograma is { Length: > 0 } ? $"{bibPrograma}/{programa}" : programa)
                              : null,
                Enabled     = fila.TryGetFlag("ENABLED") ?? true,
                Text        = fila.GetTrimmedString("TRIGGER_TEXT"),
            });
        }

        return salida;
    }

    /// <summary>El tipo de restricción como lo llama el SQL, al clasificador del modelo.</summary>
    private static ConstraintKind ClaseDe(string? tipo) => tipo?.ToUpperInvariant() switch
    {
        "PRIMARY KEY" => ConstraintKind.PrimaryKey,
        "UNIQUE"      => ConstraintKind.Unique,
        "FOREIGN KEY" => ConstraintKind.Foreign,
        "CHECK"       => ConstraintKind.Check,
        _             => ConstraintKind.Other,
    };

    /// <summary>
    /// Writes the record formats of every file in the library to a QTEMP outfile with DSPFD
    /// *RCDFMT, then reads them back.
    /// </summary>
    private async Task<List<RecordFormat>> LeerFormatosAsync(string lib, CancellationToken cancellationToken)
    {
        await LimpiarOutfileAsync(OutRcdFmt, cancellationToken).ConfigureAwait(false);
        await _connection.ExecuteReadOnlyCommandAsync(
            $"DSPFD FILE({lib}/*ALL) TYPE(*RCDFMT) OUTPUT(*OUTFILE) " +
            $"OUTFILE(QTEMP/{OutRcdFmt}) OUTMBR(*FIRST *REPLACE)", cancellationToken).ConfigureAwait(false);

        Db2QueryResult salida = await _connection.QueryAsync(
            "SELECT RFFILE, RFLIB, RFNAME, RFID, RFLEN, RFFLDN FROM QTEMP." + OutRcdFmt,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var formatos = new List<RecordFormat>(salida.RowCount);
        foreach (Db2Row fila in salida.Rows)
        {
            string? archivo = fila.GetTrimmedString("RFFILE");
            string? nombre  = fila.GetTrimmedString("RFNAME");
            // The key is file/format, for example CUST/CUSTR, compared ignoring case. A repeat of
            // the same pair is skipped, so the first row's level id and lengths win.
            if (archivo is not { Length: > 0 } || nombre is not { Length: > 0 } || !vistos.Add($"{archivo}/{nombre}"))
            {
                continue;
            }

            formatos.Add(new RecordFormat
            {
                Library      = fila.GetTrimmedString("RFLIB") ?? lib,
                File         = archivo,
                Name         = nombre,
                LevelId      = fila.GetTrimmedString("RFID"),
                RecordLength = fila.TryGetInt("RFLEN") ?? 0,
                FieldCount   = fila.TryGetInt("RFFLDN") ?? 0,
            });
        }

        return formatos;
    }

    /// <summary>
    /// Los campos de cada formato, de DSPFFD. WHCSID 0 o 65535 significa que el descriptor no
    /// traía CCSID explícito: se guarda como nulo en vez de inventarse un valor.
    /// </summary>
    private async Task<List<FieldInfo>> LeerCamposAsync(string lib, CancellationToken cancellationToken)
    {
        await LimpiarOutfileAsync(OutFieldFmt, cancellationToken).ConfigureAwait(false);
        await _connection.ExecuteReadOnlyCommandAsync(
            $"DSPFFD FILE({lib}/*ALL) OUTPUT(*OUTFILE) " +
            $"OUTFILE(QTEMP/{OutFieldFmt}) OUTMBR(*FIRST *REPLACE)", cancellationToken).ConfigureAwait(false);

        // Reads QTEMP.ODBAFD, the file named by OutFieldFmt and just filled by DSPFFD.
        Db2QueryResult salida = await _connection.QueryAsync(
            """
            SELECT WHFILE, WHNAME, WHFLDE, WHFLDI, WHFLDT, WHFLDB, WHFLDD,
                   WHFLDP, WHCSID, WHNULL, WHFTXT, WHCHD1, WHCHD2, WHCHD3, WHVARL
              FROM QTEMP.ODBAFD
            """, cancellationToken: cancellationToken).ConfigureAwait(false);

        var campos = new List<FieldInfo>(salida.RowCount);
        // A running field counter per file/format, used to number fields in the order the outfile
        // returns them.
        var porFormato = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Db2Row fila in salida.Rows)
        {
            string? archivo = fila.GetTrimmedString("WHFILE");
            string? sistema = fila.GetTrimmedString("WHFLDE");
            if (archivo is not { Length: > 0 } || sistema is not { Length: > 0 })
            {
                continue;
            }

            // A missing format name becomes an empty string, so the keys built below stay well
            // formed.
            string formato = fila.GetTrimmedString("WHNAME") ?? string.Empty;
            string clave = $"{archivo}/{formato}/{sistema}";
            // Duplicates are skipped before the counter moves, so repeated rows leave no gaps in
            // the ordinals.
            if (!vistos.Add(clave))
            {
                continue;
            }

            string claveFormato = $"{archivo}/{formato}";
            porFormato.TryGetValue(claveFormato, out int orden);
            // TryGetValue leaves orden at 0 for a new format, so its first field gets 1, the next
            // 2, and so on.
            porFormato[claveFormato] = ++orden;

            int digitos = fila.TryGetInt("WHFLDD") ?? 0;
            int longitud = fila.TryGetInt("WHFLDB") ?? 0;
            // Un campo de longitud variable lleva en el buffer 2 bytes más, los de su longitud.
            bool variable = EsSi(fila.GetTrimmedString("WHVARL"));
            int decimales = fila.TryGetInt("WHFLDP") ?? 0;

            // Length uses the digit count for numeric fields and the byte length otherwise, minus
            // the 2-byte prefix for variable-length fields. DECIMAL(9,2) gives 9 with scale 2; a
            // variable field with buffer length 52 gives 50; a fixed 30-byte field gives 30 with
            // null scale. Name falls back to the system name.
            campos.Add(new FieldInfo
            {
                Library   = lib,
                File      = archivo,
                Format    = formato,
                Name      = fila.GetTrimmedString("WHFLDI") ?? sistema,
                SystemName = sistema,
                DataType  = TipoDds(fila.GetTrimmedString("WHFLDT"), decimales),
                Length    = digitos > 0 ? digitos : variable ? longitud - 2 : longitud,
                Scale     = digitos > 0 ? decimales : null,
                Nullable  = EsSi(fila.GetTrimmedString("WHNULL")),
                Ccsid     = Ccsid(fila.TryGetInt("WHCSID")),
                Heading   = Encabezado(fila),
                Text      = fila.GetTrimmedString("WHFTXT"),
                Ordinal   = orden,
            });
        }

        return campos;
    }

    /// <summary>
    /// Las claves de las vías de acceso de todos los archivos, del archivo de salida de
    /// <c>DSPFD TYPE(*ACCPTH)</c>: una fila por campo clave, con su número y su orden. Los
    /// archivos en secuencia de llegada traen una fila sin campo clave, que se salta.
    /// </summary>
    private async Task<List<KeyFieldInfo>> LeerClavesAsync(string lib, CancellationToken cancellationToken)
    {
        // Same clear-then-write pattern as the other outfiles, using DSPFD *ACCPTH for every file
        // in the library.
        await LimpiarOutfileAsync(OutAccPth, cancellationToken).ConfigureAwait(false);
        await _connection.ExecuteReadOnlyCommandAsync(
            $"DSPFD FILE({lib}/*ALL) TYPE(*ACCPTH) OUTPUT(*OUTFILE) " +
            $"OUTFILE(QTEMP/{OutAccPth}) OUTMBR(*FIRST *REPLACE)", cancellationToken).ConfigureAwait(false);

        // Sorting by file and key number keeps each file's keys in key order.
        Db2QueryResult salida = await _connection.QueryAsync(
            "SELECT APFILE, APKEYF, APKEYN, APKSEQ FROM QTEMP." + OutAccPth + " ORDER BY APFILE, APKEYN",
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var claves = new List<KeyFieldInfo>(salida.RowCount);
        foreach (Db2Row fila in salida.Rows)
        {
            string? archivo = fila.GetTrimmedString("APFILE");
            string? campo   = fila.GetTrimmedString("APKEYF");
            // Rows without a file or key field, such as those of arrival-sequence files, are
            // skipped.
            if (archivo is not { Length: > 0 } || campo is not { Length: > 0 })
            {
                continue;
            }

            // When APKEYN is null, the position is the number of keys already collected for that
            // file plus one, so a file with two earlier keys gets 3. Only an APKSEQ of D or d
            // marks a key as descending.
            claves.Add(new KeyFieldInfo
            {
                Library    = lib,
                File       = archivo,
                Field      = campo,
                Position   = fila.TryGetInt("APKEYN") ?? claves.Count(c => c.File == archivo) + 1,
                Descending = fila.GetTrimmedString("APKSEQ") is "D" or "d",
            });
        }

        return claves;
    }

    /// <summary>
    /// El nombre del tipo a partir de la letra DDS de WHFLDT. Un binario con decimales no se
    /// toma por entero. Una letra desconocida se devuelve tal cual.
    /// </summary>
    private static string TipoDds(string? letra, int decimales) => (letra?.Trim().ToUpperInvariant()) switch
    {
        "A" => "CHAR",
        "P" => "DECIMAL",
        "S" => "NUMERIC",
        "B" => decimales > 0 ? "BINARY" : "INTEGER",
        "F" => "FLOAT",
        "L" => "DATE",
        "T" => "TIME",
        "Z" => "TIMESTAMP",
        "G" => "GRAPHIC",
        "J" => "DBCS-OPEN",
        "E" => "DBCS-EITHER",
        "O" => "DBCS-ONLY",
        "H" => "HEX",
        "1" => "BLOB",
        "2" => "CLOB",
        "3" => "DBCLOB",
        "4" => "LINK",
        "5" => "XML",
        "6" => "ROWID",
        null or "" => "DESCONOCIDO",
        string otra => otra,
    };

    /// <summary>0 y 65535 significan "sin CCSID explícito": no es un valor, es la ausencia de uno.</summary>
    private static int? Ccsid(int? valor) => valor is 0 or 65535 ? null : valor;

    /// <summary>El encabezado de la columna, si el DDS lo traía.</summary>
    private static string? Encabezado(Db2Row fila)
    {
        // Joins the three heading lines with single spaces, skipping empty ones: "Customer", blank
        // and "Name" give "Customer Name". Three blanks give an empty string, which becomes null.
        string? unido = string.Join(' ',
            new[] { "WHCHD1", "WHCHD2", "WHCHD3" }.Select(c => fila.GetTrimmedString(c))
                .Where(t => t is { Length: > 0 })!);
        return unido.Length == 0 ? null : unido;
    }

    /// <summary>
    /// El tipo de objeto SQL (PHSQLT/LGSQLT) a nuestro origen. "I" es índice, "L" alias,
    /// "P" procedimiento, "T" tabla y "V" vista; en blanco o "0" es un archivo de sistema de toda la vida.
    /// </summary>
    private static ObjectOrigin OrigenSql(string? tipo) => (tipo?.Trim().ToUpperInvariant()) switch
    {
        "I" or "L" or "P" or "T" or "V" => ObjectOrigin.Sql,
        null or "" or "0"               => ObjectOrigin.Dds,
        _                               => ObjectOrigin.Unknown,
    };

    /// <summary>
    /// Los miembros de los archivos de la biblioteca, de DSPFD *MBRLIST: tipo, texto, registros,
    /// registros borrados, tamaño y fecha de cambio.
    /// </summary>
    private async Task RecogerMiembrosAsync(long snapshotId, string lib, CancellationToken cancellationToken)
    {
        // Lists the members of every file that DSPFD finds in the library, through one *MBRLIST
        // outfile.
        await LimpiarOutfileAsync(OutMbrList, cancellationToken).ConfigureAwait(false);
        await _connection.ExecuteReadOnlyCommandAsync(
            $"DSPFD FILE({lib}/*ALL) TYPE(*MBRLIST) OUTPUT(*OUTFILE) " +
            $"OUTFILE(QTEMP/{OutMbrList}) OUTMBR(*FIRST *REPLACE)", cancellationToken).ConfigureAwait(false);

        // Reads QTEMP.ODBAML, the file named by OutMbrList.
        Db2QueryResult salida = await _connection.QueryAsync(
            """
            SELECT MLFILE, MLLIB, MLNAME, MLSEU, MLMTXT, MLNRCD, MLNDTR, MLSIZE,
                   MLCCEN, MLCHGC, MLCHGD, MLCHGT
              FROM QTEMP.ODBAML
            """, cancellationToken: cancellationToken).ConfigureAwait(false);

        var miembros = new List<SourceMemberInfo>(salida.RowCount);
        foreach (Db2Row fila in salida.Rows)
        {
            string? archivo = fila.GetTrimmedString("MLFILE");
            string? nombre  = fila.GetTrimmedString("MLNAME");
            if (archivo is not { Length: > 0 } || nombre is not { Length: > 0 })
            {
                continue;
            }

            // MemberType is null when the source type is blank. That null is what SourceParsers
            // later receives for such members.
            string? pdm = fila.GetTrimmedString("MLSEU");
            miembros.Add(new SourceMemberInfo
            {
                Library        = fila.GetTrimmedString("MLLIB") ?? lib,
                File           = archivo,
                Name           = nombre,
                MemberType     = pdm is { Length: > 0 } ? pdm : null,
                Text           = fila.GetTrimmedString("MLMTXT"),
                Records        = fila.TryGetLong("MLNRCD") ?? 0,
                DeletedRecords = fila.TryGetLong("MLNDTR") ?? 0,
                Size           = fila.TryGetLong("MLSIZE") ?? 0,
                ChangedAt      = FechaDeOutfile(
                    fila.GetTrimmedString("MLCHGC"), fila.GetTrimmedString("MLCHGD"),
                    fila.GetTrimmedString("MLCHGT")),
            });
        }

        if (miembros.Count > 0)
        {
            // These saved members are what the Source phase reads back. A DB2 error before this
            // point ends the Members phase with nothing saved, and Source then finds no members.
            await _repository.SaveMembersAsync(snapshotId, miembros, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>La fecha y hora que DSPFD pone en claro; null si el campo no las trae.</summary>
    private static DateTime? FechaDeOutfile(string? siglo, string? fecha, string? hora)
    {
        // The date must be exactly six digits, YYMMDD, with month 1 to 12 and day 1 to 31;
        // otherwise the result is null. Days beyond the month's length pass this check and are
        // caught when the DateTime is built.
        if (fecha is not { Length: 6 }
            || !int.TryParse(fecha[..2], out int ano)
            || !int.TryParse(fecha.AsSpan(2, 2), out int mes)
            || !int.TryParse(fecha.AsSpan(4), out int dia)
            || mes is < 1 or > 12 || dia is < 1 or > 31)
        {
            return null;
        }

        // A century flag of 0 means 19xx; anything else, blank or null included, means 20xx. Date
        // 240315 with flag 1 is 15 March 2024, and 990101 with flag 0 is 1 January 1999.
        ano += siglo is { Length: > 0 } && siglo[0] == '0' ? 1900 : 2000;

        int h = 0, m = 0, s = 0;
        // The time is optional. Anything not six characters long gives midnight, and a part that
        // fails to parse becomes 0, because TryParse writes 0 on failure.
        if (hora is { Length: 6 })
        {
            int.TryParse(hora.AsSpan(0, 2), out h);
            int.TryParse(hora.AsSpan(2, 2), out m);
            int.TryParse(hora.AsSpan(4), out s);
        }

        try
        {
            // Hours, minutes and seconds wrap with modulo, so 250070 gives 01:00:10. The kind is
            // Unspecified because the outfile carries no time zone.
            return new DateTime(ano, mes, dia, h % 24, m % 60, s % 60, DateTimeKind.Unspecified);
        }
        catch (ArgumentOutOfRangeException)
        {
            // An impossible date that passed the range checks, such as 240230 (30 February), ends
            // here as null.
            return null;
        }
    }

    /// <summary>
    /// Las referencias de programa: qué objetos usa cada uno, según DSPPGMREF, más sus módulos y
    /// sus enlaces. El tipo y el atributo de cada programa salen de los objetos reales; sin
    /// programas no se ejecuta DSPPGMREF.
    /// </summary>
    private async Task RecogerReferenciasAsync(long snapshotId, string lib, CancellationToken cancellationToken)
    {
        // Program types and attributes are read first. An empty map, whether the library has no
        // programs or the read failed, stops the phase right after modules are saved.
        Dictionary<string, (string Tipo, string? Atributo)> atributos =
            await LeerAtributosDeProgramasAsync(lib, cancellationToken).ConfigureAwait(false);

        // Modules are saved even when no programs are found, because EmbeddedSql reads them from
        // this snapshot.
        List<BoundModule> modulos = await LeerModulosAsync(lib, cancellationToken).ConfigureAwait(false);
        if (modulos.Count > 0)
        {
            await _repository.SaveModulesAsync(snapshotId, modulos, cancellationToken).ConfigureAwait(false);
        }

        if (atributos.Count == 0)
        {
            _logger.LogInformation("{Biblioteca} no tiene programas ni módulos: no se ejecuta DSPPGMREF.", lib);
            // Returning here still marks References as achieved, with modules saved but no
            // references or links.
            return;
        }

        List<ProgramObjectReference> referencias = await LeerReferenciasAsync(lib, atributos, cancellationToken)
            .ConfigureAwait(false);
        if (referencias.Count > 0)
        {
            await _repository.SaveReferencesAsync(snapshotId, referencias, cancellationToken).ConfigureAwait(false);
        }

        // Links are derived from the references just read, then extended with catalog data inside
        // LeerEnlacesAsync.
        List<ProgramLink> enlaces = await LeerEnlacesAsync(lib, referencias, cancellationToken).ConfigureAwait(false);
        if (enlaces.Count > 0)
        {
            await _repository.SaveLinksAsync(snapshotId, enlaces, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>El tipo y el atributo de cada programa, de los objetos reales.</summary>
    private async Task<Dictionary<string, (string Tipo, string? Atributo)>> LeerAtributosDeProgramasAsync(
        string lib, CancellationToken cancellationToken)
    {
        // Keyed by object name ignoring case; the same name can appear as *PGM, *SRVPGM and
        // *MODULE.
        var mapa = new Dictionary<string, (string, string?)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            Db2QueryResult filas = await _connection.QueryAsync(
                """
                SELECT OBJNAME, OBJTYPE, OBJATTRIBUTE
                  FROM TABLE(QSYS2.OBJECT_STATISTICS(?, '*PGM *SRVPGM *MODULE')) X
                """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

            foreach (Db2Row fila in filas.Rows)
            {
                string? nombre = fila.GetTrimmedString("OBJNAME");
                // Type defaults to *PGM when the column is null.
                string tipo = fila.GetTrimmedString("OBJTYPE") ?? "*PGM";
                // Un módulo no quita el sitio al programa que se llama igual.
                if (nombre is { Length: > 0 }
                    && !(string.Equals(tipo, "*MODULE", StringComparison.OrdinalIgnoreCase) && mapa.ContainsKey(nombre)))
                {
                    // A *PGM or *SRVPGM row overwrites an earlier entry with the same name, while
                    // a *MODULE row only fills an empty slot. For PGMA, *MODULE then *PGM ends as
                    // *PGM, and *PGM then *MODULE keeps *PGM.
                    mapa[nombre] = (tipo,
                                    fila.GetTrimmedString("OBJATTRIBUTE"));
                }
            }
        }
        catch (Db2Exception ex)
        {
            _logger.LogWarning(ex, "No se pudieron leer los atributos de los programas de {Lib}.", lib);
            // Recorded as a gap. The map returned is then empty or partial, and an empty map makes
            // RecogerReferenciasAsync skip DSPPGMREF.
            _problemas.Add(new AnalysisIssue
            {
                Kind    = IssueKind.CollectionGap,
                Library = lib,
                Detail  = $"No se pudieron leer los atributos de los programas: {ex.Message}",
            });
        }
        return mapa;
    }

    /// <summary>Los módulos de los programas y de los service programs, con su fuente y el aporte SQL.</summary>
    private async Task<List<BoundModule>> LeerModulosAsync(string lib, CancellationToken cancellationToken)
    {
        var lista = new List<BoundModule>();
        try
        {
            Db2QueryResult filas = await _connection.QueryAsync(
                """
                SELECT PROGRAM_NAME, BOUND_MODULE, MODULE_ATTRIBUTE, SOURCE_FILE_LIBRARY,
                       SOURCE_FILE, SOURCE_FILE_MEMBER, SOURCE_CHANGE_TIMESTAMP,
                       SQL_STATEMENT_COUNT
                  FROM QSYS2.BOUND_MODULE_INFO
                 WHERE PROGRAM_LIBRARY = ?
                """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

            foreach (Db2Row fila in filas.Rows)
            {
                string? programa = fila.GetTrimmedString("PROGRAM_NAME");
                string? modulo   = fila.GetTrimmedString("BOUND_MODULE");
                // Rows without a program are skipped. A blank module name falls back to the
                // program name below.
                if (programa is not { Length: > 0 })
                {
                    continue;
                }

                // SqlStatements defaults to 0, and a 0 keeps the program out of the EmbeddedSql
                // phase.
                lista.Add(new BoundModule
                {
                    Library          = lib,
                    Program          = programa,
                    Module           = modulo is { Length: > 0 } ? modulo : programa,
                    Attribute        = fila.GetTrimmedString("MODULE_ATTRIBUTE"),
                    SourceLibrary    = fila.GetTrimmedString("SOURCE_FILE_LIBRARY"),
                    SourceFile       = fila.GetTrimmedString("SOURCE_FILE"),
                    SourceMember     = fila.GetTrimmedString("SOURCE_FILE_MEMBER"),
                    SourceChangedAt  = fila.TryGetDateTime("SOURCE_CHANGE_TIMESTAMP"),
                    SqlStatements    = fila.TryGetInt("SQL_STATEMENT_COUNT") ?? 0,
                });
            }
        }
        catch (Db2Exception ex)
        {
            // Only logged, with no issue recorded, and an empty or partial list is returned. The
            // References phase then saves fewer modules, and EmbeddedSql sees fewer programs with
            // SQL.
            _logger.LogWarning(ex, "No se pudieron leer los módulos de {Lib}.", lib);
        }
        return lista;
    }

    private async Task<List<ProgramObjectReference>> LeerReferenciasAsync(
        string lib, Dictionary<string, (string Tipo, string? Atributo)> atributos,
        CancellationToken cancellationToken)
    {
        // The outfile is cleared outside the try; LimpiarOutfileAsync swallows its own DB2 errors.
        await LimpiarOutfileAsync(OutPgmRef, cancellationToken).ConfigureAwait(false);
        try
        {
            await _connection.ExecuteReadOnlyCommandAsync(
                $"DSPPGMREF PGM({lib}/*ALL) OBJTYPE(*ALL) OUTPUT(*OUTFILE) " +
                $"OUTFILE(QTEMP/{OutPgmRef}) OUTMBR(*FIRST *REPLACE)", cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            // A failed DSPPGMREF yields no references and no issue, so the links then come only
            // from the catalog queries.
            _logger.LogInformation(ex, "DSPPGMREF no devolvió nada para {Lib}.", lib);
            return [];
        }

        // Reads QTEMP.ODBAPR. Unlike the command above, a DB2 error here is not caught and ends
        // the References phase.
        Db2QueryResult salida = await _connection.QueryAsync(
            """
            SELECT WHLIB, WHPNAM, WHFNAM, WHLNAM, WHSNAM, WHRFNM, WHRFSN, WHRFFN,
                   WHFUSG, WHOTYP
              FROM QTEMP.ODBAPR
            """, cancellationToken: cancellationToken).ConfigureAwait(false);

        var referencias = new List<ProgramObjectReference>(salida.RowCount);
        foreach (Db2Row fila in salida.Rows)
        {
            string? programa = fila.GetTrimmedString("WHPNAM");
            string? objeto   = fila.GetTrimmedString("WHFNAM");
            if (programa is not { Length: > 0 } || objeto is not { Length: > 0 })
            {
                continue;
            }

            // For a program missing from the map, datos is the default tuple, so ProgramType
            // becomes *PGM and Attribute null.
            atributos.TryGetValue(programa, out (string Tipo, string? Atributo) datos);

            // WHFUSG goes through Uso. 5 has the update bit and gives Update; 3 gives InputOutput;
            // 9 gives Input because its low bits are 1; 8 gives Other; 0 gives Unknown.
            referencias.Add(new ProgramObjectReference
            {
                Library          = fila.GetTrimmedString("WHLIB") ?? lib,
                Program          = programa,
                ProgramType      = datos.Tipo ?? "*PGM",
                Attribute        = datos.Atributo,
                ObjectLibrary    = fila.GetTrimmedString("WHLNAM"),
                ObjectName       = objeto,
                ObjectType       = fila.GetTrimmedString("WHOTYP"),
                RecordFormat     = fila.GetTrimmedString("WHRFNM"),
                CompiledLevelId  = fila.GetTrimmedString("WHRFSN"),
                FieldCount       = fila.TryGetInt("WHRFFN") ?? 0,
                Usage            = Uso(fila.TryGetInt("WHFUSG") ?? 0),
                Source           = FactSource.Command,
            });
        }

        return referencias;
    }

    /// <summary>El byte de uso, en bits: 1 entrada, 2 salida, 4 actualización; 8 o más lo marca el compilador.</summary>
    private static ObjectUsage Uso(int valor) => (valor & 4) != 0 ? ObjectUsage.Update : (valor & 3) switch
    {
        1 => ObjectUsage.Input,
        2 => ObjectUsage.Output,
        3 => ObjectUsage.InputOutput,
        _ => valor >= 8 ? ObjectUsage.Other : ObjectUsage.Unknown,
    };

    /// <summary>
    /// De las referencias salen los enlaces —quién llama a qué programa o service program— y se
    /// añaden los enlaces ILE y los procedimientos importados y exportados desde el catálogo.
    /// </summary>
    private async Task<List<ProgramLink>> LeerEnlacesAsync(
        string lib, List<ProgramObjectReference> referencias, CancellationToken cancellationToken)
    {
        var enlaces = new List<ProgramLink>();

        foreach (ProgramObjectReference r in referencias)
        {
            // ObjectType is compared exactly, so only uppercase *PGM and *SRVPGM references become
            // links; references to files and other objects are left out.
            bool ejecutable = r.ObjectType is "*PGM" or "*SRVPGM";
            if (!ejecutable)
            {
                continue;
            }

            enlaces.Add(new ProgramLink
            {
                Library        = r.Library,
                Program        = r.Program,
                TargetLibrary  = r.ObjectLibrary,
                Target         = r.ObjectName,
                Kind           = r.ObjectType == "*SRVPGM" ? ProgramLinkKind.ServiceProgram : ProgramLinkKind.Program,
                Source         = FactSource.Command,
            });
        }

        // Catalog links are appended after the command-derived ones, and this order decides which
        // copy survives the de-duplication below.
        await AnadirEnlacesIleAsync(lib, enlaces, cancellationToken).ConfigureAwait(false);
        // Grouping keeps the first link for each program, target and kind, ignoring case and
        // library. A call found by both DSPPGMREF and BOUND_SRVPGM_INFO is kept in its Command
        // form. Procedure links differ in kind, so they never merge with program links.
        await AnadirProcedimientosAsync(lib, enlaces, cancellationToken).ConfigureAwait(false);

        // Un mismo enlace puede llegar por varias vías: uno solo por programa, destino y clase.
        return enlaces
            .GroupBy(e => $"{e.Program}|{e.Target}|{e.Kind}", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    private async Task AnadirEnlacesIleAsync(string lib, List<ProgramLink> enlaces, CancellationToken cancellationToken)
    {
        try
        {
            Db2QueryResult filas = await _connection.QueryAsync(
                """
                SELECT PROGRAM_NAME, BOUND_SERVICE_PROGRAM_LIBRARY, BOUND_SERVICE_PROGRAM,
                       BOUND_SERVICE_PROGRAM_ACTIVATION
                  FROM QSYS2.BOUND_SRVPGM_INFO
                 WHERE PROGRAM_LIBRARY = ?
                """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

            foreach (Db2Row fila in filas.Rows)
            {
                string? programa = fila.GetTrimmedString("PROGRAM_NAME");
                string? servicio = fila.GetTrimmedString("BOUND_SERVICE_PROGRAM");
                // Each bound service program becomes a ServiceProgram link, with its activation
                // value as Detail.
                if (programa is { Length: > 0 } && servicio is { Length: > 0 })
                {
                    enlaces.Add(new ProgramLink
                    {
                        Library        = lib,
                        Program        = programa,
                        TargetLibrary  = fila.GetTrimmedString("BOUND_SERVICE_PROGRAM_LIBRARY"),
                        Target         = servicio,
                        Kind           = ProgramLinkKind.ServiceProgram,
                        Detail         = fila.GetTrimmedString("BOUND_SERVICE_PROGRAM_ACTIVATION"),
                        Source         = FactSource.Catalog,
                    });
                }
            }
        }
        catch (Db2Exception ex)
        {
            // Only logged, with no issue recorded; the links from DSPPGMREF and the procedures are
            // kept.
            _logger.LogInformation(ex, "No se pudieron leer los enlaces ILE de {Lib}.", lib);
        }
    }

    private async Task AnadirProcedimientosAsync(string lib, List<ProgramLink> enlaces, CancellationToken cancellationToken)
    {
        try
        {
            Db2QueryResult filas = await _connection.QueryAsync(
                """
                SELECT PROGRAM_NAME, SYMBOL_NAME, SYMBOL_USAGE
                  FROM QSYS2.PROGRAM_EXPORT_IMPORT_INFO
                 WHERE PROGRAM_LIBRARY = ?
                """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

            foreach (Db2Row fila in filas.Rows)
            {
                string? programa   = fila.GetTrimmedString("PROGRAM_NAME");
                string? simbolo    = fila.GetTrimmedString("SYMBOL_NAME");
                if (programa is not { Length: > 0 } || simbolo is not { Length: > 0 })
                {
                    continue;
                }

                // *PROCEXP son exportaciones del service program; *PROCIMP, llamadas a procedimiento.
                string? uso = fila.GetTrimmedString("SYMBOL_USAGE");
                // *PROCIMP gives a Procedure link; every other usage value, *PROCEXP included,
                // gives ExportedProcedure with the raw usage in Detail. Target is the symbol name,
                // and TargetLibrary is left unset.
                enlaces.Add(new ProgramLink
                {
                    Library  = lib,
                    Program  = programa,
                    Target   = simbolo,
                    Kind     = uso == "*PROCIMP" ? ProgramLinkKind.Procedure : ProgramLinkKind.ExportedProcedure,
                    Detail   = uso,
                    Source   = FactSource.Catalog,
                });
            }
        }
        catch (Db2Exception ex)
        {
            // Only logged, with no issue recorded; the links gathered so far are kept.
            _logger.LogInformation(ex, "No se pudieron leer los procedimientos de {Lib}.", lib);
        }
    }

    /// <summary>
    /// Los archivos físicos y lógicos de la biblioteca, con sus formatos, miembros, diario,
    /// origen y tamaños.
    /// </summary>
    private async Task<List<AnalyzedFile>> LeerArchivosAsync(string lib, List<RecordFormat> formatos, CancellationToken cancellationToken)
    {
        // Physicals and logicals share this dictionary, keyed by name ignoring case, so a later
        // entry with the same name replaces an earlier one.
        var archivos = new Dictionary<string, AnalyzedFile>(StringComparer.OrdinalIgnoreCase);

        // Cuántos formatos tiene cada archivo.
        Dictionary<string, int> porArchivo = formatos.GroupBy(f => f.File, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Physicals first, then logicals, then sizes. Sizes only update entries already present,
        // so they must come last. A DB2 error in the physical read ends the Files phase, while a
        // failed logical DSPFD just leaves logicals out.
        await LeerFisicosAsync(lib, archivos, porArchivo, cancellationToken).ConfigureAwait(false);
        await LeerLogicosAsync(lib, archivos, porArchivo, cancellationToken).ConfigureAwait(false);
        // A DB2 error in the size query is not caught. The phase then ends before SaveFilesAsync,
        // so no files of this run are saved, though formats, fields and keys already are.
        await LeerTamanosAsync(lib, archivos, cancellationToken).ConfigureAwait(false);

        return archivos.Values.ToList();
    }

    private async Task LeerFisicosAsync(
        string lib,
        Dictionary<string, AnalyzedFile> archivos,
        Dictionary<string, int> formatos,
        CancellationToken cancellationToken)
    {
        await LimpiarOutfileAsync(OutPhysical, cancellationToken).ConfigureAwait(false);
        await _connection.ExecuteReadOnlyCommandAsync(
            $"DSPFD FILE({lib}/*ALL) TYPE(*ATR) FILEATR(*PF) OUTPUT(*OUTFILE) " +
            $"OUTFILE(QTEMP/{OutPhysical}) OUTMBR(*FIRST *REPLACE)", cancellationToken).ConfigureAwait(false);

        // Reads QTEMP.ODBAPF, the file named by OutPhysical.
        Db2QueryResult salida = await _connection.QueryAsync(
            """
            SELECT PHFILE, PHLIB, PHNOMB, PHJRNL, PHJRNM, PHJRLB, PHSQLT, PHTXT
              FROM QTEMP.ODBAPF
            """, cancellationToken: cancellationToken).ConfigureAwait(false);

        foreach (Db2Row fila in salida.Rows)
        {
            string? nombre = fila.GetTrimmedString("PHFILE");
            if (nombre is not { Length: > 0 })
            {
                continue;
            }

            // A physical with no formats in the list gets 0, because TryGetValue leaves the count
            // at its default.
            formatos.TryGetValue(nombre, out int formatosDelFisico);
            // Attribute is fixed to PF. Origin comes from PHSQLT through OrigenSql: T gives Sql,
            // blank gives Dds, and an unlisted letter gives Unknown.
            archivos[nombre] = new AnalyzedFile
            {
                Library     = fila.GetTrimmedString("PHLIB") ?? lib,
                Name        = nombre,
                Attribute   = "PF",
                Text        = fila.GetTrimmedString("PHTXT"),
                FormatCount = formatosDelFisico,
                MemberCount = fila.TryGetInt("PHNOMB") ?? 0,
                Journaled   = EsSi(fila.GetTrimmedString("PHJRNL")),
                Origin      = OrigenSql(fila.GetTrimmedString("PHSQLT")),
            };
        }
    }

    private async Task LeerLogicosAsync(
        string lib,
        Dictionary<string, AnalyzedFile> archivos,
        Dictionary<string, int> formatos,
        CancellationToken cancellationToken)
    {
        await LimpiarOutfileAsync(OutLogical, cancellationToken).ConfigureAwait(false);
        try
        {
            await _connection.ExecuteReadOnlyCommandAsync(
                $"DSPFD FILE({lib}/*ALL) TYPE(*ATR) FILEATR(*LF) OUTPUT(*OUTFILE) " +
                $"OUTFILE(QTEMP/{OutLogical}) OUTMBR(*FIRST *REPLACE)", cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception)
        {
            // A failed DSPFD for logicals ends quietly, with no issue and no log. The physicals
            // already in the dictionary are kept.
            return;
        }

        Db2QueryResult salida = await _connection.QueryAsync(
            "SELECT LGFILE, LGLIB, LGNOFM, LGNOMB, LGTXT, LGSQLT FROM QTEMP." + OutLogical,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        foreach (Db2Row fila in salida.Rows)
        {
            string? nombre = fila.GetTrimmedString("LGFILE");
            if (nombre is not { Length: > 0 })
            {
                continue;
            }

            formatos.TryGetValue(nombre, out int formatosDelLogico);
            // FormatCount prefers the count from the *RCDFMT list and falls back to LGNOFM. A
            // logical with two formats listed gets 2; one with none listed takes LGNOFM, or 0 when
            // that is null.
            archivos[nombre] = new AnalyzedFile
            {
                Library     = fila.GetTrimmedString("LGLIB") ?? lib,
                Name        = nombre,
                Attribute   = "LF",
                Text        = fila.GetTrimmedString("LGTXT"),
                FormatCount = formatosDelLogico > 0 ? formatosDelLogico : fila.TryGetInt("LGNOFM") ?? 0,
                MemberCount = fila.TryGetInt("LGNOMB") ?? 0,
                Origin      = OrigenSql(fila.GetTrimmedString("LGSQLT")),
            };
        }
    }

    /// <summary>
    /// Filas, filas borradas y tamaño por archivo, sumados por partición desde SYSPARTITIONSTAT.
    /// Solo se completan los archivos ya leídos.
    /// </summary>
    private async Task LeerTamanosAsync(string lib, Dictionary<string, AnalyzedFile> archivos, CancellationToken cancellationToken)
    {
        // Sums over partitions, so a file with several members gets one total. COALESCE turns
        // all-null counts into zeros.
        Db2QueryResult salida = await _connection.QueryAsync(
            """
            SELECT SYSTEM_TABLE_NAME,
                   COALESCE(SUM(NUMBER_ROWS), 0)         AS FILAS,
                   COALESCE(SUM(NUMBER_DELETED_ROWS), 0) AS BORRADAS,
                   COALESCE(SUM(DATA_SIZE), 0)           AS BYTES
              FROM QSYS2.SYSPARTITIONSTAT
             WHERE SYSTEM_TABLE_SCHEMA = ?
             GROUP BY SYSTEM_TABLE_NAME
            """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

        foreach (Db2Row fila in salida.Rows)
        {
            string? nombre = fila.GetTrimmedString("SYSTEM_TABLE_NAME");
            // Tables not already in the dictionary are skipped, so statistics never add new files.
            if (nombre is not { Length: > 0 } || !archivos.TryGetValue(nombre, out AnalyzedFile? archivo))
            {
                continue;
            }

            // The entry is a record, so a copy is made with the three sizes set and put back under
            // the same key.
            archivos[nombre] = archivo with
            {
                Rows        = fila.TryGetLong("FILAS") ?? 0,
                DeletedRows = fila.TryGetLong("BORRADAS") ?? 0,
                DataSize    = fila.TryGetLong("BYTES") ?? 0,
            };
        }
    }

    /// <summary>
    /// Las relaciones entre objetos: archivos dependientes, vistas, claves foráneas, disparadores
    /// y lógicos que comparten el formato de su físico.
    /// </summary>
    private async Task RecogerRelacionesAsync(long snapshotId, string lib, CancellationToken cancellationToken)
    {
        // Every source below appends to this one list, which is saved in a single call at the end.
        var relaciones = new List<ObjectRelation>();

        await AnadirDependientesAsync(lib, relaciones, cancellationToken).ConfigureAwait(false);
        await AnadirVistasAsync(lib, relaciones, cancellationToken).ConfigureAwait(false);
        await AnadirForaneasAsync(lib, relaciones, cancellationToken).ConfigureAwait(false);
        await AnadirDisparadoresAsync(lib, relaciones, cancellationToken).ConfigureAwait(false);
        // Runs last because it scans the DependentFile relations added by AnadirDependientesAsync.
        // Moved earlier, it would find none.
        await AnadirFormatosCompartidosAsync(snapshotId, relaciones, cancellationToken).ConfigureAwait(false);

        if (relaciones.Count > 0)
        {
            await _repository.SaveRelationsAsync(snapshotId, relaciones, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Los archivos que dependen de cada físico, según DSPDBR.</summary>
    private async Task AnadirDependientesAsync(string lib, List<ObjectRelation> relaciones, CancellationToken cancellationToken)
    {
        // The outfile is cleared outside the try. A DSPDBR failure is logged and simply leaves out
        // dependent-file relations.
        await LimpiarOutfileAsync(OutDbr, cancellationToken).ConfigureAwait(false);
        try
        {
            await _connection.ExecuteReadOnlyCommandAsync(
                $"DSPDBR FILE({lib}/*ALL) OUTPUT(*OUTFILE) " +
                $"OUTFILE(QTEMP/{OutDbr}) OUTMBR(*FIRST *REPLACE)", cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            _logger.LogInformation(ex, "DSPDBR no devolvió nada para {Lib}.", lib);
            return;
        }

        // Reads QTEMP.ODBADB, keeping only rows that name a dependent file.
        Db2QueryResult salida = await _connection.QueryAsync(
            """
            SELECT WHRFI, WHRLI, WHREFI, WHRELI, WHTYPE, WHCSTN
              FROM QTEMP.ODBADB
             WHERE WHREFI <> ' '
            """, cancellationToken: cancellationToken).ConfigureAwait(false);

        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Db2Row fila in salida.Rows)
        {
            string? fisico      = fila.GetTrimmedString("WHRFI");
            string? dependiente = fila.GetTrimmedString("WHREFI");
            if (fisico is not { Length: > 0 } || dependiente is not { Length: > 0 }
                || !vistos.Add($"{fisico}>{dependiente}"))
            {
                continue;
            }

            // Direction goes from the physical to the file that depends on it; Detail holds the
            // constraint name column when present.
            relaciones.Add(new ObjectRelation
            {
                FromLibrary = fila.GetTrimmedString("WHRLI") ?? lib,
                FromObject  = fisico,
                ToLibrary   = fila.GetTrimmedString("WHRELI") ?? lib,
                ToObject    = dependiente,
                Kind        = RelationKind.DependentFile,
                Detail      = fila.GetTrimmedString("WHCSTN"),
                Source      = FactSource.Command,
            });
        }
    }

    /// <summary>
    /// Un dependiente cuyo formato tiene la misma huella que el de su físico comparte su formato.
    /// </summary>
    private async Task AnadirFormatosCompartidosAsync(long snapshotId, List<ObjectRelation> relaciones, CancellationToken cancellationToken)
    {
        // Formats come from the repository for this snapshot, saved earlier by the Files phase.
        // With none, no shared-format relations are added.
        IReadOnlyList<RecordFormat> formatos = await _repository.GetFormatsAsync(snapshotId, cancellationToken)
            .ConfigureAwait(false);
        if (formatos.Count == 0)
        {
            return;
        }

        // Keeps one level id per file: the first non-empty one in the repository's order. A file
        // with several formats is compared by that one only.
        Dictionary<string, string> huellas = formatos
            .Where(f => f.LevelId is { Length: > 0 })
            .GroupBy(f => f.File, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().LevelId!, StringComparer.OrdinalIgnoreCase);

        var compartidos = new List<ObjectRelation>();
        foreach (ObjectRelation r in relaciones.Where(r => r.Kind == RelationKind.DependentFile))
        {
            // Physical CUST and dependent CUSTL1 both carrying level id L1 give a SharedFormat
            // relation next to the existing DependentFile one. Different or missing ids give
            // nothing.
            if (huellas.TryGetValue(r.FromObject, out string? origen)
                && huellas.TryGetValue(r.ToObject, out string? destino)
                && string.Equals(origen, destino, StringComparison.OrdinalIgnoreCase))
            {
                compartidos.Add(new ObjectRelation
                {
                    FromLibrary = r.FromLibrary,
                    FromObject  = r.FromObject,
                    ToLibrary   = r.ToLibrary,
                    ToObject    = r.ToObject,
                    Kind        = RelationKind.SharedFormat,
                    Detail      = $"misma huella que el físico ({origen}): hereda su formato",
                    Source      = FactSource.Command,
                });
            }
        }

        // Gathered in a separate list first, because adding to relaciones while enumerating it
        // would throw.
        relaciones.AddRange(compartidos);
    }

    /// <summary>Las tablas de las que se alimenta cada vista de la biblioteca.</summary>
    private async Task AnadirVistasAsync(string lib, List<ObjectRelation> relaciones, CancellationToken cancellationToken)
    {
        try
        {
            Db2QueryResult filas = await _connection.QueryAsync(
                """
                SELECT SYSTEM_VIEW_NAME, VIEW_NAME, SYSTEM_TABLE_NAME, TABLE_NAME, TABLE_SCHEMA
                  FROM QSYS2.SYSVIEWDEP
                 WHERE VIEW_SCHEMA = ?
                """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

            foreach (Db2Row fila in filas.Rows)
            {
                // Both names prefer the system name and fall back to the SQL name.
                string? vista = fila.GetTrimmedString("SYSTEM_VIEW_NAME") ?? fila.GetTrimmedString("VIEW_NAME");
                string? tabla = fila.GetTrimmedString("SYSTEM_TABLE_NAME") ?? fila.GetTrimmedString("TABLE_NAME");
                if (vista is not { Length: > 0 } || tabla is not { Length: > 0 })
                {
                    continue;
                }

                // Direction goes from the base table to the view. The view's library is always
                // lib, and the table's library falls back to lib.
                relaciones.Add(new ObjectRelation
                {
                    FromLibrary = fila.GetTrimmedString("TABLE_SCHEMA") ?? lib,
                    FromObject  = tabla,
                    ToLibrary   = lib,
                    ToObject    = vista,
                    Kind        = RelationKind.View,
                    Source      = FactSource.Catalog,
                });
            }
        }
        catch (Db2Exception ex)
        {
            _logger.LogInformation(ex, "No se pudieron leer las vistas de {Lib}.", lib);
        }
    }

    /// <summary>Las claves foráneas: de la tabla hija a la tabla padre, con sus reglas.</summary>
    private async Task AnadirForaneasAsync(string lib, List<ObjectRelation> relaciones, CancellationToken cancellationToken)
    {
        try
        {
            // Inner joins drop a foreign key whose child or parent constraint row is missing,
            // unlike the left join in LeerForaneasAsync.
            Db2QueryResult filas = await _connection.QueryAsync(
                """
                SELECT  hija.SYSTEM_TABLE_NAME   AS TABLA_HIJA,
                        hija.SYSTEM_TABLE_SCHEMA AS ESQUEMA_HIJA,
                        padre.SYSTEM_TABLE_NAME   AS TABLA_PADRE,
                        padre.SYSTEM_TABLE_SCHEMA AS ESQUEMA_PADRE,
                        ref.CONSTRAINT_NAME       AS NOMBRE,
                        ref.DELETE_RULE           AS REGLA_BORRADO,
                        ref.UPDATE_RULE           AS REGLA_CAMBIO
                  FROM QSYS2.SYSREFCST ref
                  JOIN QSYS2.SYSCST hija
                    ON hija.CONSTRAINT_SCHEMA = ref.CONSTRAINT_SCHEMA
                   AND hija.CONSTRAINT_NAME   = ref.CONSTRAINT_NAME
                  JOIN QSYS2.SYSCST padre
                    ON padre.CONSTRAINT_SCHEMA = ref.UNIQUE_CONSTRAINT_SCHEMA
                   AND padre.CONSTRAINT_NAME   = ref.UNIQUE_CONSTRAINT_NAME
                 WHERE ref.CONSTRAINT_SCHEMA = ?
                """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

            foreach (Db2Row fila in filas.Rows)
            {
                string? hija  = fila.GetTrimmedString("TABLA_HIJA");
                string? padre = fila.GetTrimmedString("TABLA_PADRE");
                if (hija is not { Length: > 0 } || padre is not { Length: > 0 })
                {
                    continue;
                }

                string? borrado = fila.GetTrimmedString("REGLA_BORRADO");
                string? cambio  = fila.GetTrimmedString("REGLA_CAMBIO");
                // Direction goes from child to parent. Detail reads like "FK1 · ON DELETE x · ON
                // UPDATE y", with the rule values as the catalog gives them.
                relaciones.Add(new ObjectRelation
                {
                    FromLibrary = fila.GetTrimmedString("ESQUEMA_HIJA") ?? lib,
                    FromObject  = hija,
                    ToLibrary   = fila.GetTrimmedString("ESQUEMA_PADRE") ?? lib,
                    ToObject    = padre,
                    Kind        = RelationKind.ForeignKey,
                    Detail      = $"{fila.GetTrimmedString("NOMBRE")} · ON DELETE {borrado} · ON UPDATE {cambio}",
                    Source      = FactSource.Catalog,
                });
            }
        }
        catch (Db2Exception ex)
        {
            _logger.LogInformation(ex, "No se pudieron leer las llaves foráneas de {Lib}.", lib);
        }
    }

    /// <summary>Los disparadores: del archivo que los manda al programa que llaman.</summary>
    private async Task AnadirDisparadoresAsync(string lib, List<ObjectRelation> relaciones, CancellationToken cancellationToken)
    {
        try
        {
            // Selects triggers by the schema of the table they fire on, whatever schema the
            // trigger itself belongs to.
            Db2QueryResult filas = await _connection.QueryAsync(
                """
                SELECT SYSTEM_EVENT_OBJECT_TABLE, EVENT_OBJECT_TABLE, TRIGGER_NAME,
                       TRIGGER_PROGRAM_LIBRARY, TRIGGER_PROGRAM_NAME, EVENT_MANIPULATION
                  FROM QSYS2.SYSTRIGGERS
                 WHERE EVENT_OBJECT_SCHEMA = ?
                """, [lib], maxRows: 0, cancellationToken).ConfigureAwait(false);

            foreach (Db2Row fila in filas.Rows)
            {
                string? archivo  = fila.GetTrimmedString("SYSTEM_EVENT_OBJECT_TABLE")
                                   ?? fila.GetTrimmedString("EVENT_OBJECT_TABLE");
                // When the program name is null, the trigger name is used as the target instead.
                string? programa = fila.GetTrimmedString("TRIGGER_PROGRAM_NAME")
                                   ?? fila.GetTrimmedString("TRIGGER_NAME");
                if (archivo is not { Length: > 0 } || programa is not { Length: > 0 })
                {
                    continue;
                }

                // Direction goes from the table to the program it calls. FromLibrary is always
                // lib, which the query filter guarantees.
                relaciones.Add(new ObjectRelation
                {
                    FromLibrary = lib,
                    FromObject  = archivo,
                    ToLibrary   = fila.GetTrimmedString("TRIGGER_PROGRAM_LIBRARY") ?? lib,
                    ToObject    = programa,
                    Kind        = RelationKind.Trigger,
                    Detail      = fila.GetTrimmedString("EVENT_MANIPULATION"),
                    Source      = FactSource.Catalog,
                });
            }
        }
        catch (Db2Exception ex)
        {
            _logger.LogInformation(ex, "No se pudieron leer los disparadores de {Lib}.", lib);
        }
    }

    private async Task RecogerFuentesAsync(
        long snapshotId, string lib, AnalysisSnapshot? anterior,
        IProgress<AnalysisProgress>? progress, CancellationToken cancellationToken)
    {
        // Reads the members saved by the Members phase of this snapshot; the true argument is
        // passed through to the repository unchanged.
        IReadOnlyList<SourceMemberInfo> miembros = await _repository.GetMembersAsync(snapshotId, true, cancellationToken)
            .ConfigureAwait(false);

        if (miembros.Count == 0)
        {
            // With no members, copy resolution is skipped as well.
            return;
        }

        // De la instantánea anterior se toman las huellas de los miembros ya leídos.
        IReadOnlyDictionary<string, MemberFingerprint> conocidos =
            new Dictionary<string, MemberFingerprint>(StringComparer.OrdinalIgnoreCase);
        if (anterior is not null)
        {
            // Fingerprints of the previous usable snapshot. Without one, the dictionary stays
            // empty and every member is read.
            conocidos = await _repository.GetMemberFingerprintsAsync(anterior.Id, cancellationToken)
                .ConfigureAwait(false);
        }

        // hechos drives progress; the other three counters only feed the summary log and the
        // unreadable-source issue.
        int hechos = 0, reutilizados = 0, fallidos = 0, analizados = 0;

        foreach (SourceMemberInfo miembro in miembros)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Reported before the member is processed, so the first of 40 members reports 1 of 40.
            Avisar(progress, AnalysisPhase.Sources, miembro.QualifiedName, ++hechos, miembros.Count);

            // Miembro sin cambios desde la instantánea anterior: se reaprovecha su huella y solo se
            // analiza si su contenido guardado aún no lo estaba.
            string archivo = miembro.File + "/" + miembro.Name;
            // Reuse needs an entry under FILE/NAME and the same change time as before; the library
            // is not part of the key. A member that is new or was changed goes on to be read.
            if (conocidos.TryGetValue(archivo, out MemberFingerprint conocido)
                && conocido.ChangedAt == miembro.ChangedAt)
            {
                await _repository.SetMemberHashAsync(snapshotId, miembro.Library, miembro.File, miembro.Name,
                    conocido.ContentHash, cancellationToken).ConfigureAwait(false);
                // The previous content may be stored without an analysis; that case is analysed
                // now, without reading the member again.
                await AnalizarSiHaceFaltaAsync(conocido.ContentHash, miembro, cancellationToken)
                    .ConfigureAwait(false);
                reutilizados++;
                continue;
            }

            string? texto = await LeerMiembroAsync(miembro.Library, miembro.File, miembro.Name, cancellationToken)
                .ConfigureAwait(false);

            if (texto is null)
            {
                fallidos++;
                continue; // el miembro queda con su huella nula y el aviso se emite al final
            }

            // The hash is computed from the text as read, so identical text in different members
            // or libraries shares one stored content.
            SourceContent contenido = SourceContent.From(texto);
            var (guardado, yaAnalizado) = await _repository.GetContentStateAsync(contenido.Hash, cancellationToken)
                .ConfigureAwait(false);

            // Content is stored once per hash. A later member with the same text only links to it
            // through SetMemberHashAsync.
            if (!guardado)
            {
                await _repository.SaveContentAsync(contenido, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }

            await _repository.SetMemberHashAsync(snapshotId, miembro.Library, miembro.File, miembro.Name,
                contenido.Hash, cancellationToken).ConfigureAwait(false);

            // El mismo texto en TEST y en LIB: una sola entrada del índice y un solo análisis.
            if (!yaAnalizado)
            {
                // Analysis also happens once per hash, so the second member with the same text
                // skips parsing and is not counted in analizados.
                await AnalizarAsync(contenido.Hash, texto, miembro, cancellationToken).ConfigureAwait(false);
                analizados++;
            }
        }

        _logger.LogInformation(
            "Fuentes de {Lib}: {Total} miembros, {Reutilizados} sin cambios, {Analizados} analizados, {Fallidos} sin leer.",
            lib, miembros.Count, reutilizados, analizados, fallidos);

        // Runs after every member has a hash and analysis, because it reads the analysed members
        // and their /COPY directives back from the repository.
        await ResolverCopiasAsync(snapshotId, cancellationToken).ConfigureAwait(false);

        if (fallidos > 0)
        {
            // One issue sums up all unreadable members of the library, instead of one issue per
            // member.
            _problemas.Add(new AnalysisIssue
            {
                Kind    = IssueKind.UnreadableSource,
                Library = lib,
                Detail  = $"No se pudo leer el texto de {fallidos} de {miembros.Count} miembros fuente. " +
                          "Lo más común es que otro trabajo los tenga bloqueados o que falte autoridad.",
            });
        }
    }

    private async Task AnalizarAsync(string hash, string texto, SourceMemberInfo miembro, CancellationToken cancellationToken)
    {
        try
        {
            // Un fallo del analizador en un miembro aislado no debe tirar la recogida entera.
            ParseResult resultado = SourceParsers.Parse(texto, miembro.MemberType);
            // The result is saved under the content hash, so members with the same text share it.
            await _repository.SaveParseResultAsync(hash, resultado, DateTime.Now, cancellationToken)
                .ConfigureAwait(false);

            // Only NotImplemented and Partial for a recognised language raise an issue. An unknown
            // language, or a full parse, raises none.
            bool pendiente = resultado.Status is ParseStatus.NotImplemented or ParseStatus.Partial;
            if (pendiente && resultado.Language != SourceLanguage.Unknown)
            {
                // Lenguaje reconocido pero sin análisis completo: queda como aviso.
                _problemas.Add(new AnalysisIssue
                {
                    Kind    = IssueKind.UnanalysableSource,
                    Library = miembro.Library,
                    Object  = miembro.QualifiedName,
                    Detail  = resultado.Message ?? "Lenguaje no analizado.",
                });
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any error other than cancellation, from parsing or from saving, is only logged, and
            // the loop in RecogerFuentesAsync carries on with the next member.
            _logger.LogWarning(ex, "No se pudo analizar {Miembro}.", miembro.QualifiedName);
        }
    }

    /// <summary>
    /// Analiza un contenido ya guardado cuyo análisis todavía no existe.
    /// </summary>
    private async Task AnalizarSiHaceFaltaAsync(string hash, SourceMemberInfo miembro, CancellationToken cancellationToken)
    {
        var (guardado, yaAnalizado) = await _repository.GetContentStateAsync(hash, cancellationToken).ConfigureAwait(false);
        // Nothing to do when an analysis already exists, and nothing can be done when the content
        // was never stored, because there is no text to analyse.
        if (yaAnalizado || !guardado)
        {
            return;
        }

        string? texto = await _repository.GetContentAsync(hash, cancellationToken).ConfigureAwait(false);
        // A null or empty stored text is skipped rather than parsed.
        if (!string.IsNullOrEmpty(texto))
        {
            await AnalizarAsync(hash, texto, miembro, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Cruza cada /COPY con los miembros de fuente de la biblioteca: solo si hay justo uno con
    /// ese nombre queda resuelto. Los que viven en más de un archivo (SRC, QLBLSRC, QSQLSRC…)
    /// no se eligen a ciegas: la colisión se cuenta y se avisa, porque de cuál se tome depende
    /// de la lista de bibliotecas con la que se compilara, y de eso no tenemos dato.
    /// </summary>
    private async Task ResolverCopiasAsync(long snapshotId, CancellationToken cancellationToken)
    {
        IReadOnlyList<AnalysedMember> analizados = await _repository.GetAnalysedMembersAsync(snapshotId, cancellationToken)
            .ConfigureAwait(false);

        if (analizados.Count == 0)
        {
            return;
        }

        // Groups the analysed members by member name, ignoring case. Two members named UTIL in
        // files SRCA and SRCB land in one group.
        var porNombre = analizados.GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        int resueltas = 0, ambiguas = 0;

        foreach (AnalysedMember miembro in analizados)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Each member's /COPY directives are read by its content hash, one repository call per
            // member.
            IReadOnlyList<CopyDirective> copias = await _repository.GetCopiesAsync(miembro.Hash, cancellationToken)
                .ConfigureAwait(false);

            foreach (CopyDirective copia in copias)
            {
                // A target not in the library's analysed members is neither resolved nor counted
                // as ambiguous.
                if (!porNombre.TryGetValue(copia.Member, out List<AnalysedMember>? posibles))
                {
                    continue; // no está en esta biblioteca: se queda sin resolver
                }

                // Si el /COPY traía archivo, también se cruza por ahí.
                if (!string.IsNullOrEmpty(copia.File))
                {
                    // A copy that names a file keeps only candidates from that file, compared
                    // ignoring case.
                    posibles = posibles.Where(c => c.File.Equals(copia.File, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // /COPY UTIL with UTIL in both SRCA and SRCB counts as ambiguous, while /COPY
                // SRCA,UTIL filters down to one and resolves. A file filter that leaves no
                // candidate counts as neither.
                if (posibles.Count == 1)
                {
                    // The resolution is stored against the copying member's hash and the
                    // directive's line, pointing at the hash of the one candidate.
                    await _repository.SetCopyResolutionAsync(miembro.Hash, copia.Line, posibles[0].Hash,
                        cancellationToken).ConfigureAwait(false);
                    resueltas++;
                }
                else if (posibles.Count > 1)
                {
                    ambiguas++;
                }
            }
        }

        if (resueltas > 0 || ambiguas > 0)
        {
            _logger.LogInformation("Copias resueltas: {Resueltas}; ambiguas: {Ambiguas}.", resueltas, ambiguas);
        }

        if (ambiguas > 0)
        {
            // This issue carries no library or object, only the count of ambiguous directives.
            _problemas.Add(new AnalysisIssue
            {
                Kind   = IssueKind.CopyResolution,
                Detail = $"{ambiguas} directivas /COPY apuntan a un miembro que existe en más de " +
                         "un archivo fuente de la biblioteca. Cuál usa el compilador depende de la lista de " +
                         "bibliotecas con la que se compile, que no se puede saber desde aquí.",
            });
        }
    }

    /// <summary>
    /// Lee el texto completo de un miembro a través de un alias en QTEMP.
    /// Devuelve null —y anota el motivo en el log— si no hay autoridad, el miembro no existe o
    /// está bloqueado: el analizador no quiere excepciones por miembros que no se pueden abrir.
    /// </summary>
    private async Task<string?> LeerMiembroAsync(string library, string file, string member, CancellationToken cancellationToken)
    {
        try
        {
            // Drops any alias left by an earlier read first, because CREATE ALIAS fails when the
            // name already exists.
            await BorrarAliasAsync(cancellationToken).ConfigureAwait(false);
            // Library, file and member go through Delimitar and double quotes, so names keep their
            // exact case and any quote inside a name is doubled. The alias points at that single
            // member.
            await _connection.ExecuteTemporaryAsync(
                $"CREATE ALIAS QTEMP.\"{SourceAlias}\" FOR " +
                $"\"{Delimitar(library)}\".\"{Delimitar(file)}\" (\"{Delimitar(member)}\")",
                cancellationToken).ConfigureAwait(false);
            // Lines are read in SRCSEQ order, read-only and with no commitment control.
            Db2QueryResult resultado = await _connection.QueryAsync(
                $"""SELECT SRCDTA FROM QTEMP."{SourceAlias}" ORDER BY SRCSEQ FOR READ ONLY WITH NC""",
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // Each SRCDTA value is right-trimmed and the lines are joined with '\n', so three
            // lines give "A\nB\nC" with no trailing newline. A null line becomes an empty line,
            // and an empty member gives an empty string rather than null.
            return string.Join('\n', resultado.Rows.Select(f => (f.GetTrimmedString("SRCDTA") ?? string.Empty).TrimEnd()));
        }
        catch (Db2Exception ex)
        {
            _logger.LogDebug(ex, "No se pudo leer {Lib}/{Archivo}({Miembro}).", library, file, member);
            // Only DB2 errors turn into null; other exceptions propagate to the caller.
            return null;
        }
        finally
        {
            // The alias is dropped on success, on a DB2 error and on any other exception.
            await BorrarAliasAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Un nombre listo para ir entre comillas dobles en SQL: sus comillas se duplican.</summary>
    private static string? Delimitar(string? nombre) => nombre?.Replace("\"", "\"\"");

    /// <summary>
    /// Drops the QTEMP alias. Every DB2 error is ignored, the alias not existing included.
    /// </summary>
    private async Task BorrarAliasAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _connection.ExecuteTemporaryAsync($"DROP ALIAS QTEMP.\"{SourceAlias}\"", cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception)
        {
            // Si no existía no pasa nada.
        }
    }

    /// <summary>
    /// El SQL estático de los programas que tienen sentencias SQL en alguno de sus módulos, leído
    /// sentencia a sentencia de QSYS2.SYSPROGRAMSTMTSTAT.
    /// </summary>
    private async Task RecogerSqlEmbebidoAsync(
        long snapshotId, string lib, IProgress<AnalysisProgress>? progress, CancellationToken cancellationToken)
    {
        // Reads the modules saved by the References phase of this snapshot. Without them, nothing
        // is queried.
        IReadOnlyList<BoundModule> modulos = await _repository.GetModulesAsync(snapshotId, cancellationToken)
            .ConfigureAwait(false);

        // Programas con SQL en alguno de sus módulos, una vez cada uno.
        var conSql = modulos.Where(m => m.SqlStatements > 0).Select(m => m.Program)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // No program has a module with SQL statements, so the phase ends with nothing saved.
        if (conSql.Count == 0)
        {
            return;
        }

        var sentencias = new List<EmbeddedSqlStatement>();
        int hechos = 0;

        foreach (string programa in conSql)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Progress counts programs, not statements: the third of 12 programs reports 3 of 12.
            Avisar(progress, AnalysisPhase.EmbeddedSql, programa, ++hechos, conSql.Count);

            try
            {
                // Filters by library and program and orders by statement number, so each program's
                // statements keep their order in the saved list.
                Db2QueryResult filas = await _connection.QueryAsync(
                    """
                    SELECT PROGRAM_NAME, MODULE_NAME, STATEMENT_NUMBER, STATEMENT_TEXT
                      FROM QSYS2.SYSPROGRAMSTMTSTAT
                     WHERE PROGRAM_SCHEMA = ? AND PROGRAM_NAME = ?
                     ORDER BY STATEMENT_NUMBER
                    """, [lib, programa], maxRows: 0, cancellationToken).ConfigureAwait(false);

                foreach (Db2Row fila in filas.Rows)
                {
                    string? sql = fila.GetTrimmedString("STATEMENT_TEXT");
                    // Statements with empty text are skipped and never saved.
                    if (sql is not { Length: > 0 })
                    {
                        continue;
                    }

                    // Program falls back to the loop's name when the column is null, and Number to
                    // 0. Verb comes from Verbo.
                    sentencias.Add(new EmbeddedSqlStatement
                    {
                        Library = lib,
                        Program = fila.GetTrimmedString("PROGRAM_NAME") ?? programa,
                        Module  = fila.GetTrimmedString("MODULE_NAME"),
                        Number  = fila.TryGetInt("STATEMENT_NUMBER") ?? 0,
                        Text    = sql,
                        Verb    = Verbo(sql),
                    });
                }
            }
            catch (Db2Exception ex)
            {
                // A failed query for one program is only logged; the statements of the other
                // programs are still collected and saved.
                _logger.LogDebug(ex, "No se pudo leer el SQL embebido de {Lib}/{Pgm}.", lib, programa);
            }
        }

        if (sentencias.Count > 0)
        {
            // All statements are saved together at the end, so a cancellation partway through
            // saves none of them.
            await _repository.SaveEmbeddedSqlAsync(snapshotId, sentencias, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>La primera palabra de la sentencia, que sirve de etiqueta en la interfaz.</summary>
    private static string Verbo(string texto)
    {
        // Leading whitespace is removed so the verb starts at the first character.
        string limpio = texto.TrimStart();
        // Splits only on a space. "  select * from t" gives SELECT, and "DELETE\nFROM T" gives
        // "DELETE\nFROM" because the newline is not a split point.
        int corte = limpio.IndexOf(' ');
        // A statement with no space is returned whole, in uppercase.
        return (corte > 0 ? limpio[..corte] : limpio).ToUpperInvariant();
    }
}
