/*
 * Reads metadata about IBM i physical files through one IDb2Connection. Existence checks, file
 * lists and member counts come from SQL queries on QSYS2 catalog views. Record format, access path
 * and file attributes come from DSPFFD and DSPFD runs that write outfiles into QTEMP, which are
 * then queried back. ReadAsync runs the three command-based reads in sequence, each with its own
 * fixed outfile name, and its finally block deletes all three even if a read throws partway. Every
 * public method first passes its names through Normalize, and the normalized values go both into
 * SQL parameters and into CL command text.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Model;

namespace MibeTo.Catalog;

/// <summary>
/// Implementación de <see cref="IPhysicalFileMetadataService"/> sobre los catálogos del sistema y, donde no
/// hay alternativa, sobre comandos con salida a archivo:
/// <list type="bullet">
///   <item>existencia y miembros, por SQL contra <c>QSYS2</c>;</item>
///   <item>formato de registro, vía de acceso y atributos, con <c>DSPFFD</c> y <c>DSPFD</c>, que vuelcan
///   en un archivo de salida en <c>QTEMP</c> que se lee y se borra.</item>
/// </list>
/// Cada lectura usa su propio archivo en <c>QTEMP</c>, que se borra antes de generarlo y al terminar.
/// </summary>
public sealed class PhysicalFileMetadataService : IPhysicalFileMetadataService
{
    /// <summary>
    /// Every query, CL command and QTEMP cleanup goes through this one connection, so the outfiles
    /// written by a command are read back through the same connection that created them.
    /// </summary>
    private readonly IDb2Connection _connection;
    private readonly ILogger _logger;

    public PhysicalFileMetadataService(IDb2Connection connection, ILogger? logger = null)
    {
        _connection = connection;
        // With no logger supplied, NullLogger is used so the logging calls further down need no
        // null checks.
        _logger = logger ?? NullLogger.Instance;
    }

    /// <inheritdoc />
    public async Task<PhysicalFileCheck> CheckAsync(string library, string file, CancellationToken cancellationToken = default)
    {
        // Normalize throws ArgumentException for blank, overlong or invalid names. That exception
        // leaves CheckAsync uncaught, because the catch below handles only Db2Exception.
        var schema = Normalize(library);
        var name = Normalize(file);

        try
        {
            // Una sola consulta responde a la existencia del objeto *FILE y a su atributo.
            var stats = await _connection.QueryAsync(
                "SELECT OBJTYPE, OBJATTRIBUTE, OBJOWNER\n" +
                "  FROM TABLE(QSYS2.OBJECT_STATISTICS(?, '*FILE', ?)) X",
                new object?[] { schema, name }, maxRows: 1, cancellationToken).ConfigureAwait(false);

            // No row covers both a missing object and one the profile may not see, so both cases
            // are reported as NotFound.
            if (stats.Rows.Count == 0)
            {
                return new PhysicalFileCheck(
                    PhysicalFileProblem.NotFound,
                    $"No existe el objeto {schema}/{name} de tipo *FILE, o su perfil no tiene " +
                    "autorización para verlo.");
            }

            // A null attribute becomes an empty string and then fails the PF test. For example, a
            // logical file with attribute LF returns NotPhysicalFile with "LF" in its message.
            var attribute = stats.Rows[0].GetTrimmedString("OBJATTRIBUTE") ?? string.Empty;
            if (!string.Equals(attribute, "PF", StringComparison.OrdinalIgnoreCase))
            {
                return new PhysicalFileCheck(
                    PhysicalFileProblem.NotPhysicalFile,
                    $"{schema}/{name} es un *FILE con atributo {attribute}, no un archivo físico (PF). " +
                    "Esta opción solo compara archivos físicos de datos.");
            }

            // Un PF de fuente también lleva el atributo PF: se distingue por FILE_TYPE en SYSTABLES.
            var table = await _connection.QueryAsync(
                "SELECT FILE_TYPE\n" +
                "  FROM QSYS2.SYSTABLES\n" +
                " WHERE TABLE_SCHEMA = ? AND SYSTEM_TABLE_NAME = ?",
                new object?[] { schema, name }, maxRows: 1, cancellationToken).ConfigureAwait(false);

            // If SYSTABLES returns no row, the check does not fail here and falls through to Ok.
            // Only a FILE_TYPE of S rejects the file as a source file.
            if (table.Rows.Count > 0 &&
                string.Equals(table.Rows[0].GetTrimmedString("FILE_TYPE"), "S", StringComparison.OrdinalIgnoreCase))
            {
                return new PhysicalFileCheck(
                    PhysicalFileProblem.SourceFile,
                    schema + "/" + name + " es un archivo físico de FUENTE (PF-SRC), no de datos. " +
                    "Contiene código, no registros que comparar.");
            }

            return PhysicalFileCheck.Ok;
        }
        catch (Db2Exception exception)
        {
            // A Db2Exception from either query becomes an Unknown result carrying the driver
            // message, logged as a warning, instead of an exception for the caller.
            _logger.LogWarning(exception, "No se pudo comprobar {Biblioteca}/{Archivo}", schema, name);
            return new PhysicalFileCheck(PhysicalFileProblem.Unknown, $"No se pudo leer {schema}/{name}: {exception.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Db2ObjectInfo>> ListPhysicalFilesAsync(string library, CancellationToken cancellationToken = default)
    {
        // TABLE_TYPE T or P together with FILE_TYPE D keeps data files and leaves source files
        // out. Unlike CheckAsync, Db2 failures here propagate to the caller.
        var schema = Normalize(library);

        var result = await _connection.QueryAsync(
            "SELECT TABLE_NAME, SYSTEM_TABLE_NAME, TABLE_TEXT\n" +
            "  FROM QSYS2.SYSTABLES\n" +
            " WHERE TABLE_SCHEMA = ? AND TABLE_TYPE IN ('T', 'P') AND FILE_TYPE = 'D'\n" +
            " ORDER BY SYSTEM_TABLE_NAME",
            new object?[] { schema }, 0, cancellationToken).ConfigureAwait(false);

        var objects = new List<Db2ObjectInfo>();

        // The system name falls back to an empty string, while the SQL table name and the text may
        // stay null.
        objects.AddRange(result.Rows.Select(row => new Db2ObjectInfo(
            Db2ObjectType.PhysicalFile,
            schema,
            row.GetTrimmedString("SYSTEM_TABLE_NAME") ?? string.Empty,
            row.GetTrimmedString("TABLE_NAME"),
            row.GetTrimmedString("TABLE_TEXT"))));

        return objects;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PhysicalFileMember>> ListMembersAsync(string library, string file, CancellationToken cancellationToken = default)
    {
        var schema = Normalize(library);
        var name = Normalize(file);

        // SYSPARTITIONSTAT, no SYSTABLES: aquí hay una fila por miembro, con sus registros y sus registros
        // suprimidos.
        var result = await _connection.QueryAsync(
            "SELECT TABLE_PARTITION, NUMBER_ROWS, NUMBER_DELETED_ROWS, PARTITION_TEXT\n" +
            "  FROM QSYS2.SYSPARTITIONSTAT\n" +
            " WHERE SYSTEM_TABLE_SCHEMA = ? AND SYSTEM_TABLE_NAME = ?\n" +
            " ORDER BY PARTITION_NUMBER",
            new object?[] { schema, name }, 0, cancellationToken).ConfigureAwait(false);

        var members = new List<PhysicalFileMember>();

        // Missing row counts become 0. Rows arrive in PARTITION_NUMBER order, so members[0] is the
        // first member, which CountRecordsAsync relies on for *FIRST.
        members.AddRange(result.Rows.Select(row => new PhysicalFileMember(
            row.GetTrimmedString("TABLE_PARTITION") ?? string.Empty,
            row.TryGetLong("NUMBER_ROWS") ?? 0,
            row.TryGetLong("NUMBER_DELETED_ROWS") ?? 0,
            row.GetTrimmedString("PARTITION_TEXT"))));

        return members;
    }

    /// <inheritdoc />
    public async Task<long> CountRecordsAsync(string library, string file, string member = "*FIRST", CancellationToken cancellationToken = default)
    {
        // Library and file are normalized inside ListMembersAsync, and any Db2Exception from it
        // propagates unchanged.
        var members = await ListMembersAsync(library, file, cancellationToken).ConfigureAwait(false);
        // A file with no member rows returns 0 rather than an error.
        if (members.Count == 0)
        {
            return 0;
        }

        // *ALL adds up every member. For example, members with 100 and 250 records give 350;
        // deleted records are not counted.
        if (string.Equals(member, "*ALL", StringComparison.OrdinalIgnoreCase))
        {
            return members.Sum(m => m.Records);
        }

        // A blank member or *FIRST takes the first member in partition order.
        if (string.IsNullOrWhiteSpace(member) || string.Equals(member, "*FIRST", StringComparison.OrdinalIgnoreCase))
        {
            return members[0].Records;
        }

        // The member name is normalized too, so an invalid name throws ArgumentException. A name
        // not found returns 0, the same value an empty member gives.
        var wanted = Normalize(member);
        return members.FirstOrDefault(m => string.Equals(m.Name, wanted, StringComparison.OrdinalIgnoreCase))?.Records ?? 0;
    }

    /// <inheritdoc />
    public async Task<PhysicalFileMetadata> ReadAsync(string library, string file, CancellationToken cancellationToken = default)
    {
        var lib = Normalize(library);
        var obj = Normalize(file);

        try
        {
            // The reads run in this order, each with its own outfile name. Failures in the field
            // or attribute reads propagate after the finally block runs, while the access-path
            // read absorbs a failing DSPFD itself.
            var format = await ReadFieldsAsync(lib, obj, "ODBFFD", cancellationToken).ConfigureAwait(false);
            var access = await ReadAccessPathAsync(lib, obj, "ODBACC", cancellationToken).ConfigureAwait(false);
            var attributes = await ReadFileAttributesAsync(lib, obj, "ODBATR", cancellationToken).ConfigureAwait(false);

            // Record-level values come from the DSPFFD read; text, reuse, maximum members and size
            // come from the DSPFD *ATR read.
            return new PhysicalFileMetadata
            {
                Library = lib,
                Name = obj,
                RecordFormat = format.RecordFormat,
                FormatLevelId = format.LevelId,
                RecordLength = format.RecordLength,
                Ccsid = format.Ccsid,
                Text = attributes.Text,
                CreatedWithSql = format.CreatedWithSql,
                ReuseDeleted = attributes.ReuseDeleted,
                MaxMembers = attributes.MaxMembers,
                Size = attributes.Size,
                Fields = format.Fields,
                AccessPath = access
            };
        }
        finally
        {
            // Tres lecturas que pueden fallar por la mitad: se borran los archivos de QTEMP que se hayan
            // creado hasta ese punto.
            await RemoveTempAsync("ODBFFD", CancellationToken.None).ConfigureAwait(false);
            // Cleanup uses CancellationToken.None so a cancelled caller still gets its outfiles
            // removed. RemoveTempAsync swallows Db2 errors, so a failed delete neither skips the
            // next one nor replaces an exception already in flight.
            await RemoveTempAsync("ODBACC", CancellationToken.None).ConfigureAwait(false);
            await RemoveTempAsync("ODBATR", CancellationToken.None).ConfigureAwait(false);
        }
    }

    // ------------------------------------------------------------------
    // DSPFFD OUTPUT(*OUTFILE): formato de registro.
    // ------------------------------------------------------------------

    /// <summary>
    /// Formato de registro y campos, leídos del archivo de salida de <c>DSPFFD</c>.
    /// </summary>
    private async Task<FormatData> ReadFieldsAsync(string lib, string obj, string outFile, CancellationToken cancellationToken)
    {
        // The outfile is removed before the command runs, so the query below reads a file that
        // this DSPFFD run has just created.
        await RemoveTempAsync(outFile, cancellationToken).ConfigureAwait(false);
        await _connection.ExecuteReadOnlyCommandAsync(
            $"DSPFFD FILE({lib}/{obj}) OUTPUT(*OUTFILE) OUTFILE(QTEMP/{outFile}) OUTMBR(*FIRST *REPLACE)",
            cancellationToken).ConfigureAwait(false);

        // The outfile holds one row per field. The record-level columns (WHNAME, WHSEQ, WHRLEN)
        // are selected alongside the field columns and repeat on each row.
        var result = await _connection.QueryAsync(
            "SELECT WHFLDI, WHFLDE, WHIBO, WHFLDB, WHFLDT, WHFLDD, WHFLDP,\n" +
            "       WHCSID, WHNULL, WHDFT, WHALIS, WHFTXT, WHCHD1, WHCHD2, WHCHD3,\n" +
            "       WHFIOB, WHNAME, WHSEQ, WHRLEN, WHSQLT, WHVARL\n" +
            "  FROM QTEMP." + outFile,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var fields = new List<PhysicalFieldMetadata>(result.Rows.Count);
        string? format = null;
        string? levelId = null;
        var recordLength = 0;
        int? ccsid = null;
        var createdWithSql = false;

        foreach (var row in result.Rows)
        {
            // Each record-level value is set from the first row that yields a non-null value and
            // kept afterwards. For the CCSID this means the first field with a positive CCSID, so
            // a file starting with numeric fields takes the CCSID of its first character field.
            format ??= Text(row.GetTrimmedString("WHNAME"));
            levelId ??= Text(row.GetTrimmedString("WHSEQ"));
            // The record length keeps the first non-zero WHRLEN it sees.
            recordLength = recordLength != 0 ? recordLength : row.TryGetInt("WHRLEN") ?? 0;
            ccsid ??= Ccsid(row.TryGetInt("WHCSID"));

            var sqlType = row.GetTrimmedString("WHSQLT");
            // A single field with a WHSQLT that is non-blank and not "0" marks the whole format as
            // created with SQL.
            createdWithSql |= !string.IsNullOrWhiteSpace(sqlType) && sqlType != "0";

            // The three heading parts are already trimmed before they are joined. For example,
            // "Customer" and "number" become "Customernumber".
            var heading = ((row.GetTrimmedString("WHCHD1") ?? string.Empty)
                         + (row.GetTrimmedString("WHCHD2") ?? string.Empty)
                         + (row.GetTrimmedString("WHCHD3") ?? string.Empty)).Trim();

            // Length uses the digit count when it is positive (numeric fields); otherwise it uses
            // the byte length, minus 2 for varying fields. For example, packed 9,2 in 5 bytes
            // gives 9, VARCHAR(50) stored in 52 bytes gives 50, and CHAR(10) gives 10.
            var digits = row.TryGetInt("WHFLDD") ?? 0;
            var bytes = row.TryGetInt("WHFLDB") ?? 0;
            // Un campo de longitud variable lleva en el buffer 2 bytes más, los de su longitud.
            var varying = string.Equals(row.GetTrimmedString("WHVARL"), "Y", StringComparison.OrdinalIgnoreCase);

            // Ordinal counts rows in outfile order, starting at 1. The external name WHFLDE is
            // preferred over the internal WHFLDI, and a missing type defaults to "A".
            fields.Add(new PhysicalFieldMetadata
            {
                Name = Text(row.GetTrimmedString("WHFLDE")) ?? row.GetTrimmedString("WHFLDI") ?? string.Empty,
                Ordinal = fields.Count + 1,
                BufferPosition = row.TryGetInt("WHIBO") ?? 0,
                DataType = row.GetTrimmedString("WHFLDT") ?? "A",
                Length = digits > 0 ? digits : varying ? bytes - 2 : bytes,
                Decimals = row.TryGetInt("WHFLDP") ?? 0,
                ByteLength = bytes,
                Ccsid = Ccsid(row.TryGetInt("WHCSID")),
                IsNullable = string.Equals(row.GetTrimmedString("WHNULL"), "Y", StringComparison.OrdinalIgnoreCase),
                DefaultValue = Text(row.GetTrimmedString("WHDFT")),
                Alias = Text(row.GetTrimmedString("WHALIS")),
                Text = Text(row.GetTrimmedString("WHFTXT")),
                ColumnHeading = Text(heading),
                Usage = Text(row.GetTrimmedString("WHFIOB"))
            });
        }

        return new FormatData(format, levelId, recordLength, ccsid, createdWithSql, fields);
    }

    // ------------------------------------------------------------------
    // DSPFD OUTPUT(*OUTFILE) TYPE(*ACCPTH): vía de acceso.
    // ------------------------------------------------------------------

    private async Task<AccessPathMetadata> ReadAccessPathAsync(string lib, string obj, string outFile, CancellationToken cancellationToken)
    {
        // The outfile is removed first, as in the field read, so the query reads only this DSPFD
        // run.
        await RemoveTempAsync(outFile, cancellationToken).ConfigureAwait(false);

        try
        {
            await _connection.ExecuteReadOnlyCommandAsync(
                $"DSPFD FILE({lib}/{obj}) TYPE(*ACCPTH) OUTPUT(*OUTFILE) OUTFILE(QTEMP/{outFile}) OUTMBR(*FIRST *REPLACE)",
                cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception exception)
        {
            // Un PF sin vía de acceso no es un error: se sigue sin clave.
            _logger.LogDebug(exception, "{Biblioteca}/{Archivo} no tiene vía de acceso", lib, obj);
            // Any Db2Exception from DSPFD is logged at debug level, and the method returns an
            // empty access path instead of failing ReadAsync.
            return new AccessPathMetadata();
        }

        // Sorting by APKEYN returns the key fields in key-number order.
        var result = await _connection.QueryAsync(
            "SELECT APKEYF, APKEYN, APKSEQ, APUNIQ, APKEYO, APKASQ, APKSIN\n" +
            "  FROM QTEMP." + outFile + "\n" +
            " ORDER BY APKEYN",
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var keys = new List<KeyFieldMetadata>();
        var isUnique = false;
        string? order = null;
        string? alternateSequence = null;

        foreach (var row in result.Rows)
        {
            var keyField = row.GetTrimmedString("APKEYF");
            // A row with a blank key field name is skipped and adds no key.
            if (string.IsNullOrEmpty(keyField))
            {
                continue;
            }

            // If APKEYN is missing, the key number falls back to the key's position in the list. A
            // sequence of D marks the key as descending.
            keys.Add(new KeyFieldMetadata(
                keyField,
                row.TryGetInt("APKEYN") ?? keys.Count + 1,
                string.Equals(row.GetTrimmedString("APKSEQ"), "D", StringComparison.OrdinalIgnoreCase),
                Signedness(row.GetTrimmedString("APKSIN"))));

            // The access path counts as unique if any row reports Y.
            isUnique |= string.Equals(row.GetTrimmedString("APUNIQ"), "Y", StringComparison.OrdinalIgnoreCase);

            // An unrecognised or blank code converts to null, so a later row can still supply the
            // value. The first recognised value is kept.
            order ??= DuplicateOrder(row.GetTrimmedString("APKEYO"));
            alternateSequence ??= AlternateSequence(row.GetTrimmedString("APKASQ"));
        }

        return new AccessPathMetadata
        {
            KeyFields = keys,
            IsUnique = isUnique,
            DuplicateOrder = order,
            AlternateSequence = alternateSequence
        };
    }

    // ------------------------------------------------------------------
    // DSPFD OUTPUT(*OUTFILE) TYPE(*ATR): propiedades de la definición.
    // ------------------------------------------------------------------

    /// <summary>
    /// Propiedades de la definición: título, reutilización de registros borrados, miembros máximos y
    /// tamaño. Se lee la primera fila del archivo de salida.
    /// </summary>
    private async Task<FileAttributes> ReadFileAttributesAsync(string lib, string obj, string outFile, CancellationToken cancellationToken)
    {
        // The outfile is removed before the command, as in the other two reads.
        await RemoveTempAsync(outFile, cancellationToken).ConfigureAwait(false);
        await _connection.ExecuteReadOnlyCommandAsync(
            $"DSPFD FILE({lib}/{obj}) TYPE(*ATR) FILEATR(*PF) OUTPUT(*OUTFILE) OUTFILE(QTEMP/{outFile}) OUTMBR(*FIRST *REPLACE)",
            cancellationToken).ConfigureAwait(false);

        // Only the first row of the outfile is read.
        var result = await _connection.QueryAsync(
            "SELECT PHTXT, PHMAXM, PHSIZ, PHSIZI, PHSIZM, PHRUSE\n" +
            "  FROM QTEMP." + outFile + "\n" +
            " FETCH FIRST 1 ROW ONLY",
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // An empty outfile yields a result with every attribute null.
        if (result.Rows.Count == 0)
        {
            return new FileAttributes(null, null, null, null);
        }

        var row = result.Rows[0];

        // Tamaño: PHSIZ, PHSIZI y PHSIZM separados por un espacio; un valor ausente cuenta como 0.
        const string separator = " ";
        // The three size values are joined with single spaces, and a missing value counts as 0.
        // For example, PHSIZ 10000, PHSIZI 1000 and PHSIZM 3 give "10000 1000 3".
        var size = string.Join(separator, Enumerable.Range(0, 3).Select(i =>
            i switch
            {
                0 => row.TryGetInt("PHSIZ") ?? 0,
                1 => row.TryGetInt("PHSIZI") ?? 0,
                _ => row.TryGetInt("PHSIZM") ?? 0
            }));

        // A PHMAXM of 0 is reported as "*NOMAX", and any other value is passed on as trimmed text.
        // A null PHMAXM is not 0, so it goes through Text and ends up null.
        return new FileAttributes(
            Text(row.GetTrimmedString("PHTXT")),
            string.Equals(row.GetTrimmedString("PHRUSE"), "Y", StringComparison.OrdinalIgnoreCase),
            row.TryGetInt("PHMAXM") == 0 ? "*NOMAX" : Text(row.GetTrimmedString("PHMAXM")),
            size);
    }

    // ------------------------------------------------------------------
    // QTEMP: limpieza compartida.
    // ------------------------------------------------------------------

    private async Task RemoveTempAsync(string outFile, CancellationToken cancellationToken)
    {
        // Checking OBJECT_STATISTICS first means DLTF runs only when the outfile exists in QTEMP.
        try
        {
            var existing = await _connection.QueryAsync(
                "SELECT 1 FROM TABLE(QSYS2.OBJECT_STATISTICS('QTEMP', '*FILE', ?)) X",
                new object?[] { outFile }, maxRows: 1, cancellationToken).ConfigureAwait(false);

            if (existing.Rows.Count == 0)
            {
                return;
            }

            await _connection.ExecuteReadOnlyCommandAsync("DLTF FILE(QTEMP/" + outFile + ")", cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception exception)
        {
            // Db2 failures are logged at debug level and swallowed, so cleanup never throws
            // Db2Exception, whether it runs before a read or in ReadAsync's finally block.
            _logger.LogDebug(exception, "No se pudo limpiar QTEMP/{Archivo}", outFile);
        }
    }

    // ------------------------------------------------------------------
    // Conversión de los valores informados por DSPFFD y DSPFD.
    // ------------------------------------------------------------------

    /// <summary>Texto informado o <c>null</c>: DSPFFD rellena blancos, y eso es «sin texto», no un texto de un espacio.</summary>
    private static string? Text(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>CCSID o <c>null</c> si no es positivo. El valor 65535 se conserva: marca los campos binarios
    /// (FOR BIT DATA), que quien compara o edita debe tratar sin conversión.</summary>
    private static int? Ccsid(int? value)
        => value is > 0 ? value : null;

    /// <summary>
    /// Maps the key-order codes F, L and C, in any case and with surrounding blanks, to their
    /// keyword form; anything else, including null, gives null.
    /// </summary>
    private static string? DuplicateOrder(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "F" => "*FIFO",
        "L" => "*LIFO",
        "C" => "*FCFO",
        _ => null
    };

    /// <summary>
    /// Maps S and A to SIGNED and ABSVAL; any other code, including null, gives null.
    /// </summary>
    private static string? Signedness(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "S" => "SIGNED",
        "A" => "ABSVAL",
        _ => null
    };

    /// <summary>Un <c>APKASQ</c> igual a <c>N</c> se informa como <c>null</c>.</summary>
    private static string? AlternateSequence(string? code)
        => string.Equals(code?.Trim(), "N", StringComparison.OrdinalIgnoreCase) ? null : Text(code);

    /// <summary>
    /// Trims and upper-cases the name, then checks it. For example, " mylib " becomes "MYLIB", "MY
    /// LIB" throws on the space, and "LIB/FILE" throws on the slash. Names longer than 10
    /// characters throw as well.
    /// </summary>
    private static string Normalize(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var value = name.Trim().ToUpperInvariant();
        if (value.Length > 10)
        {
            throw new ArgumentException($"«{value}» no es un nombre de sistema válido: pasa de 10 caracteres.", nameof(name));
        }

        foreach (var ch in value)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so this loop lets
            // them through.
            var ok = char.IsLetterOrDigit(ch) || ch is '$' or '#' or '@' or '_' or '.';
            if (!ok)
            {
                throw new ArgumentException($"«{value}» tiene el carácter «{ch}», que no vale en un nombre de objeto.", nameof(name));
            }
        }

        return value;
    }

    /// <summary>Formato de registro y sus campos.</summary>
    private sealed record FormatData(
        string? RecordFormat,
        string? LevelId,
        int RecordLength,
        int? Ccsid,
        bool CreatedWithSql,
        List<PhysicalFieldMetadata> Fields);

    /// <summary>Propiedades de la definición del archivo.</summary>
    private sealed record FileAttributes(string? Text, bool? ReuseDeleted, string? MaxMembers, string? Size);
}
