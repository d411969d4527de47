using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MibeTo.Compare;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Model;
using MibeTo.DataEditor.Diagnostics;
using MibeTo.DataEditor.Journal;
using MibeTo.DataEditor.Model;
using MibeTo.DataEditor.Validation;

namespace MibeTo.Catalog;

/// <summary>
/// Acceso al diario (journal) de una tabla.
/// </summary>
/// <remarks>
/// Esta clase concentra en un sitio la secuencia completa —limpiar el residuo de un
/// intento anterior, volcar, leer y limpiar al terminar— para que ningún otro código
/// tenga que repetirla.
///
/// La lectura vuelca el diario a un archivo intermedio con <c>DSPJRN</c> y lo recorre
/// con SQL.
///
/// Los instantes que lee este servicio se entregan en hora local
/// (<see cref="JournalEntry.Timestamp"/>).
/// </remarks>
public sealed class JournalService
{
    private readonly IDb2Connection _connection;
    private readonly IDb2CatalogReader _catalog;
    private readonly IPhysicalFileMetadataService _metadata;
    private readonly ILogger _logger;

    public JournalService(
        IDb2Connection connection,
        IDb2CatalogReader catalog,
        IPhysicalFileMetadataService metadata,
        ILogger? logger = null)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Plan del diario de una tabla: si el objeto está diariado, el journal candidato
    /// y si el usuario puede leerlo.
    /// </summary>
    public async Task<(JournalPlan Plan, PhysicalFileMetadata? Layout)> LoadPlanAsync(
        string library, string file, string? member = null, CancellationToken cancellationToken = default)
    {
        // Only library and file are required; member may be null and is passed through to the plan
        // unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        ArgumentException.ThrowIfNullOrWhiteSpace(file);

        var table = await _catalog.GetTableAsync(library, file, cancellationToken).ConfigureAwait(false);
        if (table is null)
        {
            // An unknown table still gets a plan, built as not journaled, with no journal and no
            // layout, so callers always receive a plan rather than an exception.
            return (JournalPlan.Build(library, file, member, false, null, null, false), null);
        }

        // El indicador de diario se refresca antes de confiar en él.
        await _catalog.LoadStatisticsAsync(table, cancellationToken).ConfigureAwait(false);

        // A layout read failure is only logged. The plan then reports that there are no fields,
        // and the layout is returned as null.
        PhysicalFileMetadata? layout = null;
        try
        {
            layout = await _metadata.ReadAsync(library, file, cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            _logger.LogInformation(ex, "No se pudo leer la disposición de {Biblioteca}/{Archivo}", library, file);
        }

        // IsJournaled is nullable, and an unknown value counts as not journaled.
        var plan = JournalPlan.Build(library, file, member,
            table.IsJournaled == true,
            table.JournalLibrary, table.JournalName,
            layout?.Fields is { Count: > 0 });
        return (plan, layout);
    }

    /// <summary>
    /// Formatos de fecha y separadores de fecha y de hora del sistema; son los mismos con
    /// los que el sistema muestra las entradas del diario.
    /// </summary>
    public async Task<SystemDateSettings> ReadDateSettingsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _connection.QueryAsync(
                JournalSqlBuilder.SystemDateFormatSql(), null, 10, cancellationToken)
                .ConfigureAwait(false);

            // These defaults stay for any system value that is missing or null in the result.
            string format = "*ISO";
            string separator = "-";
            string timeSeparator = ":";
            foreach (var row in result.Rows)
            {
                string? systemValue = row.TryGetString("SYSTEM_VALUE_NAME");
                string? value = row.TryGetString("CURRENT_CHARACTER_VALUE");
                if (value is null || systemValue is null)
                {
                    continue;
                }

                switch (systemValue.Trim().ToUpperInvariant())
                {
                    case "QDATFMT":
                        // The format always starts with exactly one asterisk. For example, "YMD"
                        // and "**YMD" both become "*YMD".
                        format = "*" + value.Trim().TrimStart('*');
                        break;
                    case "QDATSEP":
                        // Separators are kept untrimmed so that a blank separator survives.
                        separator = value;
                        break;
                    case "QTIMSEP":
                        timeSeparator = value;
                        break;
                }
            }
            return new SystemDateSettings(format, separator, timeSeparator);
        }
        catch (Db2Exception ex)
        {
            // Any Db2 failure falls back to the defaults instead of stopping the journal read.
            _logger.LogInformation(ex, "No se pudieron leer QDATFMT/QDATSEP/QTIMSEP");
            return SystemDateSettings.Default;
        }
    }

    /// <summary>
    /// Entradas de un diario ya filtradas.
    /// </summary>
    /// <param name="plan">Plan resuelto por <see cref="LoadPlanAsync"/>.</param>
    /// <param name="layout">
    /// Disposición del archivo; sin ella no se puede partir el área de datos registro a
    /// registro.
    /// </param>
    /// <param name="fields">Campos editables, para formatear (fecha, hora, zoned).</param>
    public async Task<IReadOnlyList<JournalEntry>> ReadAsync(
        JournalPlan plan,
        PhysicalFileMetadata layout,
        IReadOnlyList<EditableField> fields,
        DateTimeOffset? from,
        DateTimeOffset? to,
        string entryTypes = "DL DR",
        int maxRows = 500,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(fields);
        // Unreadable plans are rejected before any command is run on the system.
        if (!plan.CanRead)
        {
            throw new Db2Exception(plan.ProblemMessage ?? Core.Localization.Textos.T("Jrn.NoSePuede"));
        }

        var builder = new JournalSqlBuilder(plan, layout.Fields);
        // The system date settings are read first because the dump command is built with them.
        var dateSettings = await ReadDateSettingsAsync(cancellationToken).ConfigureAwait(false);

        // Removes the intermediate file left by an earlier attempt before the dump writes it
        // again.
        await LimpiarAsync(cancellationToken).ConfigureAwait(false);
        string dsp = builder.DisplayJournalCommand(from, to, entryTypes,
            dateSettings.DateFormat, dateSettings.DateSeparator, dateSettings.TimeSeparator);
        await _connection.ExecuteReadOnlyCommandAsync(dsp, cancellationToken).ConfigureAwait(false);

        var result = await _connection.QueryAsync(builder.SelectSql(maxRows), null, 0, cancellationToken)
            .ConfigureAwait(false);

        var entries = new List<JournalEntry>(result.Rows.Count);
        foreach (var row in result.Rows)
        {
            // Cancellation is checked per row because decoding can take a while on large results.
            cancellationToken.ThrowIfCancellationRequested();
            entries.Add(Decode(row, builder, fields));
        }

        // Uses CancellationToken.None so the intermediate file is still removed if cancellation is
        // requested after decoding.
        await LimpiarAsync(CancellationToken.None).ConfigureAwait(false);
        return entries;
    }

    private static JournalEntry Decode(
        Db2Row row,
        JournalSqlBuilder builder,
        IReadOnlyList<EditableField> fields)
    {
        var decoded = new List<JournalField>(builder.Layout.Count);
        for (int i = 0; i < builder.Layout.Count; i++)
        {
            var layout = builder.Layout[i];
            // Columns are read by position alias, so Layout must keep the order the builder used
            // in its SELECT.
            string alias = JournalSqlBuilder.ColumnAlias(i);
            string? raw = row.TryGetString(alias);
            // Matches by system name or by name, ignoring case. With no match, the value is
            // formatted with the invariant culture.
            var field = fields.FirstOrDefault(f =>
                string.Equals(f.SystemName, layout.Name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(f.Name, layout.Name, StringComparison.OrdinalIgnoreCase));
            decoded.Add(DecodeField(layout, field, raw));
        }

        return new JournalEntry
        {
            Sequence = row.TryGetLong("JOSEQN") ?? 0,
            Timestamp = row.TryGetDateTime("JOTSTP") is { } timestamp
                ? new DateTimeOffset(timestamp, TimeSpan.Zero).ToLocalTime()
                : DateTimeOffset.MinValue,
            RawType = row.TryGetString("JOENTT") ?? "??",
            User = row.TryGetString("JOUSER"),
            Job = row.TryGetString("JOJOB"),
            Rrn = row.TryGetLong("JOCTRR"),
            Member = row.TryGetString("JOMBR"),
            Fields = decoded
        };
    }

    private static JournalField DecodeField(PhysicalFieldMetadata layout, EditableField? field, string? raw)
    {
        if (raw is null)
        {
            return new JournalField(layout.Name, null, null, Core.Localization.Textos.T("Jrn.CampoVacio"));
        }

        // Texto plano: tal como lo guarda el diario, con los blancos de la derecha sin
        // significado (es un campo de archivo físico, de longitud fija).
        if (JournalSqlBuilder.ReadsAsText(layout))
        {
            return new JournalField(layout.Name, raw.TrimEnd(), null, null);
        }

        // Lo demás llega en hexadecimal.
        byte[]? bytes = PackedDecimal.FromHex(raw);
        if (bytes is null)
        {
            return new JournalField(layout.Name, null, raw, Core.Localization.Textos.T("Jrn.HexInvalido"));
        }

        // Only packed (P) and zoned (S) fields are decoded as numbers.
        DecimalCheck? check = layout.DataType.ToUpperInvariant() switch
        {
            "P" => PackedDecimal.ReadPacked(bytes, layout.Decimals),
            "S" => PackedDecimal.ReadZoned(bytes, layout.Decimals),
            _ => null
        };
        if (check is null)
        {
            // Binario y demás formatos de bits: se muestran tal como los guarda el diario.
            return new JournalField(layout.Name, raw, raw, null);
        }
        if (!check.Valid)
        {
            // An invalid decimal has no text, so ToRow skips it.
            return new JournalField(layout.Name, null, raw, check.Problem);
        }

        string text = field is not null
            ? FieldValueFormatter.ToText(field, check.Value)
            : check.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new JournalField(layout.Name, text, raw, null);
    }

    /// <summary>
    /// Entrada convertida a una fila editable, para reinsertarla: la semilla toma los
    /// valores de la entrada, de modo que inserta lo que se leyó. Los campos que la entrada
    /// no trae o no se pudieron decodificar se dejan sin tocar.
    /// </summary>
    public static EditableRow ToRow(JournalEntry entry, IReadOnlyList<EditableField> fields)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(fields);

        // The seed values stay for every column that is skipped below.
        var row = EditableRow.NewRow(fields);
        for (int i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            if (!field.CanInsert)
            {
                continue;
            }
            var jf = entry.Fields.FirstOrDefault(f =>
                string.Equals(f.Name, field.SystemName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(f.Name, field.Name, StringComparison.OrdinalIgnoreCase));
            // A field that was not decoded keeps its seed value.
            if (jf?.Ok != true || jf.Text is null)
            {
                continue;
            }
            // Un binario se muestra con los bytes del diario: un entero se lee de ellos (con su escala);
            // un campo que no es binario no toma el hexadecimal como número.
            string text = jf.Text;
            if (jf.Text == jf.Hex && field.Category != FieldEditCategory.Binary)
            {
                if (field.DataType is not (Db2DataType.SmallInt or Db2DataType.Integer or Db2DataType.BigInt))
                {
                    continue;
                }
                // The bytes are read big-endian as a signed integer, then divided by 10^Scale. For
                // example, "00000190" with scale 2 gives 400 / 100 = 4, and "FFFE" with scale 0
                // gives -2.
                decimal entero = (decimal)new System.Numerics.BigInteger(Convert.FromHexString(text), isBigEndian: true);
                text = (entero / (decimal)Math.Pow(10, field.Scale ?? 0)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            var parsed = FieldValueParser.Parse(field, text, isNull: false);
            // A value that fails to parse leaves the seed value in place.
            if (parsed.Ok)
            {
                row.SetValue(i, parsed.Value);
            }
        }
        return row;
    }

    private async Task LimpiarAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _connection.ExecuteReadOnlyCommandAsync(JournalSqlBuilder.DeleteOutFileCommand(), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Db2Exception)
        {
            // No haber nada que borrar no es un problema.
        }
    }

}
