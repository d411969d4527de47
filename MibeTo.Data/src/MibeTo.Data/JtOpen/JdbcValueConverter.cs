/*
 * Translates between JDBC values and .NET values in both directions. ReadMetadata and ReadSqlTypes
 * read a result set's column descriptions once. ReadRow then uses the cached java.sql.Types codes
 * to pull each row through ReadValue, which picks a typed getter per code and hands DECIMAL, DATE,
 * TIME, TIMESTAMP and LOB columns to helpers that parse the JDBC text into .NET types or fall back
 * to that text. SetParameter goes the other way, binding a .NET value by its runtime type, and the
 * two Map methods translate type codes.
 */
using System.Globalization;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Model;

namespace MibeTo.Data.JtOpen;

/// <summary>
/// Conversión entre los tipos JDBC y el bridge .NET.
/// </summary>
internal static class JdbcValueConverter
{
    /// <summary>Tamaño máximo que se lee de un LOB (16 MiB).</summary>
    private const long MaxLobLength = 16777216L;

    /// <summary>
    /// Builds one metadata entry per column, reporting the .NET type that MapClrType predicts for
    /// the column's JDBC type code.
    /// </summary>
    public static List<Db2ColumnMetadata> ReadMetadata(java.sql.ResultSetMetaData metaData)
    {
        int count = metaData.getColumnCount();
        var columns = new List<Db2ColumnMetadata>(count);

        // JDBC column indexes are 1-based, so the loop runs from 1 to count inclusive.
        for (int i = 1; i <= count; i++)
        {
            int sqlType = metaData.getColumnType(i);
            // IsNullable is true for anything other than columnNoNulls, so columnNullableUnknown
            // also counts as nullable.
            columns.Add(new Db2ColumnMetadata(
                ResolveColumnName(metaData, i),
                metaData.getColumnTypeName(i) ?? "UNKNOWN",
                MapClrType(sqlType),
                Precision: metaData.getPrecision(i),
                Scale: metaData.getScale(i),
                IsNullable: metaData.isNullable(i) != java.sql.ResultSetMetaData.columnNoNulls));
        }

        return columns;
    }

    /// <summary>
    /// Nombre a mostrar en la cuadrícula. Primero el nombre real
    /// (<c>getColumnName</c>); si está vacío cae a la etiqueta
    /// (<c>getColumnLabel</c>) y, en último término, a un nombre posicional
    /// para que CADA columna tenga siempre un nombre válido.
    /// </summary>
    private static string ResolveColumnName(java.sql.ResultSetMetaData metaData, int index)
    {
        // Whitespace-only names are trimmed to empty and so fall through to the next choice.
        string? name = metaData.getColumnName(index)?.Trim();
        if (!string.IsNullOrEmpty(name))
            return name;

        string? label = metaData.getColumnLabel(index)?.Trim();
        if (!string.IsNullOrEmpty(label))
            return label;

        // For example, an unnamed and unlabeled third column becomes "COL3".
        return $"COL{index}";
    }

    /// <summary>
    /// Returns the type codes in a 0-based array where slot i holds column i + 1, which is the
    /// layout ReadRow expects for its sqlTypes argument.
    /// </summary>
    public static int[] ReadSqlTypes(java.sql.ResultSetMetaData metaData)
    {
        int count = metaData.getColumnCount();
        var types = new int[count];
        for (int i = 0; i < count; i++)
            types[i] = metaData.getColumnType(i + 1);
        return types;
    }

    /// <summary>
    /// sqlTypes must hold at least columnCount entries, in the order produced by ReadSqlTypes; slot
    /// i is read as JDBC column i + 1.
    /// </summary>
    public static object?[] ReadRow(java.sql.ResultSet resultSet, int columnCount, int[] sqlTypes)
    {
        var values = new object?[columnCount];
        for (int i = 0; i < columnCount; i++)
            values[i] = ReadValue(resultSet, i + 1, sqlTypes[i]);
        return values;
    }

    public static object? ReadValue(java.sql.ResultSet rs, int index, int sqlType)
    {
        // Primitive getters such as getInt or getShort return 0 or false for SQL NULL, so the
        // value is taken first and the null check comes afterwards. TINYINT and SMALLINT are
        // widened to int to match MapClrType, and unlisted codes are read as text.
        object? value = sqlType switch
        {
            java.sql.Types.CHAR or
            java.sql.Types.NCHAR or
            java.sql.Types.VARCHAR or
            java.sql.Types.NVARCHAR or
            java.sql.Types.LONGVARCHAR or
            java.sql.Types.LONGNVARCHAR or
            java.sql.Types.SQLXML => rs.getString(index),
            java.sql.Types.NUMERIC or
            java.sql.Types.DECIMAL => ReadDecimal(rs, index),
            java.sql.Types.TINYINT or
            java.sql.Types.SMALLINT => (int)rs.getShort(index),
            java.sql.Types.INTEGER => rs.getInt(index),
            java.sql.Types.BIGINT => rs.getLong(index),
            java.sql.Types.REAL => rs.getFloat(index),
            java.sql.Types.FLOAT or
            java.sql.Types.DOUBLE => rs.getDouble(index),
            java.sql.Types.BIT or
            java.sql.Types.BOOLEAN => rs.getBoolean(index),
            java.sql.Types.DATE => ReadDate(rs, index),
            java.sql.Types.TIME => ReadTime(rs, index),
            java.sql.Types.TIMESTAMP => ReadTimestamp(rs, index),
            java.sql.Types.BINARY or
            java.sql.Types.LONGVARBINARY or
            java.sql.Types.VARBINARY => rs.getBytes(index),
            java.sql.Types.CLOB or
            java.sql.Types.NCLOB => ReadClob(rs, index),
            java.sql.Types.BLOB => ReadBlob(rs, index),
            _ => rs.getString(index),
        };

        // wasNull refers to the most recent getter call on the result set, so it must run right
        // after the switch, before any other column is read.
        return rs.wasNull() ? null : value;
    }

    private static object? ReadDecimal(java.sql.ResultSet rs, int index)
    {
        // The decimal goes through its string form so that values outside the range or precision
        // of System.Decimal are still returned, as their JDBC text.
        java.math.BigDecimal? bd = rs.getBigDecimal(index);
        if (bd is null)
            return null;

        string text = bd.toString();
        return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value)
            ? value
            : text;
    }

    private static object? ReadDate(java.sql.ResultSet rs, int index)
    {
        java.sql.Date? date = rs.getDate(index);
        if (date is null)
            return null;

        string text = date.toString();
        // Accepts only the exact yyyy-MM-dd text; anything else is returned as the raw string, so
        // the value can be a string even where MapClrType reports DateOnly.
        return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateTime value)
            ? DateOnly.FromDateTime(value)
            : text;
    }

    private static object? ReadTime(java.sql.ResultSet rs, int index)
    {
        java.sql.Time? time = rs.getTime(index);
        if (time is null)
            return null;

        string text = time.toString();
        // hh accepts hours 0 to 23 and the pattern takes no fraction, so any text outside that
        // shape stays a string.
        return TimeSpan.TryParseExact(text, @"hh\:mm\:ss", CultureInfo.InvariantCulture, out TimeSpan value)
            ? TimeOnly.FromTimeSpan(value)
            : text;
    }

    private static object? ReadTimestamp(java.sql.ResultSet rs, int index)
    {
        java.sql.Timestamp? ts = rs.getTimestamp(index);
        if (ts is null)
            return null;

        // El texto de JDBC tiene hasta 9 decimales; .NET conserva 7.
        string text = ts.toString();
        // Trims the fraction to 7 digits, the finest resolution DateTime stores: a 9-digit
        // fraction ".123456789" has 9 digits after the dot, which exceeds 7, so Substring(0, dot +
        // 8) keeps ".1234567".
        int dot = text.IndexOf('.', StringComparison.Ordinal);
        if (dot >= 0 && text.Length - dot - 1 > 7)
            text = text.Substring(0, dot + 8);
        // If parsing fails, the untrimmed original text is returned, not the shortened copy.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value)
            ? value
            : ts.toString();
    }

    /// <summary>LOB de caracteres, hasta <see cref="MaxLobLength"/> caracteres.</summary>
    /// <remarks>
    /// <c>length()</c> y <c>getSubString</c> trabajan con <c>long</c>; la
    /// longitud se acota antes de convertirla a <c>int</c>.
    /// </remarks>
    private static object? ReadClob(java.sql.ResultSet rs, int index)
    {
        java.sql.Clob? clob = rs.getClob(index);
        if (clob is null)
            return null;

        // The cap is applied while the value is still a long, so the int cast cannot overflow.
        // Longer CLOBs are silently cut to their first 16,777,216 characters.
        int length = (int)System.Math.Min(clob.length(), MaxLobLength);
        // getSubString counts from 1, the first character, and the empty case skips the driver
        // call.
        return length == 0 ? string.Empty : clob.getSubString(1L, length);
    }

    /// <summary>LOB binario, hasta <see cref="MaxLobLength"/> bytes.</summary>
    private static object? ReadBlob(java.sql.ResultSet rs, int index)
    {
        java.sql.Blob? blob = rs.getBlob(index);
        if (blob is null)
            return null;

        // Same cap and 1-based position as ReadClob, counted in bytes; an empty BLOB becomes an
        // empty array.
        int length = (int)System.Math.Min(blob.length(), MaxLobLength);
        return length == 0 ? System.Array.Empty<byte>() : blob.getBytes(1L, length);
    }

    /// <summary>
    /// Enlace con inferencia sobre el valor.
    /// </summary>
    public static void SetParameter(java.sql.PreparedStatement statement, int index, object? value)
    {
        // The order of the cases matters: null and DBNull come first, and every type not listed
        // falls to the string binding at the end.
        switch (value)
        {
            // The null is bound with the VARCHAR type code whatever the target column's type is.
            case null:
            case DBNull:
                statement.setNull(index, java.sql.Types.VARCHAR);
                break;
            case string s:
                statement.setString(index, s);
                break;
            case bool b:
                statement.setBoolean(index, b);
                break;
            // All of these fit in 32 bits, so the conversion cannot overflow.
            case byte or sbyte or short or ushort or int:
                statement.setInt(index, System.Convert.ToInt32(value, CultureInfo.InvariantCulture));
                break;
            // A ulong above Int64.MaxValue makes Convert.ToInt64 throw OverflowException.
            case uint or long or ulong:
                statement.setLong(index, System.Convert.ToInt64(value, CultureInfo.InvariantCulture));
                break;
            case float f:
                statement.setFloat(index, f);
                break;
            case double d:
                statement.setDouble(index, d);
                break;
            case decimal m:
                // Passing through the invariant string keeps scale and avoids binary rounding; for
                // example, 1234.50m becomes BigDecimal "1234.50".
                statement.setBigDecimal(index, new java.math.BigDecimal(m.ToString(CultureInfo.InvariantCulture)));
                break;
            case DateOnly date:
                statement.setDate(index, java.sql.Date.valueOf(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                break;
            case TimeOnly time:
                statement.setTime(index, java.sql.Time.valueOf(time.ToString("HH:mm:ss", CultureInfo.InvariantCulture)));
                break;
            case DateTime dt:
                // Timestamp.valueOf accepts up to 9 fraction digits, so all 7 ticks digits pass
                // through. DateTime.Kind is ignored, so the wall-clock value is sent as it is.
                statement.setTimestamp(index, java.sql.Timestamp.valueOf(dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture)));
                break;
            case DateTimeOffset dto:
                // The offset is dropped after converting to the process's local time zone, so the
                // server receives local wall-clock time.
                statement.setTimestamp(index, java.sql.Timestamp.valueOf(dto.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture)));
                break;
            case byte[] bytes:
                statement.setBytes(index, bytes);
                break;
            case Guid guid:
                statement.setString(index, guid.ToString());
                break;
            default:
                // The fallback uses invariant culture, so, for example, enums bind by name and
                // culture-sensitive types are formatted without local separators.
                statement.setString(index, System.Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
        }
    }

    /// <summary>
    /// Codes not listed, including CLOB, NCLOB and the character types, map to string, matching
    /// what ReadValue returns for them.
    /// </summary>
    public static Type MapClrType(int sqlType) => sqlType switch
    {
        java.sql.Types.SMALLINT or java.sql.Types.INTEGER or java.sql.Types.TINYINT => typeof(int),
        java.sql.Types.BIGINT => typeof(long),
        java.sql.Types.DECIMAL or java.sql.Types.NUMERIC => typeof(decimal),
        java.sql.Types.REAL => typeof(float),
        java.sql.Types.FLOAT or java.sql.Types.DOUBLE => typeof(double),
        java.sql.Types.BIT or java.sql.Types.BOOLEAN => typeof(bool),
        java.sql.Types.DATE => typeof(DateOnly),
        java.sql.Types.TIME => typeof(TimeOnly),
        java.sql.Types.TIMESTAMP => typeof(DateTime),
        java.sql.Types.BINARY or java.sql.Types.VARBINARY or java.sql.Types.LONGVARBINARY or java.sql.Types.BLOB => typeof(byte[]),
        _ => typeof(string),
    };

    /// <summary>
    /// NUMERIC is sent as DECIMAL and Float as DOUBLE, and any Db2DataType not listed is bound as
    /// VARCHAR.
    /// </summary>
    public static int MapJdbcType(Db2DataType type) => type switch
    {
        Db2DataType.SmallInt => java.sql.Types.SMALLINT,
        Db2DataType.Integer => java.sql.Types.INTEGER,
        Db2DataType.BigInt => java.sql.Types.BIGINT,
        Db2DataType.Decimal or Db2DataType.Numeric => java.sql.Types.DECIMAL,
        Db2DataType.Real => java.sql.Types.REAL,
        Db2DataType.Float => java.sql.Types.DOUBLE,
        Db2DataType.Date => java.sql.Types.DATE,
        Db2DataType.Time => java.sql.Types.TIME,
        Db2DataType.Timestamp => java.sql.Types.TIMESTAMP,
        Db2DataType.Binary => java.sql.Types.BINARY,
        Db2DataType.VarBinary => java.sql.Types.VARBINARY,
        Db2DataType.Clob => java.sql.Types.CLOB,
        Db2DataType.Blob => java.sql.Types.BLOB,
        Db2DataType.Boolean => java.sql.Types.BOOLEAN,
        Db2DataType.Char => java.sql.Types.CHAR,
        _ => java.sql.Types.VARCHAR,
    };
}
