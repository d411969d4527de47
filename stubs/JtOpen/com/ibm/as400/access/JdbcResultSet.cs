// Stand-in for the JTOpen driver's result sets, their metadata and LOB locators over
// Npgsql: the column types of the IBM i stand-in (PostgreSQL) reported as Db2 for i
// reports them (JDBC type codes and Db2 type names; names in upper case), and the values
// read through JDBC's typed getters.
using System.Globalization;
using System.Text;
using Npgsql;
using Npgsql.Schema;

namespace com.ibm.as400.access;

/// <summary>A column as Db2 describes it.</summary>
internal sealed record JdbcColumn(string Name, int JdbcType, string TypeName, int Precision, int Scale, int Nullable, uint TypeOid);

internal sealed class JdbcResultSet : java.sql.ResultSet
{
    private readonly JdbcConnection _connection;
    private NpgsqlDataReader? _reader;
    private readonly JdbcColumn[] _columns;
    private Queue<object?[]>? _buffered;
    private object?[]? _current;
    private bool _wasNull;
    private bool _closed;

    public JdbcResultSet(JdbcConnection connection, NpgsqlDataReader reader)
    {
        _connection = connection;
        _reader = reader;
        _columns = JdbcValues.Describe(reader);
        connection.Opened(this);
    }

    public java.sql.ResultSetMetaData getMetaData() => new JdbcResultSetMetaData(_columns);

    public bool next()
    {
        lock (_connection.Sync)
        {
            if (_closed)
                throw new java.sql.SQLException("[SQL0501] The cursor is not open.", "24501", -501);

            if (_buffered is not null)
            {
                _current = _buffered.Count > 0 ? _buffered.Dequeue() : null;
                return _current is not null;
            }

            NpgsqlDataReader reader = _reader!;
            try
            {
                if (reader.Read())
                {
                    _current = JdbcValues.ReadRow(reader, _columns);
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                _reader = null;
                _buffered = new Queue<object?[]>();
                _connection.Finished(reader, this, failed: true);
                throw Db2SqlErrors.FromStatement(ex);
            }

            _current = null;
            _reader = null;
            _buffered = new Queue<object?[]>();
            _connection.Finished(reader, this, failed: false);
            return false;
        }
    }

    /// <summary>Reads the remaining rows into memory and lets the connection go on to another statement.</summary>
    internal void Detach()
    {
        NpgsqlDataReader? reader = _reader;
        if (reader is null)
            return;
        _reader = null;
        _buffered = new Queue<object?[]>();
        try
        {
            while (reader.Read())
                _buffered.Enqueue(JdbcValues.ReadRow(reader, _columns));
        }
        catch (System.Exception)
        {
            _connection.Finished(reader, this, failed: true);
            return;
        }
        _connection.Finished(reader, this, failed: false);
    }

    public void close()
    {
        lock (_connection.Sync)
        {
            if (_closed)
                return;
            _closed = true;
            NpgsqlDataReader? reader = _reader;
            _reader = null;
            _buffered = null;
            if (reader is not null)
                _connection.Finished(reader, this, failed: false);
        }
    }

    /// <summary>
    /// The row is read without checking whether the result set is closed, so after close() the
    /// getters still return the last row's values, where a JDBC result set throws SQLException once
    /// closed.
    /// </summary>
    private object? Value(int columnIndex)
    {
        if (_current is null)
            throw new java.sql.SQLException("[SQL0000] The cursor is not positioned on a row.", "24000", -99999);
        if (columnIndex < 1 || columnIndex > _current.Length)
            throw new java.sql.SQLException($"[SQL0000] Column index {columnIndex} is not valid.", "07009", -99999);
        object? value = _current[columnIndex - 1];
        _wasNull = value is null;
        return value;
    }

    public bool wasNull() => _wasNull;

    public string? getString(int columnIndex) => JdbcValues.AsString(Value(columnIndex));
    public java.math.BigDecimal? getBigDecimal(int columnIndex) => JdbcValues.AsBigDecimal(Value(columnIndex));
    public short getShort(int columnIndex) => JdbcValues.AsNumber(Value(columnIndex), Convert.ToInt16);
    public int getInt(int columnIndex) => JdbcValues.AsNumber(Value(columnIndex), Convert.ToInt32);
    public long getLong(int columnIndex) => JdbcValues.AsNumber(Value(columnIndex), Convert.ToInt64);
    public float getFloat(int columnIndex) => JdbcValues.AsNumber(Value(columnIndex), Convert.ToSingle);
    public double getDouble(int columnIndex) => JdbcValues.AsNumber(Value(columnIndex), Convert.ToDouble);
    public bool getBoolean(int columnIndex) => JdbcValues.AsBoolean(Value(columnIndex));
    public java.sql.Date? getDate(int columnIndex) => JdbcValues.AsDate(Value(columnIndex));
    public java.sql.Time? getTime(int columnIndex) => JdbcValues.AsTime(Value(columnIndex));
    public java.sql.Timestamp? getTimestamp(int columnIndex) => JdbcValues.AsTimestamp(Value(columnIndex));
    public byte[]? getBytes(int columnIndex) => JdbcValues.AsBytes(Value(columnIndex));

    public java.sql.Clob? getClob(int columnIndex)
        => JdbcValues.AsString(Value(columnIndex)) is { } text ? new JdbcLob(text) : null;

    public java.sql.Blob? getBlob(int columnIndex)
        => JdbcValues.AsBytes(Value(columnIndex)) is { } bytes ? new JdbcLob(bytes) : null;
}

internal sealed class JdbcResultSetMetaData(JdbcColumn[] columns) : java.sql.ResultSetMetaData
{
    private JdbcColumn Column(int column)
        => column >= 1 && column <= columns.Length
            ? columns[column - 1]
            : throw new java.sql.SQLException($"[SQL0000] Column index {column} is not valid.", "07009", -99999);

    public int getColumnCount() => columns.Length;
    public int getColumnType(int column) => Column(column).JdbcType;
    public string? getColumnTypeName(int column) => Column(column).TypeName;
    public string? getColumnName(int column) => Column(column).Name;
    public string? getColumnLabel(int column) => Column(column).Name;
    public int getPrecision(int column) => Column(column).Precision;
    public int getScale(int column) => Column(column).Scale;
    public int isNullable(int column) => Column(column).Nullable;
}

/// <summary>A CLOB or BLOB value, read whole.</summary>
internal sealed class JdbcLob : java.sql.Clob, java.sql.Blob
{
    private readonly string? _text;
    private readonly byte[]? _bytes;

    public JdbcLob(string text) => _text = text;
    public JdbcLob(byte[] bytes) => _bytes = bytes;

    public long length() => _text?.Length ?? _bytes!.Length;

    /// <summary>
    /// A pos below 1 is clamped to the first character here, where JDBC's Clob.getSubString throws
    /// SQLException. A negative length raises ArgumentOutOfRangeException from Substring rather
    /// than the SQLException JDBC specifies.
    /// </summary>
    public string getSubString(long pos, int length)
    {
        string text = _text ?? Encoding.UTF8.GetString(_bytes!);
        int start = (int)Math.Clamp(pos - 1, 0, text.Length);
        return text.Substring(start, Math.Min(length, text.Length - start));
    }

    /// <summary>
    /// A pos below 1 is clamped to the first byte here, where JDBC's Blob.getBytes throws
    /// SQLException. A negative length fails in AsSpan with ArgumentOutOfRangeException, not
    /// SQLException.
    /// </summary>
    public byte[] getBytes(long pos, int length)
    {
        byte[] bytes = _bytes ?? Encoding.UTF8.GetBytes(_text!);
        int start = (int)Math.Clamp(pos - 1, 0, bytes.Length);
        return bytes.AsSpan(start, Math.Min(length, bytes.Length - start)).ToArray();
    }
}

/// <summary>Types and values of the stand-in's columns as the driver gives them.</summary>
internal static class JdbcValues
{
    public static JdbcColumn[] Describe(NpgsqlDataReader reader)
    {
        var schema = reader.GetColumnSchema();
        var columns = new JdbcColumn[schema.Count];
        for (int i = 0; i < schema.Count; i++)
            columns[i] = Describe(schema[i]);
        return columns;
    }

    private static JdbcColumn Describe(NpgsqlDbColumn column)
    {
        bool tableColumn = column.TableOID != 0;
        (int type, string name, int precision) = column.TypeOID switch
        {
            21 => (java.sql.Types.SMALLINT, "SMALLINT", 5),
            23 => (java.sql.Types.INTEGER, "INTEGER", 10),
            20 => (java.sql.Types.BIGINT, "BIGINT", 19),
            1700 => (java.sql.Types.DECIMAL, "DECIMAL", column.NumericPrecision ?? 31),
            700 => (java.sql.Types.REAL, "REAL", 24),
            701 => (java.sql.Types.DOUBLE, "DOUBLE", 53),
            16 => (java.sql.Types.BOOLEAN, "BOOLEAN", 1),
            1082 => (java.sql.Types.DATE, "DATE", 10),
            1083 => (java.sql.Types.TIME, "TIME", 8),
            1114 or 1184 => (java.sql.Types.TIMESTAMP, "TIMESTAMP", 26),
            1042 or 18 => (java.sql.Types.CHAR, "CHAR", column.ColumnSize ?? 1),
            1043 or 19 => (java.sql.Types.VARCHAR, "VARCHAR", column.ColumnSize ?? 0),
            // CLOB and BLOB columns are text and bytea; so are expressions, which Db2 types as VARCHAR and VARBINARY.
            25 when tableColumn => (java.sql.Types.CLOB, "CLOB", int.MaxValue),
            17 when tableColumn => (java.sql.Types.BLOB, "BLOB", int.MaxValue),
            17 => (java.sql.Types.VARBINARY, "VARBINARY", 0),
            142 => (java.sql.Types.SQLXML, "XML", 0),
            _ => (java.sql.Types.VARCHAR, "VARCHAR", column.ColumnSize ?? 0),
        };
        int nullable = column.AllowDBNull switch
        {
            false => java.sql.ResultSetMetaData.columnNoNulls,
            true => java.sql.ResultSetMetaData.columnNullable,
            null => java.sql.ResultSetMetaData.columnNullableUnknown,
        };
        return new JdbcColumn(Db2Name(column.ColumnName), type, name, precision, column.NumericScale ?? 0, nullable, column.TypeOID);
    }

    /// <summary>
    /// PostgreSQL folds ordinary names to lower case where Db2 folds them to upper case; an
    /// unnamed expression has no name.
    /// </summary>
    private static string Db2Name(string name)
    {
        if (name == "?column?")
            return string.Empty;
        return name.Any(char.IsUpper) ? name : name.ToUpperInvariant();
    }

    public static object?[] ReadRow(NpgsqlDataReader reader, JdbcColumn[] columns)
    {
        var values = new object?[columns.Length];
        for (int i = 0; i < columns.Length; i++)
            values[i] = Read(reader, i, columns[i].TypeOid);
        return values;
    }

    public static object? Read(NpgsqlDataReader reader, int ordinal, uint typeOid)
    {
        if (reader.IsDBNull(ordinal))
            return null;
        return typeOid switch
        {
            1082 => reader.GetFieldValue<DateOnly>(ordinal),
            1083 => reader.GetFieldValue<TimeOnly>(ordinal),
            1184 => reader.GetFieldValue<DateTime>(ordinal).ToLocalTime(),
            _ => reader.GetValue(ordinal),
        };
    }

    public static string? AsString(object? value) => value switch
    {
        null => null,
        string s => s,
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly t => t.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        DateTime dt => new java.sql.Timestamp(dt).toString(),
        bool b => b ? "true" : "false",
        byte[] bytes => Convert.ToHexString(bytes),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    public static java.math.BigDecimal? AsBigDecimal(object? value) => value switch
    {
        null => null,
        decimal d => new java.math.BigDecimal(d.ToString(CultureInfo.InvariantCulture)),
        _ => new java.math.BigDecimal(Convert.ToDecimal(value is string s ? s.Trim() : value, CultureInfo.InvariantCulture)
            .ToString(CultureInfo.InvariantCulture)),
    };

    public static T AsNumber<T>(object? value, Func<object, IFormatProvider, T> convert) where T : struct
    {
        if (value is null)
            return default;
        try
        {
            return convert(value is string s ? s.Trim() : value, CultureInfo.InvariantCulture);
        }
        catch (System.Exception ex) when (ex is FormatException or InvalidCastException)
        {
            throw new java.sql.SQLException($"[SQL0420] Character in CAST argument not valid: {value}", "22018", -420, ex);
        }
        catch (OverflowException ex)
        {
            throw new java.sql.SQLException($"[SQL0802] Data conversion or data mapping error: {value}", "22003", -802, ex);
        }
    }

    public static bool AsBoolean(object? value) => value switch
    {
        null => false,
        bool b => b,
        string s => s.Trim() is "1" or "true" or "TRUE" or "Y",
        _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0,
    };

    public static java.sql.Date? AsDate(object? value) => value switch
    {
        null => null,
        DateOnly d => new java.sql.Date(d),
        DateTime dt => new java.sql.Date(DateOnly.FromDateTime(dt)),
        _ => java.sql.Date.valueOf(AsString(value)!.Trim()),
    };

    public static java.sql.Time? AsTime(object? value) => value switch
    {
        null => null,
        TimeOnly t => new java.sql.Time(t),
        TimeSpan ts => new java.sql.Time(TimeOnly.FromTimeSpan(ts)),
        DateTime dt => new java.sql.Time(TimeOnly.FromDateTime(dt)),
        _ => java.sql.Time.valueOf(AsString(value)!.Trim()),
    };

    public static java.sql.Timestamp? AsTimestamp(object? value) => value switch
    {
        null => null,
        DateTime dt => new java.sql.Timestamp(dt),
        DateOnly d => new java.sql.Timestamp(d.ToDateTime(TimeOnly.MinValue)),
        _ => java.sql.Timestamp.valueOf(AsString(value)!.Trim()),
    };

    public static byte[]? AsBytes(object? value) => value switch
    {
        null => null,
        byte[] bytes => bytes,
        _ => Encoding.UTF8.GetBytes(AsString(value)!),
    };
}
