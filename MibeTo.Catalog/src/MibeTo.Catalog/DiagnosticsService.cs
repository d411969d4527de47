using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Model;
using MibeTo.DataEditor.Diagnostics;
using MibeTo.DataEditor.Model;
using MibeTo.DataEditor.Validation;

namespace MibeTo.Catalog;

/// <summary>El mantenedor de datos: barre un archivo entero buscando los decimales corruptos, informa de cada uno y sabe arreglarlos. La maquinaria es <see cref="DiagnosticsSql"/>.</summary>
public sealed class DiagnosticsService
{
    private readonly IDb2Connection _connection;
    private readonly ILogger _logger;

    public DiagnosticsService(IDb2Connection connection, ILogger? logger = null)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>Recorre el archivo entero. Solo consulta: no arregla nada.</summary>
    /// <remarks>Una página que no se puede leer detiene el barrido: se devuelve lo leído hasta ahí, marcado como parado.</remarks>
    public async Task<ScanResult> ScanDecimalsAsync(string library, string file, IReadOnlyList<EditableField> fields, long? total = null, int pageSize = 1000, IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);

        var errores = new List<DecimalError>();
        var leidos = 0L;
        var parado = false;

        for (; ; )
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Pages are taken by offset, using the rows counted so far. With pageSize 1000, the
            // third query starts at 2000.
            var sql = DiagnosticsSql.ScanSql(library, file, fields, leidos, pageSize);

            Db2QueryResult page;
            try
            {
                page = await _connection.QueryAsync(sql, null, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Db2Exception ex)
            {
                _logger.LogWarning(ex, "La página que empieza en {Desde} de {Biblioteca}/{Archivo} no se pudo leer", leidos, library, file);
                parado = true;
                break;
            }

            if (page.Rows.Count == 0)
                break;

            foreach (var row in page.Rows)
            {
                // A row without ODBRRN is reported with RRN 0.
                var rrn = row.TryGetLong("ODBRRN") ?? 0;
                var hex = new Dictionary<int, string?>();
                for (var i = 0; i < fields.Count; i++)
                {
                    if (!DiagnosticsSql.IsPackedOrZoned(fields[i]))
                        continue;
                    // The dictionary is keyed by the field's position in fields, matching the
                    // column alias. Only packed and zoned fields get an entry.
                    hex[i] = row.TryGetString(DiagnosticsSql.ColumnAlias(i));
                }

                errores.AddRange(DiagnosticsSql.CheckRow(fields, rrn, hex));
            }

            leidos += page.Rows.Count;
            progress?.Report(new ScanProgress(leidos, total, errores.Count));

            // A short page means the file is exhausted, which saves one more query. The empty-page
            // check above still ends the loop when the row count is an exact multiple of pageSize.
            if (page.Rows.Count < pageSize)
                break;
        }

        return new ScanResult($"{library}/{file}", leidos, errores, parado);
    }

    /// <summary>Arregla en disco el decimal de una fila con el SQL de <see cref="DiagnosticsSql"/>. Devuelve las filas que escribe.</summary>
    public async Task<int> FixDecimalAsync(string library, string file, DecimalError error, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(error);
        var sql = DiagnosticsSql.FixSql(library, file, error.Field);
        // The RRN is the only parameter, so at most that one record is rewritten.
        var result = await _connection.ExecuteAsync(sql, [error.Rrn], cancellationToken).ConfigureAwait(false);
        return result.RowsAffected;
    }

    /// <summary>Vuelca los bytes crudos de un registro. <paramref name="identityValues"/> son los valores de la clave del archivo, en el orden de <paramref name="identity"/>, para encontrar el registro.</summary>
    /// <returns>Un campo por cada campo inline de <paramref name="fields"/> (los no inline se saltan). Vacía si el registro ya no está. El valor decodificado viene solo para un packed o un zoned.</returns>
    public async Task<IReadOnlyList<FieldDump>> DumpRecordAsync(string library, string file, IReadOnlyList<EditableField> fields, RowIdentity identity, IReadOnlyList<object?> identityValues, PhysicalFileMetadata? layout = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(identity);

        var sql = DiagnosticsSql.DumpSql(library, file, fields, identity);
        // A limit of one row is requested; only the first row is used.
        var result = await _connection.QueryAsync(sql, identityValues, 1, cancellationToken).ConfigureAwait(false);
        if (result.Rows.Count == 0)
            return [];

        var row = result.Rows[0];
        var dump = new List<FieldDump>(fields.Count);
        for (var i = 0; i < fields.Count; i++)
        {
            if (!fields[i].CanReadInline)
                continue;

            var hex = row.TryGetString(DiagnosticsSql.ColumnAlias(i)) ?? string.Empty;
            // The system name is tried first, then the regular name.
            var metadata = layout?.FindField(fields[i].SystemName) ?? layout?.FindField(fields[i].Name);
            dump.Add(new FieldDump(
                fields[i].Name,
                metadata?.TypeDescription ?? fields[i].TypeDescription,
                metadata?.BufferPosition ?? 0,
                metadata?.ByteLength ?? hex.Length / 2,
                SpaceHex(hex),
                DecodeNumeric(fields[i], hex)));
        }

        return dump;
    }

    /// <summary>Decodifica el valor de un packed o un zoned con <see cref="PackedDecimal"/> y lo formatea según el campo. Devuelve <see langword="null"/> si el campo no es packed ni zoned o si el hexadecimal no se puede leer.</summary>
    private static string? DecodeNumeric(EditableField field, string hex)
    {
        if (!DiagnosticsSql.IsPackedOrZoned(field))
            return null;

        var bytes = PackedDecimal.FromHex(hex);
        if (bytes is null)
            return null;

        // Any packed-or-zoned field that is not Packed is read as zoned.
        var read = field.DataType == Db2DataType.Packed
            ? PackedDecimal.ReadPacked(bytes, field.Scale ?? 0)
            : PackedDecimal.ReadZoned(bytes, field.Scale ?? 0);

        // An unreadable value shows the decoder's problem text instead of a number.
        return read.Valid ? FieldValueFormatter.ToText(field, read.Value) : read.Problem;
    }

    private static string SpaceHex(string hex)
    {
        // The capacity allows one space for every two hex digits.
        var spaced = new System.Text.StringBuilder(hex.Length + hex.Length / 2);
        for (var i = 0; i < hex.Length; i += 2)
        {
            if (i > 0)
                spaced.Append(' ');

            // Math.Min keeps a trailing odd digit, so "ABC" becomes "AB C".
            spaced.Append(hex, i, Math.Min(2, hex.Length - i));
        }

        return spaced.ToString();
    }

    /// <summary>Busca un texto en los campos de las tablas de una biblioteca; un <c>*</c> hace de comodín.</summary>
    public async Task<IReadOnlyList<FieldMatch>> SearchFieldsAsync(string library, string search, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        ArgumentException.ThrowIfNullOrWhiteSpace(search);

        // The text is trimmed, uppercased and wrapped in wildcards, so " cli*ent " becomes
        // "%CLI%ENT%".
        var pattern = $"%{search.Trim().ToUpperInvariant().Replace('*', '%')}%";
        // The same pattern fills three parameters after the library. This order must match the
        // placeholders in FieldSearchSql.
        var result = await _connection.QueryAsync(DiagnosticsSql.FieldSearchSql(), [library.Trim().ToUpperInvariant(), pattern, pattern, pattern], cancellationToken: cancellationToken).ConfigureAwait(false);

        var all = new List<FieldMatch>();
        all.AddRange(result.Rows.Select(row => new FieldMatch(
            row.TryGetString("TABLE_NAME") ?? "?",
            row.TryGetString("SYSTEM_TABLE_NAME"),
            row.TryGetString("COLUMN_NAME") ?? "?",
            row.TryGetString("SYSTEM_COLUMN_NAME"),
            row.TryGetString("COLUMN_TEXT"),
            row.TryGetString("COLUMN_HEADING"),
            row.TryGetString("DATA_TYPE"))));

        return all.ToArray();
    }
}
