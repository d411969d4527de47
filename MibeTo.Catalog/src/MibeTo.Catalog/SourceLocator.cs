/*
 * Works out which source member a compiled object was built from, and whether that member changed
 * after the object was created; it can also return the member's text. LocateAsync normalizes the
 * library and name, gets the declared library, file and member from DeclaradoAsync, and reads the
 * object's creation time. It then looks up the member's last change in SYSPARTITIONSTAT. If the
 * member is gone, it searches for members of the same name in other files. ReadSourceAsync works
 * on its own: it sets up a QTEMP alias over the member, reads the lines and drops the alias. The
 * query helpers catch Db2Exception and return null or an empty list.
 */
using Microsoft.Extensions.Logging;
using MibeTo.Core.Abstractions;
using MibeTo.Impact.Abstractions;
using MibeTo.Impact.Model;

namespace MibeTo.Catalog;

/// <summary>
/// Localiza el source de un objeto del runtime.
///
/// Se parte de lo que el compilador grabó en el objeto:
/// <c>QSYS2.BOUND_MODULE_INFO</c> (primer módulo en orden de binding)
/// y, si no hay fila o el objeto es un <c>*MODULE</c>,
/// <c>QSYS2.PROGRAM_INFO</c>.
///
/// Con el miembro declarado se compara su último cambio con la fecha
/// de creación del objeto. Si el miembro ya no existe en esa
/// biblioteca, se buscan miembros del mismo nombre en otros ficheros
/// como candidatos.
/// </summary>
public sealed class SourceLocator : ISourceLocator
{
    /// <summary>
    /// One fixed alias name is used for every read, which is why ReadSourceAsync drops any existing
    /// alias before creating it.
    /// </summary>
    private const string SourceAlias = "ODBISRC";

    private readonly IDb2Connection _connection;
    private readonly ILogger _logger;

    public SourceLocator(IDb2Connection connection, ILogger<SourceLocator>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _connection = connection;
        // Falls back to a no-op logger, so the logging calls later on need no null checks.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<SourceLocator>.Instance;
    }

    public async Task<SourceLocation> LocateAsync(string library, string name, string objectType, CancellationToken cancellationToken = default)
    {
        // Normalizar throws ArgumentException for null or whitespace input, then trims and
        // uppercases, so " lib1 " becomes "LIB1".
        string lib = Normalizar(library);
        string obj = Normalizar(name);

        FuenteDeclarado? declarado = await DeclaradoAsync(lib, obj, objectType, cancellationToken)
            .ConfigureAwait(false);
        // A null here can mean no row or a Db2 error. In both cases the object is later reported
        // as Exact rather than Modified.
        DateTime? creado = await CreadoAsync(lib, obj, objectType, cancellationToken).ConfigureAwait(false);

        if (declarado is null || declarado.File.Length == 0 || declarado.Member.Length == 0)
        {
            return SourceLocation.NotFound;
        }

        DateTime? source = await CambioDelMiembroAsync(
                declarado.Library, declarado.File, declarado.Member, cancellationToken)
            .ConfigureAwait(false);

        // Null means either there is no partition row or the query failed. Both cases are treated
        // as the member no longer existing.
        if (source is null)
        {
            // El objeto cita un miembro que ya no existe en esa biblioteca.
            // Puede haberse renombrado o movido: se buscan miembros del
            // mismo nombre en otros ficheros.
            IReadOnlyList<string> candidatos = await CandidatosAsync(declarado.Member, cancellationToken)
                .ConfigureAwait(false);

            // Missing is returned only when at least one candidate exists. With no candidates the
            // caller gets the same NotFound as when nothing was declared.
            return candidatos.Count == 0
                ? SourceLocation.NotFound
                : new SourceLocation(
                    declarado.Library, declarado.File, declarado.Member,
                    SourceState.Missing, null, declarado.SourceChanged, candidatos);
        }

        // Modified needs both timestamps and a strictly later member change. For example, created
        // 10:00 and changed 10:05 gives Modified, while equal times or an unknown creation time
        // give Exact.
        bool despues = creado is { } cre && source.Value > cre;

        return new SourceLocation(
            declarado.Library, declarado.File, declarado.Member,
            despues ? SourceState.Modified : SourceState.Exact,
            source, declarado.SourceChanged, null);
    }

    /// <summary>
    /// Lo que no es <c>*MODULE</c> se busca primero en
    /// <c>BOUND_MODULE_INFO</c>; si no hay fila, en
    /// <c>PROGRAM_INFO</c>.
    /// </summary>
    private async Task<FuenteDeclarado?> DeclaradoAsync(string library, string name, string objectType, CancellationToken cancellationToken)
    {
        // For *MODULE, in any casing, the bound-module query is skipped and PROGRAM_INFO is
        // queried directly.
        if (!string.Equals(objectType, "*MODULE", StringComparison.OrdinalIgnoreCase))
        {
            // With ORDER BY BOUND_MODULE and one row, the first bound module's source is used. The
            // two queries read differently named timestamp columns but alias both as T, so
            // UnoAsync maps them the same way.
            FuenteDeclarado? linkEditado = await UnoAsync(
                    "SELECT SOURCE_FILE_LIBRARY AS L, SOURCE_FILE AS F,\n"
                    + "       SOURCE_FILE_MEMBER AS M, SOURCE_CHANGE_TIMESTAMP AS T\n"
                    + "  FROM QSYS2.BOUND_MODULE_INFO\n"
                    + " WHERE PROGRAM_LIBRARY = ? AND PROGRAM_NAME = ?\n"
                    + " ORDER BY BOUND_MODULE",
                    [library, name], cancellationToken)
                .ConfigureAwait(false);

            // A row with a blank library, file or member comes back from UnoAsync as null, so it
            // also falls through to PROGRAM_INFO.
            if (linkEditado is not null)
            {
                return linkEditado;
            }
        }

        return await UnoAsync(
                "SELECT SOURCE_FILE_LIBRARY AS L, SOURCE_FILE AS F,\n"
                + "       SOURCE_FILE_MEMBER AS M, SOURCE_FILE_CHANGE_TIMESTAMP AS T\n"
                + "  FROM QSYS2.PROGRAM_INFO\n"
                + " WHERE PROGRAM_LIBRARY = ? AND PROGRAM_NAME = ?",
                [library, name], cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a one-row parameterized query and maps the aliased columns L, F, M and T. It returns
    /// null when there is no row, when any identifier is blank, or on a Db2Exception, which is
    /// logged at debug level.
    /// </summary>
    private async Task<FuenteDeclarado?> UnoAsync(string sql, IReadOnlyList<object?> parametros, CancellationToken cancellationToken)
    {
        try
        {
            Db2QueryResult result = await _connection.QueryAsync(sql, parametros, maxRows: 1, cancellationToken)
                .ConfigureAwait(false);

            if (result.Rows.Count == 0)
            {
                return null;
            }

            string? library = result.Rows[0].GetTrimmedString("L");
            string? file = result.Rows[0].GetTrimmedString("F");
            string? member = result.Rows[0].GetTrimmedString("M");

            if (library is null or { Length: 0 } || file is null or { Length: 0 }
                || member is null or { Length: 0 })
            {
                return null;
            }

            // T is read with TryGetDateTime, so the row is kept even when its timestamp is null.
            return new FuenteDeclarado(library, file, member, result.Rows[0].TryGetDateTime("T"));
        }
        catch (Db2Exception exception)
        {
            _logger.LogDebug(exception, "No se pudo leer el fuente declarado.");
            return null;
        }
    }

    private async Task<DateTime?> CreadoAsync(string library, string name, string objectType, CancellationToken cancellationToken)
    {
        try
        {
            // OBJECT_STATISTICS takes library, type and name in that order, which differs from
            // this method's parameter order.
            Db2QueryResult result = await _connection.QueryAsync(
                    "SELECT OBJCREATED FROM TABLE(QSYS2.OBJECT_STATISTICS(?, ?, ?)) X",
                    [library, objectType, name], maxRows: 1, cancellationToken)
                .ConfigureAwait(false);
            return result.Rows.Count == 0 ? null : result.Rows[0].TryGetDateTime("OBJCREATED");
        }
        catch (Db2Exception)
        {
            return null;
        }
    }

    private async Task<DateTime?> CambioDelMiembroAsync(string library, string file, string member, CancellationToken cancellationToken)
    {
        try
        {
            // Each source member is matched as a partition of its file by schema, file and
            // partition name, which gives that member's last change time.
            Db2QueryResult result = await _connection.QueryAsync(
                    "SELECT LAST_CHANGE_TIMESTAMP AS T\n"
                    + "  FROM QSYS2.SYSPARTITIONSTAT\n"
                    + " WHERE SYSTEM_TABLE_SCHEMA = ? AND SYSTEM_TABLE_NAME = ?\n"
                    + "   AND TABLE_PARTITION = ?",
                    [library, file, member], maxRows: 1, cancellationToken)
                .ConfigureAwait(false);
            return result.Rows.Count == 0 ? null : result.Rows[0].TryGetDateTime("T");
        }
        catch (Db2Exception)
        {
            return null;
        }
    }

    private async Task<List<string>> CandidatosAsync(string member, CancellationToken cancellationToken)
    {
        try
        {
            // FETCH FIRST 20 limits the candidates in SQL. Each row becomes a string such as
            // LIBA/QSRC(PGM1), reusing the member name that was searched for.
            Db2QueryResult result = await _connection.QueryAsync(
                    "SELECT SYSTEM_TABLE_SCHEMA AS L, SYSTEM_TABLE_NAME AS F\n"
                    + "  FROM QSYS2.SYSPARTITIONSTAT\n"
                    + " WHERE TABLE_PARTITION = ?\n"
                    + " FETCH FIRST 20 ROWS ONLY",
                    [member], maxRows: 0, cancellationToken)
                .ConfigureAwait(false);

            return result.Rows
                .Select(f => $"{f.GetTrimmedString("L")}/{f.GetTrimmedString("F")}({member})")
                .ToList();
        }
        catch (Db2Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// Crea un alias temporal sobre el miembro y lo lee.
    ///
    /// El alias se borra antes y después, para no chocar con uno
    /// anterior del mismo nombre en la sesión.
    /// </summary>
    public async Task<string?> ReadSourceAsync(SourceLocation location, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(location);

        // If the library, file or member is missing, null is returned without touching the
        // database.
        if (location.Library is null || location.File is null || location.Member is null)
        {
            return null;
        }

        try
        {
            // Dropping any existing alias first keeps CREATE ALIAS from failing on a name left
            // over from an earlier read in the session.
            await BorrarAliasAsync(cancellationToken).ConfigureAwait(false);

            // Identificador doubles embedded double quotes, so each part stays a single delimited
            // identifier; for example A"B becomes "A""B".
            string alias = $"CREATE ALIAS QTEMP.\"{SourceAlias}\" FOR "
                + $"\"{Identificador(location.Library)}\".\"{Identificador(location.File)}\" (\"{Identificador(location.Member)}\")";

            await _connection.ExecuteTemporaryAsync(alias, cancellationToken).ConfigureAwait(false);

            // ORDER BY SRCSEQ keeps the lines in member sequence. WITH NC reads the data without
            // commitment control.
            Db2QueryResult result = await _connection.QueryAsync(
                    $"SELECT SRCDTA FROM QTEMP.\"{SourceAlias}\" ORDER BY SRCSEQ FOR READ ONLY WITH NC",
                    null, 0, cancellationToken)
                .ConfigureAwait(false);

            // A null SRCDTA becomes an empty line, so the output has exactly one line per row.
            IEnumerable<string> lineas = result.Rows.Select(f => f.GetTrimmedString("SRCDTA") ?? string.Empty);

            return string.Join(Environment.NewLine, lineas);
        }
        catch (Db2Exception exception)
        {
            _logger.LogWarning(exception, "No se pudo leer el fuente {Fuente}.", location.Display);
            return null;
        }
        finally
        {
            // CancellationToken.None lets this cleanup run even after cancellation, and the
            // finally block also covers exceptions other than Db2Exception.
            await BorrarAliasAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Borra el alias temporal solo si existe.
    /// </summary>
    private async Task BorrarAliasAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The alias is looked up as a *FILE in QTEMP before DLTF is issued, so no delete is
            // attempted when it is absent.
            Db2QueryResult result = await _connection.QueryAsync(
                    "SELECT 1 FROM TABLE(QSYS2.OBJECT_STATISTICS('QTEMP', '*FILE', ?)) X",
                    [SourceAlias], maxRows: 1, cancellationToken)
                .ConfigureAwait(false);

            if (result.Rows.Count > 0)
            {
                await _connection.ExecuteReadOnlyCommandAsync(
                        $"DLTF FILE(QTEMP/{SourceAlias})", cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Db2Exception)
        {
            // Nada que borrar o no hay acceso de escritura a QTEMP.
        }
    }

    private static string Normalizar(string valor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(valor);
        return valor.Trim().ToUpperInvariant();
    }

    private static string Identificador(string valor)
    {
        // Only escapes double quotes. Case is left as given, and names are quoted, so they must
        // already be in the case the system stores.
        return valor.Replace("\"", "\"\"");
    }

    /// <summary>
    /// Holds the declared library, file and member together with the source timestamp recorded in
    /// the object, which can be null.
    /// </summary>
    private sealed record FuenteDeclarado(
        string Library,
        string File,
        string Member,
        DateTime? SourceChanged);
}
