using System.Globalization;
using System.Text;
using MibeTo.Core.Localization;
using MibeTo.Core.Model;
using MibeTo.Core.Naming;
using MibeTo.DataEditor.Model;

namespace MibeTo.DataEditor.Diagnostics;

/// <summary>Constructores de SQL del diagnóstico. Puros, sin base de datos.</summary>
public static class DiagnosticsSql
{
    /// <summary>Alias de la columna RRN en los volcados y SCAN.</summary>
    public const string RrnColumn = "ODBRRN";

    /// <summary>Alias de la columna hex del campo <paramref name="index"/>.</summary>
    public static string ColumnAlias(int index)
        => "ODBD" + index.ToString("000", CultureInfo.InvariantCulture);

    /// <summary>True si el campo es packed o zoned.</summary>
    public static bool IsPackedOrZoned(EditableField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        return field.DataType is Db2DataType.Packed or Db2DataType.Zoned;
    }

    /// <summary>
    /// SCAN con HEX de cada campo numérico, para decodificar los valores desde SQL.
    /// </summary>
    public static string ScanSql(
        string library, string file, IReadOnlyList<EditableField> fields, long offset, int fetch)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        ArgumentNullException.ThrowIfNull(fields);

        // A query with no numeric columns would return only RRNs, so a table without packed or
        // zoned fields is rejected here.
        bool any = fields.Where(IsPackedOrZoned).Any();
        if (!any)
        {
            throw new InvalidOperationException(Textos.T("Dia.SinNumericos", library + "/" + file));
        }

        var sb = new StringBuilder("SELECT RRN(a) AS ").Append(RrnColumn);
        for (int i = 0; i < fields.Count; i++)
        {
            if (!IsPackedOrZoned(fields[i]))
            {
                continue;
            }
            // The alias takes the field's index in the full list, not its position among the
            // selected columns, so aliases can skip numbers. CheckRow looks up hexByField by that
            // same index. For example, with fields 0 text, 1 packed and 2 zoned, the query returns
            // ODBD001 and ODBD002.
            sb.Append(", HEX(a.").Append(Db2Identifier.Quote(fields[i].Name))
              .Append(") AS ").Append(ColumnAlias(i));
        }
        // Ordering by RRN keeps OFFSET paging stable across calls, so offset 200 with fetch 100
        // always covers the same rows.
        sb.Append(" FROM ").Append(Db2Identifier.QualifyAndQuote(library, file)).Append(" a")
          .Append(" ORDER BY RRN(a)")
          .Append(" OFFSET ").Append(offset.ToString(CultureInfo.InvariantCulture))
          .Append(" ROWS FETCH FIRST ").Append(fetch.ToString(CultureInfo.InvariantCulture))
          .Append(" ROWS ONLY FOR READ ONLY WITH NC");
        return sb.ToString();
    }

    /// <summary>Decodifica cada campo numérico de la fila y reporta los inválidos.</summary>
    public static IReadOnlyList<DecimalError> CheckRow(
        IReadOnlyList<EditableField> fields, long rrn, IReadOnlyDictionary<int, string> hexByField)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(hexByField);

        var errors = new List<DecimalError>();
        for (int i = 0; i < fields.Count; i++)
        {
            // A missing key or an SQL NULL is skipped and never reported as an error.
            if (!IsPackedOrZoned(fields[i]) || !hexByField.TryGetValue(i, out var hex) || hex is null)
            {
                continue;
            }
            // Hex text that cannot be parsed comes back as null and is reported as invalid hex.
            byte[]? bytes = PackedDecimal.FromHex(hex);
            if (bytes is null)
            {
                errors.Add(new DecimalError(rrn, fields[i].Name, hex, Textos.T("Dia.HexInvalido")));
                continue;
            }
            // A field with no scale is decoded with scale 0.
            var check = fields[i].DataType == Db2DataType.Packed
                ? PackedDecimal.ReadPacked(bytes, fields[i].Scale ?? 0)
                : PackedDecimal.ReadZoned(bytes, fields[i].Scale ?? 0);
            if (!check.Valid)
            {
                errors.Add(new DecimalError(rrn, fields[i].Name, hex, check.Problem ?? Textos.T("Dia.HexInvalido")));
            }
        }
        return errors;
    }

    /// <summary>
    /// El UPDATE que pone a 0 un campo con bytes inválidos. Usa RRN(a) = ? para identificar la fila.
    /// </summary>
    public static string FixSql(string library, string file, string field)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        ArgumentException.ThrowIfNullOrWhiteSpace(field);
        return $"UPDATE {Db2Identifier.QualifyAndQuote(library, file)} a " +
               $"SET {Db2Identifier.Quote(field)} = 0 WHERE RRN(a) = ?";
    }

    /// <summary>El volcado: RRN + HEX de los campos legibles, de la fila dada.</summary>
    public static string DumpSql(
        string library, string file, IReadOnlyList<EditableField> fields, RowIdentity identity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(identity);

        var sb = new StringBuilder("SELECT RRN(a) AS ").Append(RrnColumn);
        for (int i = 0; i < fields.Count; i++)
        {
            if (!fields[i].CanReadInline)
            {
                continue;
            }
            sb.Append(", HEX(a.").Append(Db2Identifier.Quote(fields[i].Name))
              .Append(") AS ").Append(ColumnAlias(i));
        }
        sb.Append(" FROM ").Append(Db2Identifier.QualifyAndQuote(library, file)).Append(" a WHERE ");
        // With a key instead of RRN, there is one placeholder per column, in the order of
        // identity.Columns. The caller must bind the values in that order.
        sb.Append(identity.UsesRrn
            ? "RRN(a) = ?"
            : string.Join(" AND ", identity.Columns.Select(c => "a." + Db2Identifier.Quote(c) + " = ?")));
        return sb.Append(" FOR READ ONLY WITH NC").ToString();
    }

    /// <summary>
    /// Texto del catálogo y de los headings de pantalla de todos los campos que casan con un
    /// patrón (% y _ por LIKE).
    /// </summary>
    public static string FieldSearchSql()
    {
        // All three LIKE parameters take the same pattern. The column side is upper-cased, so only
        // an upper-case pattern can match. COALESCE turns a null text or heading into a plain
        // non-match.
        return "SELECT TABLE_NAME, SYSTEM_TABLE_NAME, COLUMN_NAME, SYSTEM_COLUMN_NAME,\n" +
               "       COLUMN_TEXT, COLUMN_HEADING, DATA_TYPE, LENGTH, NUMERIC_SCALE\n" +
               "  FROM QSYS2.SYSCOLUMNS\n" +
               " WHERE TABLE_SCHEMA = ?\n" +
               "   AND (UPPER(COLUMN_NAME) LIKE ?\n" +
               "        OR UPPER(COALESCE(COLUMN_TEXT, '')) LIKE ?\n" +
               "        OR UPPER(COALESCE(COLUMN_HEADING, '')) LIKE ?)\n" +
               " ORDER BY TABLE_NAME, ORDINAL_POSITION";
    }

    /// <summary>
    /// La sentencia LABEL ON COLUMN. El valor va como literal: el LABEL no acepta parámetros,
    /// con lo que el quoting del valor es la única defensa.
    /// </summary>
    public static string LabelSql(string library, string table, string column, string value, bool heading)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        ArgumentException.ThrowIfNullOrWhiteSpace(column);
        ArgumentNullException.ThrowIfNull(value);

        string qTable = Db2Identifier.QualifyAndQuote(library, table);
        string qColumn = Db2Identifier.Quote(column);
        string literal = Db2Identifier.QuoteLiteral(value);
        // IS sets the column heading and TEXT IS sets the column text.
        string clause = heading ? "IS" : "TEXT IS";
        return $"LABEL ON COLUMN {qTable} ({qColumn} {clause} {literal})";
    }
}
