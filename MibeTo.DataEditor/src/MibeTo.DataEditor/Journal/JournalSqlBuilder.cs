using System.Globalization;
using System.Text;
using MibeTo.Core.Model;
using MibeTo.DataEditor.Validation;

namespace MibeTo.DataEditor.Journal;

/// <summary>
/// El mandato que vuelca el diario de un archivo a un outfile de QTEMP (<c>DSPJRN</c>) y la
/// consulta que lo recorre, cortando cada campo de la imagen del registro (<c>JOESD</c>) por
/// su posición y longitud en el buffer. Puro, sin base de datos.
/// </summary>
public sealed class JournalSqlBuilder
{
    /// <summary>El outfile de QTEMP donde DSPJRN deja las entradas.</summary>
    public const string OutFile = "ODBJRN";

    private readonly JournalPlan _plan;

    public JournalSqlBuilder(JournalPlan plan, IReadOnlyList<PhysicalFieldMetadata> fields)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(fields);
        // A builder only exists for a readable plan. The plan's own message explains the refusal.
        if (!plan.CanRead)
        {
            throw new InvalidOperationException(plan.ProblemMessage);
        }

        _plan = plan;
        // Fields with no known position or length are dropped. Sorted by buffer position; the
        // index here is the ColumnAlias index in SelectSql.
        Layout = [.. fields.Where(f => f.BufferPosition > 0 && f.ByteLength > 0).OrderBy(f => f.BufferPosition)];
    }

    /// <summary>Los campos que se cortan de la imagen, en el orden de las columnas <see cref="ColumnAlias"/>.</summary>
    public IReadOnlyList<PhysicalFieldMetadata> Layout { get; }

    /// <summary>Alias de la columna del campo <paramref name="index"/> de <see cref="Layout"/>.</summary>
    public static string ColumnAlias(int index)
        => "ODBJ" + index.ToString("000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Si el campo se lee como texto: carácter con CCSID, fecha, hora y marca de tiempo, que en el
    /// buffer ya están como caracteres. Lo demás (empacado, zoneado, binario…) llega en hexadecimal.
    /// </summary>
    public static bool ReadsAsText(PhysicalFieldMetadata field)
    {
        ArgumentNullException.ThrowIfNull(field);
        // Character data with the binary CCSID is read as hex, like packed and zoned fields.
        return field.DataType.Trim().ToUpperInvariant() switch
        {
            "A" => field.Ccsid != CcsidByteCounter.Binary,
            "L" or "T" or "Z" => true,
            _ => false,
        };
    }

    /// <summary>Formato de fecha y separadores del sistema, con los que DSPJRN lee FROMTIME y TOTIME.</summary>
    public static string SystemDateFormatSql()
        => "SELECT SYSTEM_VALUE_NAME, CURRENT_CHARACTER_VALUE FROM QSYS2.SYSTEM_VALUE_INFO " +
           "WHERE SYSTEM_VALUE_NAME IN ('QDATFMT', 'QDATSEP', 'QTIMSEP')";

    /// <summary>Borra el outfile de QTEMP.</summary>
    public static string DeleteOutFileCommand() => $"DLTF FILE(QTEMP/{OutFile})";

    /// <summary>
    /// El DSPJRN de las entradas de registro del archivo al outfile. Las horas se escriben con el
    /// formato y los separadores de fecha y hora del sistema, que es como DSPJRN las lee.
    /// </summary>
    public string DisplayJournalCommand(
        DateTimeOffset? from,
        DateTimeOffset? to,
        string entryTypes,
        string dateFormat,
        string dateSeparator,
        string timeSeparator)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entryTypes);

        // A null member becomes *FIRST. RCVRNG(*CURCHAIN) reads across the current chain of
        // receivers.
        var sb = new StringBuilder("DSPJRN JRN(").Append(_plan.QualifiedJournal).Append(')')
            .Append(" FILE((").Append(_plan.QualifiedName).Append(' ').Append(_plan.Member ?? "*FIRST").Append("))")
            .Append(" RCVRNG(*CURCHAIN)");

        if (from is { } desde)
        {
            sb.Append(" FROMTIME(").Append(Instante(desde, dateFormat, dateSeparator, timeSeparator)).Append(')');
        }

        if (to is { } hasta)
        {
            sb.Append(" TOTIME(").Append(Instante(hasta, dateFormat, dateSeparator, timeSeparator)).Append(')');
        }

        // JRNCDE((R)) keeps only record entries. OUTFILE always writes to the same QTEMP file, so
        // DeleteOutFileCommand clears it between runs.
        sb.Append(" JRNCDE((R)) ENTTYP(").Append(entryTypes.Trim().ToUpperInvariant()).Append(')')
          .Append(" OUTPUT(*OUTFILE) OUTFILFMT(*TYPE5) OUTFILE(QTEMP/").Append(OutFile).Append(')')
          .Append(" ENTDTALEN(*CALC)");
        return sb.ToString();
    }

    /// <summary>
    /// Las entradas del outfile, las más recientes primero, con un campo por columna: texto para
    /// los que <see cref="ReadsAsText"/>, hexadecimal para los demás.
    /// </summary>
    public string SelectSql(int maxRows)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxRows);

        var sb = new StringBuilder("SELECT JOSEQN, JOTSTP, JOENTT, JOUSER, JOJOB, JOCTRR, JOMBR");
        for (var i = 0; i < Layout.Count; i++)
        {
            var field = Layout[i];
            var position = field.BufferPosition.ToString(CultureInfo.InvariantCulture);
            // Example: a VARCHAR with Length 10, ByteLength 12 and BufferPosition 5 reads its
            // length from bytes 5–6 and its data from byte 7.
            var length = field.ByteLength.ToString(CultureInfo.InvariantCulture);
            // Un VARCHAR (ByteLength = Length + 2) lleva delante 2 bytes con la longitud del valor: se
            // corta detrás de ellos, tantos bytes como digan.
            var slice = ReadsAsText(field) && field.ByteLength == field.Length + 2
                ? $"SUBSTR(JOESD, {field.BufferPosition + 2}, INTERPRET(SUBSTR(JOESD, {position}, 2) AS SMALLINT))"
                : $"SUBSTR(JOESD, {position}, {length})";

            sb.Append(", ");
            // Non-text fields come back as hex, two characters per byte.
            if (!ReadsAsText(field))
            {
                sb.Append("HEX(").Append(slice).Append(')');
            }
            else
            {
                // JOESD no lleva CCSID (65535): se etiqueta con el del campo para que se convierta.
                sb.Append("CAST(").Append(slice).Append(" AS CHAR(").Append(length).Append(')');
                if (field.Ccsid is { } ccsid)
                {
                    sb.Append(" CCSID ").Append(ccsid.ToString(CultureInfo.InvariantCulture));
                }

                sb.Append(')');
            }

            // Alias i matches Layout[i], which is how callers pair columns with fields.
            sb.Append(" AS ").Append(ColumnAlias(i));
        }

        // Newest entries first; maxRows, which must be positive, caps the rows.
        sb.Append(" FROM QTEMP.").Append(OutFile)
          .Append(" ORDER BY JOSEQN DESC FETCH FIRST ").Append(maxRows.ToString(CultureInfo.InvariantCulture))
          .Append(" ROWS ONLY");
        return sb.ToString();
    }

    /// <summary>
    /// <c>'fecha' 'hora'</c> en el formato del sistema. Se escribe en UTC, el mismo criterio con
    /// el que se lee JOTSTP, para que un instante leído del diario sirva de límite tal cual.
    /// </summary>
    private static string Instante(DateTimeOffset value, string dateFormat, string dateSeparator, string timeSeparator)
    {
        // Example: 10:30 at +02:00 is written as 08:30.
        var t = value.UtcDateTime;
        // An empty or unrecognized format, *ISO for one, falls back to a four-digit year, month,
        // day.
        var patron = (dateFormat ?? string.Empty).Trim().TrimStart('*').ToUpperInvariant() switch
        {
            "YMD" => "yy|MM|dd",
            "MDY" => "MM|dd|yy",
            "DMY" => "dd|MM|yy",
            "JUL" => "yy|ddd",
            _ => "yyyy|MM|dd",
        };

        string fecha;
        if (patron == "yy|ddd")
        {
            // Julian format is a two-digit year and a three-digit day of the year; the 45th day
            // gives "045".
            fecha = t.ToString("yy", CultureInfo.InvariantCulture) + dateSeparator +
                    t.DayOfYear.ToString("000", CultureInfo.InvariantCulture);
        }
        else
        {
            fecha = string.Join(dateSeparator ?? string.Empty,
                patron.Split('|').Select(p => t.ToString(p, CultureInfo.InvariantCulture)));
        }

        // Hours use the 24-hour clock, joined by the system time separator.
        var hora = string.Join(timeSeparator ?? string.Empty,
            t.ToString("HH", CultureInfo.InvariantCulture),
            t.ToString("mm", CultureInfo.InvariantCulture),
            t.ToString("ss", CultureInfo.InvariantCulture));
        // Date and time go out as two separately quoted values.
        return "'" + fecha + "' '" + hora + "'";
    }
}
