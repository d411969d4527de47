using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using MibeTo.Core.Abstractions;
using MibeTo.Impact.Abstractions;
using MibeTo.Impact.Model;

namespace MibeTo.Catalog;

/// <summary>
/// Lee del catálogo de DB2 for i los datos que alimentan el análisis de impacto.
/// Cada lectura borra antes su fichero de salida, por si se repite en la misma sesión.
/// </summary>
public sealed class ImpactInfoReader : IImpactInfoReader
{
    /// <summary>
    /// All three outfiles live in QTEMP under fixed names, so two reads running at once on one
    /// connection would overwrite each other's output.
    /// </summary>
    private const string RcdFmtFile = "ODBIRF";   // formatos de registro
    private const string DbrFile = "ODBIDBR";  // dependientes físicos y lógicos
    private const string PgmRefFile = "ODBIPGR";  // referencias de programas a ficheros

    // Nombre de sistema (o valor especial como *LIBL): nada que pueda cerrar o añadir parámetros al mandato.
    private static readonly Regex NombreSistema = new(@"^\*?[\p{Lu}\p{Nd}$#@_.]{1,10}$", RegexOptions.CultureInvariant);

    private readonly IDb2Connection _connection;
    private readonly ILogger _logger;

    /// <summary>
    /// The connection is required. Without a logger, warnings go to a null logger and degraded
    /// reads stay silent.
    /// </summary>
    public ImpactInfoReader(IDb2Connection connection, ILogger<ImpactInfoReader>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _connection = connection;
        _logger = logger ?? NullLogger<ImpactInfoReader>.Instance;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RecordFormatInfo>> ReadRecordFormatsAsync(
        string library, string file, CancellationToken cancellationToken = default)
    {
        // Both names are checked and uppercased before they are pasted into the CL command. For
        // example, " mylib " becomes "MYLIB". Anything the pattern rejects throws
        // ArgumentException before any call is made.
        string lib = Normalizar(library);
        string obj = Normalizar(file);

        // A failed delete is only logged. The command below still writes the first member with
        // *REPLACE.
        await LimpiarAsync(RcdFmtFile, cancellationToken).ConfigureAwait(false);

        // *RCDFMT es lo único que importa del fichero: con *ALL la salida trae un registro
        // por cada campo, lo que en un fichero con muchos campos son miles de líneas.
        string sql = $"DSPFD FILE({lib}/{obj}) TYPE(*RCDFMT) OUTPUT(*OUTFILE) " +
                     $"OUTFILE(QTEMP/{RcdFmtFile}) OUTMBR(*FIRST *REPLACE)";
        await _connection.ExecuteReadOnlyCommandAsync(sql, cancellationToken).ConfigureAwait(false);

        Db2QueryResult filas = await _connection.QueryAsync(
            $"SELECT RFFILE, RFLIB, RFNAME, RFID, RFLEN, RFFLDN FROM QTEMP.{RcdFmtFile}",
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var resultado = new List<RecordFormatInfo>();
        // Missing columns fall back: library and file to the normalised input, name and level id
        // to empty, length to 0. An empty level id never counts as a shared format.
        resultado.AddRange(filas.Rows.Select(fila => new RecordFormatInfo(
            fila.GetTrimmedString("RFLIB") ?? lib,
            fila.GetTrimmedString("RFFILE") ?? obj,
            fila.GetTrimmedString("RFNAME") ?? string.Empty,
            fila.GetTrimmedString("RFID") ?? string.Empty,
            fila.TryGetInt("RFLEN") ?? 0)));
        return resultado;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DependentObject>> ReadDependentsAsync(
        string library, string file, CancellationToken cancellationToken = default)
    {
        string lib = Normalizar(library);
        string obj = Normalizar(file);

        // El formato del físico sirve para ver qué dependientes comparten su LEVEL ID.
        IReadOnlyList<RecordFormatInfo> formatos = await ReadRecordFormatsAsync(lib, obj, cancellationToken).ConfigureAwait(false);
        // Only the first record format is used for the comparison. A null here means no dependent
        // can be marked as sharing the format.
        RecordFormatInfo? formatoFisico = formatos.FirstOrDefault();

        // La misma dependencia puede venir dos veces (dos formatos del mismo lógico):
        // se queda una sola entrada por dependiente.
        var dependientes = new Dictionary<string, DependentObject>(StringComparer.OrdinalIgnoreCase);

        // The DSPDBR rows are fully read into a list before the loop. Each DescribirAsync call
        // reruns ReadRecordFormatsAsync, which deletes and rewrites QTEMP/ODBIRF, so the physical
        // file's format must already be held in memory, as it is here.
        foreach ((string dependentLibrary, string dependentName) in
            await LeerDbrAsync(lib, obj, cancellationToken).ConfigureAwait(false))
        {
            string clave = dependentLibrary + '/' + dependentName;
            // Checked before the await so a repeated dependent is not described twice; each
            // description costs several queries.
            if (!dependientes.ContainsKey(clave))
            {
                dependientes[clave] = await DescribirAsync(
                    dependentLibrary, dependentName, formatoFisico, cancellationToken).ConfigureAwait(false);
            }
        }

        // DSPDBR no ve las vistas: se añaden las que
        // QSYS2.SYSVIEWDEP declara seleccionar esta tabla.
        foreach (DependentObject vista in await LeerVistasAsync(lib, obj, cancellationToken).ConfigureAwait(false))
        {
            // TryAdd keeps the DSPDBR entry when a view has the same library/name. The key
            // comparison ignores case.
            dependientes.TryAdd(vista.Library + '/' + vista.Name, vista);
        }
        var resultado = new List<DependentObject>();
        // Ordinal ordering by qualified name gives the same order on every run.
        resultado.AddRange(dependientes.Values.OrderBy(d => d.QualifiedName, StringComparer.Ordinal));
        return resultado;
    }

    /// <summary>
    /// Lee de QSYS2.SYSVIEWDEP las vistas que dependen de la tabla: no aparecen en DSPDBR.
    /// Un fallo aquí degrada la lista (sin vistas) sin tumbar el impacto entero.
    /// </summary>
    private async Task<List<DependentObject>> LeerVistasAsync(
        string library, string table, CancellationToken cancellationToken)
    {
        try
        {
            // Library and table are bound as parameters rather than pasted into the text.
            Db2QueryResult clases = await _connection.QueryAsync("""
                SELECT VIEW_SCHEMA, VIEW_NAME, SYSTEM_VIEW_NAME
                  FROM QSYS2.SYSVIEWDEP
                 WHERE SYSTEM_TABLE_SCHEMA = ? AND SYSTEM_TABLE_NAME = ?
                """, new object[] { library, table }, cancellationToken: cancellationToken).ConfigureAwait(false);

            var vistas = new List<DependentObject>();
            foreach (Db2Row row in clases.Rows)
            {
                // VIEW_NAME puede llevar la '#' truncada: el nombre real está en SYSTEM_VIEW_NAME.
                string? name = row.GetTrimmedString("SYSTEM_VIEW_NAME") ?? row.GetTrimmedString("VIEW_NAME");
                // Rows with neither a system nor an SQL view name are skipped.
                if (name is null || name.Length == 0) continue;
                string vistaLibrary = row.GetTrimmedString("VIEW_SCHEMA") ?? library;
                vistas.Add(new DependentObject
                {
                    Library = vistaLibrary,
                    Name = name,
                    Kind = DependentKind.View,
                    SharesFormat = false,
                    SharesFormatReason = null,
                });
            }
            return vistas;
        }
        catch (Db2Exception ex)
        {
            // On failure the list has no views, and the caller still returns the DSPDBR
            // dependents.
            _logger.LogWarning(ex, "No se pudieron leer las vistas dependientes de {Lib}/{Tabla}.", library, table);
            return new List<DependentObject>();
        }
    }

    /// <summary>
    /// DSPDBR en OUTFILE: biblioteca y nombre de cada fichero dependiente.
    /// </summary>
    private async Task<List<(string Library, string Name)>> LeerDbrAsync(
        string lib, string obj, CancellationToken cancellationToken)
    {
        await LimpiarAsync(DbrFile, cancellationToken).ConfigureAwait(false);

        try
        {
            string sql = $"DSPDBR FILE({lib}/{obj}) OUTPUT(*OUTFILE) " +
                         $"OUTFILE(QTEMP/{DbrFile}) OUTMBR(*FIRST *REPLACE)";
            await _connection.ExecuteReadOnlyCommandAsync(sql, cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            // Sin dependientes también hay fichero de salida vacío, pero si el
            // comando falla de verdad no hay nada que leer.
            _logger.LogWarning(ex, "DSPDBR falló sobre {Lib}/{Obj}.", lib, obj);
            // A failed DSPDBR yields no dependents. Views are still added by the caller.
            return new List<(string, string)>();
        }

        // Blank dependent names are filtered here. Trimmed nulls are also filtered below.
        Db2QueryResult filas = await _connection.QueryAsync(
            $"SELECT WHREFI, WHRELI FROM QTEMP.{DbrFile} WHERE WHREFI <> ' '",
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // WHRELI puede venir en blanco (la dependencia es local): se asume la misma biblioteca.
        var resultado = new List<(string, string)>();
        resultado.AddRange(filas.Rows
            .Select(f => (Library: f.GetTrimmedString("WHRELI") ?? lib,
                          Name: f.GetTrimmedString("WHREFI") ?? string.Empty))
            .Where(d => d.Name.Length > 0));
        return resultado;
    }

    /// <summary>
    /// Describe un dependiente: tipo (LF o tabla), número de registros y, si
    /// su *RCDFMT es el mismo que el del físico, la herencia del formato.
    /// Un fallo leyendo el número de registros no tumba la lista: se deja a cero.
    /// </summary>
    private async Task<DependentObject> DescribirAsync(
        string library, string name, RecordFormatInfo? fisico, CancellationToken cancellationToken)
    {
        // The kind is read before the formats. Each step handles its own failure and falls back to
        // a default.
        DependentKind kind = await ClaseAsync(library, name, cancellationToken).ConfigureAwait(false);

        // El único fichero que puede heredar el formato es un lógico con el
        // mismo LEVEL ID que el físico: un DDS que redefine el registro declara
        // su propio formato y nada se hereda.
        IReadOnlyList<RecordFormatInfo> formatos = await ReadRecordFormatsAsync(library, name, cancellationToken).ConfigureAwait(false);
        RecordFormatInfo? formatoDependiente = formatos.FirstOrDefault();
        // A format is shared only when both formats exist, the dependent's level id is non-empty,
        // and the two ids match ignoring case. For example, "ABC123" and "abc123" count as shared.
        bool comparte = formatoDependiente is not null && fisico is not null
            && formatoDependiente.LevelId.Length > 0
            && string.Equals(formatoDependiente.LevelId, fisico.LevelId, StringComparison.OrdinalIgnoreCase);

        var dependiente = new DependentObject
        {
            Library = library,
            Name = name,
            Kind = kind,
            Format = formatoDependiente?.Format,
            LevelId = formatoDependiente?.LevelId,
            SharesFormat = comparte,
            SharesFormatReason = comparte
                ? $"tiene la misma huella que el físico ({formatoDependiente!.LevelId}), así que hereda su formato"
                : null,
        };

        // No se lee OBJ_COUNT de OBJECT_STATISTICS: esa columna son miembros, no registros.
        dependiente.RecordCount = await ContarAsync(library, name, cancellationToken).ConfigureAwait(false);
        return dependiente;
    }

    /// <summary>
    /// OBJATTRIBUTE "LF" maps to Logical. Any other attribute, or no row at all, maps to Table. A
    /// failed query maps to Logical.
    /// </summary>
    private async Task<DependentKind> ClaseAsync(string library, string name, CancellationToken cancellationToken)
    {
        try
        {
            Db2QueryResult atributo = await _connection.QueryAsync(
                "SELECT OBJATTRIBUTE FROM TABLE(QSYS2.OBJECT_STATISTICS(?, '*FILE', ?)) X",
                new object[] { library, name }, 1, cancellationToken).ConfigureAwait(false);
            string? attribute = atributo.Rows.Count == 0
                ? null
                : atributo.Rows[0].GetTrimmedString("OBJATTRIBUTE");
            return attribute?.ToUpperInvariant() == "LF" ? DependentKind.Logical : DependentKind.Table;
        }
        catch (Db2Exception)
        {
            return DependentKind.Logical;
        }
    }

    /// <summary>
    /// Número de registros sumando las particiones.
    /// </summary>
    private async Task<long> ContarAsync(string library, string name, CancellationToken cancellationToken)
    {
        try
        {
            Db2QueryResult filas = await _connection.QueryAsync("""
                SELECT COALESCE(SUM(NUMBER_ROWS), 0) AS N
                  FROM QSYS2.SYSPARTITIONSTAT
                 WHERE SYSTEM_TABLE_SCHEMA = ? AND SYSTEM_TABLE_NAME = ?
                """, new object[] { library, name }, 1, cancellationToken).ConfigureAwait(false);

            // COALESCE turns "no partition rows" into 0 instead of NULL. A missing or unreadable N
            // also gives 0.
            return filas.Rows.Count == 0 ? 0 : filas.Rows[0].TryGetLong("N") ?? 0;
        }
        catch (Db2Exception)
        {
            // Sin partición que leer, el recuento se deja a cero.
            return 0;
        }
    }

    // =========================================================================
    // Programas (DSPPGMREF)
    // =========================================================================

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProgramReference>> ReadProgramReferencesAsync(
        string library, CancellationToken cancellationToken = default)
    {
        string lib = Normalizar(library);

        // Sin un vistazo previo, DSPPGMREF PGM(LIB/*ALL) en una biblioteca sin programas
        // acaba en un error en vez de un mensaje claro. Si los atributos se han podido
        // leer y la biblioteca está vacía, no hay nada que analizar.
        ProgramasDeBiblioteca programas = await LeerAtributosAsync(lib, cancellationToken).ConfigureAwait(false);
        // The command is skipped only when the attribute read succeeded and found nothing. An
        // empty map from a failed read still runs DSPPGMREF.
        if (programas.Reliable && programas.Map.Count == 0)
        {
            _logger.LogInformation(
                "{Lib} no tiene programas, módulos ni programas de servicio: no se ejecuta DSPPGMREF.", lib);
            return Array.Empty<ProgramReference>();
        }

        await LimpiarAsync(PgmRefFile, cancellationToken).ConfigureAwait(false);

        string sql = $"DSPPGMREF PGM({lib}/*ALL) OBJTYPE(*ALL) OUTPUT(*OUTFILE) " +
                     $"OUTFILE(QTEMP/{PgmRefFile}) OUTMBR(*FIRST *REPLACE)";
        try
        {
            await _connection.ExecuteReadOnlyCommandAsync(sql, cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            // A failing DSPPGMREF is logged at information level and gives an empty list, not an
            // exception.
            _logger.LogInformation(ex, "DSPPGMREF no devolvió nada para {Lib}.", lib);
            return Array.Empty<ProgramReference>();
        }

        // Only references to files are kept. Other referenced object types are filtered out in the
        // query.
        Db2QueryResult filas = await _connection.QueryAsync(
            $"""
            SELECT WHLIB, WHPNAM, WHFNAM, WHLNAM, WHSNAM, WHRFNM, WHRFSN, WHFUSG, WHOTYP
              FROM QTEMP.{PgmRefFile}
             WHERE WHOTYP = '*FILE'
            """, cancellationToken: cancellationToken).ConfigureAwait(false);

        Dictionary<string, AtributosPrograma> atributos = programas.Map;

        var refs = new List<ProgramReference>(filas.RowCount);
        foreach (Db2Row fila in filas.Rows)
        {
            string? programName = fila.GetTrimmedString("WHPNAM");
            string? fileName = fila.GetTrimmedString("WHFNAM");
            // Rows lacking a program or file name carry nothing to match against the table.
            if (programName is null || programName.Length == 0 || fileName is null || fileName.Length == 0)
            {
                continue;
            }

            string programLibrary = fila.GetTrimmedString("WHLIB") ?? lib;
            // Lookup is by program name alone. With no attributes, the reference defaults to *PGM,
            // no date, native access and no modules.
            atributos.TryGetValue(programName, out AtributosPrograma? attrs);

            // When WHLNAM is blank, the file library stays empty rather than defaulting to the
            // program library.
            string fileLibrary = fila.GetTrimmedString("WHLNAM") ?? string.Empty;

            refs.Add(new ProgramReference
            {
                Library = programLibrary,
                Name = programName,
                ObjectType = attrs?.ObjectType ?? "*PGM",
                FileLibrary = fileLibrary,
                FileName = fileName,
                RecordFormat = fila.GetTrimmedString("WHRFNM"),
                CompiledLevelId = fila.GetTrimmedString("WHRFSN"),
                Usage = ToUsage(fila.TryGetInt("WHFUSG") ?? 0),
                // Fecha y fuente de compilación vienen de OBJECT_STATISTICS (la salida
                // de DSPPGMREF no trae fecha).
                CompiledAt = attrs?.CreatedAt,
                SourceType = attrs?.Attribute,
                Access = ToAccess(attrs),
                LevelCheckDisabled = false,
                Modules = attrs?.Modules ?? Array.Empty<string>(),
            });
        }

        return refs;
    }

    /// <summary>
    /// Atributos, fechas de compilación y módulos de los programas de la biblioteca.
    /// <see cref="ProgramasDeBiblioteca.Reliable"/> distingue un mapa vacío porque la biblioteca no tiene
    /// programas de un mapa vacío porque la lectura falló.
    /// </summary>
    private async Task<ProgramasDeBiblioteca> LeerAtributosAsync(
        string library, CancellationToken cancellationToken)
    {
        // Case-insensitive, so lookups by WHPNAM match regardless of case.
        var mapa = new Dictionary<string, AtributosPrograma>(StringComparer.OrdinalIgnoreCase);
        try
        {
            Db2QueryResult filas = await _connection.QueryAsync("""
                SELECT OBJNAME, OBJTYPE, OBJATTRIBUTE, OBJCREATED
                  FROM TABLE(QSYS2.OBJECT_STATISTICS(?, '*PGM *SRVPGM *MODULE')) X
                """, new object[] { library }, cancellationToken: cancellationToken).ConfigureAwait(false);

            foreach (Db2Row fila in filas.Rows)
            {
                string? name = fila.GetTrimmedString("OBJNAME");
                if (name is null || name.Length == 0)
                {
                    continue;
                }
                string tipo = fila.GetTrimmedString("OBJTYPE") ?? "*PGM";
                // A *MODULE never replaces an existing entry, but a *PGM or *SRVPGM seen after a
                // module of the same name overwrites it. Programs therefore win whatever the row
                // order.
                if (string.Equals(tipo, "*MODULE", StringComparison.OrdinalIgnoreCase) && mapa.ContainsKey(name))
                {
                    continue;
                }
                // The SQL count and modules start at zero and empty; AnadirModulosAsync fills them
                // later.
                mapa[name] = new AtributosPrograma(
                    tipo,
                    fila.GetTrimmedString("OBJATTRIBUTE"),
                    fila.TryGetDateTime("OBJCREATED"),
                    0, Array.Empty<string>());
            }

            // AnadirModulosAsync catches its own Db2 failures, so the map stays Reliable even if
            // module or SQL data is missing.
            await AnadirModulosAsync(library, mapa, cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            // Sin fechas no se puede aplicar el chequeo de niveles por fecha ni la
            // fuente, pero la lista de referencias se puede igualmente devolver.
            _logger.LogWarning(ex, "No se pudieron leer los atributos de los programas de {Lib}.", library);
            // Whatever rows were read before the failure are kept, flagged as unreliable.
            return new ProgramasDeBiblioteca(mapa, Reliable: false);
        }
        return new ProgramasDeBiblioteca(mapa, Reliable: true);
    }

    /// <summary>
    /// Módulos ligados y sentencias SQL embebidas de los programas ILE:
    /// <c>BOUND_MODULE_INFO</c> tiene una fila por módulo ligado con su
    /// <c>SQL_STATEMENT_COUNT</c>, que se suma por programa. Los OPM no
    /// tienen módulos y se leen de <c>PROGRAM_INFO</c>.
    /// Un fallo deja los valores por defecto: falta la información, no falla el análisis.
    /// </summary>
    private async Task AnadirModulosAsync(
        string library, Dictionary<string, AtributosPrograma> mapa, CancellationToken cancellationToken)
    {
        try
        {
            // If this query fails, the OPM read below is skipped as well, because it runs later
            // inside the same try.
            Db2QueryResult filas = await _connection.QueryAsync("""
                SELECT PROGRAM_NAME, BOUND_MODULE, SQL_STATEMENT_COUNT
                  FROM QSYS2.BOUND_MODULE_INFO
                 WHERE PROGRAM_LIBRARY = ?
                """, new object[] { library }, cancellationToken: cancellationToken).ConfigureAwait(false);

            // The tuple is a value type. The module list inside it is shared by reference, but the
            // SQL total has to be written back on every row.
            var porPrograma = new Dictionary<string, (List<string> Módulos, int Sql)>(StringComparer.OrdinalIgnoreCase);
            foreach (Db2Row fila in filas.Rows)
            {
                string? program = fila.GetTrimmedString("PROGRAM_NAME");
                string? module = fila.GetTrimmedString("BOUND_MODULE");
                if (program is null || program.Length == 0)
                {
                    continue;
                }
                if (!porPrograma.TryGetValue(program, out (List<string> Módulos, int Sql) agregado))
                {
                    agregado = (new List<string>(), 0);
                }
                if (module is { Length: > 0 })
                {
                    agregado.Módulos.Add(module);
                }
                // The sum accumulates per program. For example, rows (P1, M1, 3) and (P1, M2, 2)
                // give modules [M1, M2] and 5 statements. A missing count adds 0.
                porPrograma[program] = (agregado.Módulos, agregado.Sql + (fila.TryGetInt("SQL_STATEMENT_COUNT") ?? 0));
            }

            foreach ((string program, (List<string> Módulos, int Sql) agregado) in porPrograma)
            {
                // Programs found only in BOUND_MODULE_INFO and absent from the attribute map are
                // ignored.
                if (mapa.TryGetValue(program, out AtributosPrograma? attrs))
                {
                    mapa[program] = attrs with { Modules = agregado.Módulos, SqlStatements = agregado.Sql };
                }
            }

            // Los OPM no aparecen en BOUND_MODULE_INFO: su recuento SQL está en PROGRAM_INFO.
            // Consulta aparte: si únicamente PROGRAM_INFO falla, se pierde el recuento SQL
            // de los OPM, pero no el de los programas ILE ya leído arriba.
            await AnadirSqlDeOpmAsync(library, mapa, cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            // Sin esto se pierde el matiz de acceso SQL, no la referencia de fichero.
            _logger.LogWarning(ex, "No se pudo leer BOUND_MODULE_INFO de {Lib}.", library);
        }
    }

    /// <summary>
    /// Sentencias SQL de los programas OPM, que no tienen módulos ligados y por tanto
    /// no aparecen en <c>BOUND_MODULE_INFO</c>.
    /// </summary>
    private async Task AnadirSqlDeOpmAsync(
        string library, Dictionary<string, AtributosPrograma> mapa, CancellationToken cancellationToken)
    {
        try
        {
            Db2QueryResult filas = await _connection.QueryAsync("""
                SELECT PROGRAM_NAME, SQL_STATEMENT_COUNT
                  FROM QSYS2.PROGRAM_INFO
                 WHERE PROGRAM_LIBRARY = ? AND PROGRAM_TYPE = 'OPM'
                """, new object[] { library }, cancellationToken: cancellationToken).ConfigureAwait(false);

            foreach (Db2Row fila in filas.Rows)
            {
                string? program = fila.GetTrimmedString("PROGRAM_NAME");
                // Only programs already in the map are updated. Unknown names and blank names are
                // skipped.
                if (program is null || program.Length == 0 || !mapa.TryGetValue(program, out AtributosPrograma? attrs))
                {
                    continue;
                }
                // For OPM programs the count replaces the current value; modules are left as they
                // are.
                mapa[program] = attrs with { SqlStatements = fila.TryGetInt("SQL_STATEMENT_COUNT") ?? 0 };
            }
        }
        catch (Db2Exception ex)
        {
            // OPM es secundario: sin su recuento SQL se pierde el matiz de acceso,
            // no la referencia de fichero (que ya está leída e importa más).
            _logger.LogWarning(ex, "No se pudo leer PROGRAM_INFO de {Lib}.", library);
        }
    }

    /// <summary>
    /// Un programa accede por SQL si tiene sentencias embebidas o su atributo de compilación es SQL*.
    /// </summary>
    private static FileAccessKind ToAccess(AtributosPrograma? atributos)
    {
        // Native is always set. Sql is added on top, so for example "SQLRPGLE" gives Native | Sql.
        FileAccessKind access = FileAccessKind.Native;
        if (atributos is null)
        {
            return access;
        }
        if (atributos.SqlStatements > 0
            || (atributos.Attribute?.StartsWith("SQL", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            access |= FileAccessKind.Sql;
        }
        return access;
    }

    private static FileUsage ToUsage(int code)
    {
        FileUsage usage = FileUsage.Unknown;
        // Each bit maps to one flag: code 3 gives Input | Output, 7 adds Update, and 0 leaves
        // Unknown.
        if ((code & 0x1) != 0)
        {
            usage |= FileUsage.Input;
        }
        if ((code & 0x2) != 0)
        {
            usage |= FileUsage.Output;
        }
        if ((code & 0x4) != 0)
        {
            usage |= FileUsage.Update;
        }
        return usage;
    }

    // =========================================================================
    // Consultas guardadas
    // =========================================================================

    /// <inheritdoc />
    public async Task<IReadOnlyList<SavedQuery>> ReadSavedQueriesAsync(
        string library, string file, CancellationToken cancellationToken = default)
    {
        try
        {
            // Every *QRYDFN in the library is listed, whatever file it reads. Library and file are
            // not normalised here.
            Db2QueryResult filas = await _connection.QueryAsync(
                "SELECT OBJNAME, OBJLIB, OBJTEXT\n"
                + "  FROM TABLE(QSYS2.OBJECT_STATISTICS(?, '*QRYDFN')) X",
                new object[] { library },
                cancellationToken: cancellationToken).ConfigureAwait(false);

            var resultado = new List<SavedQuery>();
            // Each query is tagged with the requested file, because no link from a query to its
            // files is read.
            resultado.AddRange(filas.Rows
                .Select(fila => new SavedQuery(
                    fila.GetTrimmedString("OBJLIB") ?? library,
                    fila.GetTrimmedString("OBJNAME") ?? string.Empty,
                    file,
                    fila.GetTrimmedString("OBJTEXT")))
                .Where(q => q.Name.Length > 0));
            return resultado;
        }
        catch (Db2Exception ex)
        {
            _logger.LogWarning(ex, "No se pudieron listar las consultas de {Lib}.", library);
            return Array.Empty<SavedQuery>();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> ListUserLibrariesAsync(CancellationToken cancellationToken = default)
    {
        // There is no catch here, so a Db2 failure reaches the caller.
        Db2QueryResult filas = await _connection.QueryAsync(
            "SELECT OBJNAME FROM TABLE(QSYS2.OBJECT_STATISTICS('*ALLUSR', '*LIB')) X\n"
            + " ORDER BY OBJNAME",
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var resultado = new List<string>();
        resultado.AddRange(filas.Rows.Select(f => f.GetTrimmedString("OBJNAME") ?? string.Empty).Where(n => n.Length > 0));
        return resultado;
    }

    /// <summary>
    /// A failed check or delete is logged at debug level and never rethrown.
    /// </summary>
    private async Task LimpiarAsync(string outFile, CancellationToken cancellationToken)
    {
        try
        {
            // DLTF falla si no hay nada que borrar: se comprueba antes.
            Db2QueryResult existe = await _connection.QueryAsync(
                "SELECT 1 FROM TABLE(QSYS2.OBJECT_STATISTICS('QTEMP', '*FILE', ?)) X",
                new object[] { outFile }, 1, cancellationToken).ConfigureAwait(false);
            // No row means the outfile does not exist yet, so there is nothing to delete.
            if (existe.Rows.Count == 0)
            {
                return;
            }

            await _connection.ExecuteReadOnlyCommandAsync(
                $"DLTF FILE(QTEMP/{outFile})", cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            _logger.LogDebug(ex, "No se pudo borrar QTEMP/{Outfile}.", outFile);
        }
    }

    private static string Normalizar(string valor)
    {
        // Null or blank input throws. The pattern then allows an optional leading '*' and 1 to 10
        // uppercase letters, digits or $#@_. — so "*LIBL" passes and "A/B" throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(valor);
        string normalizado = valor.Trim().ToUpperInvariant();
        if (!NombreSistema.IsMatch(normalizado))
        {
            throw new ArgumentException("El nombre no es un nombre de objeto válido.", nameof(valor));
        }
        return normalizado;
    }

    /// <summary>Resultado de leer los atributos de una biblioteca.</summary>
    private sealed record ProgramasDeBiblioteca(
        Dictionary<string, AtributosPrograma> Map,
        bool Reliable);

    /// <summary>Tipo, atributo, fecha de creación, sentencias SQL y módulos de un programa.</summary>
    private sealed record AtributosPrograma(
        string ObjectType,
        string? Attribute,
        DateTime? CreatedAt,
        int SqlStatements,
        IReadOnlyList<string> Modules);
}
