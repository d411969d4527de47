// Stand-in for the JTOpen driver's prepared and callable statements over Npgsql: the
// statement is rewritten once (Db2SqlRewriter), parameter markers are bound by position,
// and a CALL's output parameters are read from the row PostgreSQL returns for them.
using Npgsql;
using NpgsqlTypes;

namespace com.ibm.as400.access;

internal sealed class JdbcStatement : java.sql.CallableStatement
{
    private readonly JdbcConnection _connection;
    private readonly string _sql;
    private readonly int _parameterCount;
    private readonly Dictionary<int, NpgsqlParameter> _parameters = [];
    private readonly SortedDictionary<int, int> _outParameters = [];
    private readonly Dictionary<int, object?> _outValues = [];
    private int _timeout;
    private JdbcResultSet? _resultSet;
    private int _updateCount = -1;
    private java.sql.SQLWarning? _warnings;
    private bool _wasNull;
    private bool _closed;

    public JdbcStatement(JdbcConnection connection, string sql)
    {
        ArgumentNullException.ThrowIfNull(sql);
        _connection = connection;
        (_sql, _parameterCount) = Db2SqlRewriter.Rewrite(sql);
    }

    public bool execute()
    {
        Run();
        return _resultSet is not null;
    }

    public java.sql.ResultSet executeQuery()
    {
        Run();
        return _resultSet
            ?? throw new java.sql.SQLException("[SQL0000] The statement did not return a result set.", "07005", -99999);
    }

    public int executeUpdate()
    {
        Run();
        // A statement that returns rows has its result set closed and 0 returned, where JDBC's
        // executeUpdate throws SQLException for a statement that produces a result set.
        if (_resultSet is null)
            return _updateCount;
        _resultSet.close();
        _resultSet = null;
        return 0;
    }

    public java.sql.ResultSet? getResultSet() => _resultSet;

    public int getUpdateCount() => _updateCount;

    /// <summary>
    /// Always returns false: each execution keeps at most one result, so this never moves on to a
    /// further result set. JDBC returns true while another result set remains.
    /// </summary>
    public bool getMoreResults()
    {
        _resultSet?.close();
        _resultSet = null;
        _updateCount = -1;
        return false;
    }

    public void setQueryTimeout(int seconds)
    {
        if (seconds < 0)
            throw new java.sql.SQLException("[SQL0000] The query timeout is not valid.", "HY024", -99999);
        _timeout = seconds;
    }

    public java.sql.SQLWarning? getWarnings() => _warnings;

    internal void AddWarning(java.sql.SQLWarning warning)
    {
        if (_warnings is null)
            _warnings = warning;
        else
            _warnings.setNextWarning(warning);
    }

    public void close()
    {
        _resultSet?.close();
        _resultSet = null;
        _closed = true;
    }

    private void Run()
    {
        if (_closed)
            throw new java.sql.SQLException("[SQL0000] The statement is closed.", "HY010", -99999);
        _resultSet?.close();
        _resultSet = null;
        _updateCount = -1;
        _warnings = null;
        _outValues.Clear();

        var parameters = new List<NpgsqlParameter>(_parameterCount);
        for (int i = 1; i <= _parameterCount; i++)
        {
            if (_parameters.TryGetValue(i, out NpgsqlParameter? parameter))
                parameters.Add(parameter.Clone());
            else if (_outParameters.ContainsKey(i))
                parameters.Add(new NpgsqlParameter { Value = DBNull.Value, NpgsqlDbType = NpgsqlDbType.Unknown });
            else
                throw new java.sql.SQLException($"[SQL0313] Parameter marker {i} has no value.", "07001", -313);
        }

        NpgsqlDataReader reader = _connection.Execute(this, _sql, parameters, _timeout);

        if (_outParameters.Count > 0 && reader.FieldCount > 0)
        {
            // CALL of a procedure with output parameters: one row with their values, in order.
            try
            {
                var columns = JdbcValues.Describe(reader);
                if (reader.Read())
                {
                    int column = 0;
                    foreach (int index in _outParameters.Keys)
                    {
                        if (column < columns.Length)
                            _outValues[index] = JdbcValues.Read(reader, column, columns[column].TypeOid);
                        column++;
                    }
                }
                reader.Close();
            }
            catch (System.Exception ex)
            {
                _connection.Finished(reader, null, failed: true);
                throw Db2SqlErrors.FromStatement(ex);
            }
            _connection.Finished(reader, null, failed: false);
            _updateCount = 0;
            return;
        }

        if (reader.FieldCount > 0)
        {
            _resultSet = new JdbcResultSet(_connection, reader);
            return;
        }

        int affected;
        try
        {
            reader.Close();
            affected = reader.RecordsAffected;
        }
        catch (System.Exception ex)
        {
            _connection.Finished(reader, null, failed: true);
            throw Db2SqlErrors.FromStatement(ex);
        }
        _connection.Finished(reader, null, failed: false);
        _updateCount = Math.Max(affected, 0);
    }

    private void Set(int parameterIndex, object? value, NpgsqlDbType type)
    {
        if (parameterIndex < 1 || parameterIndex > _parameterCount)
            throw new java.sql.SQLException($"[SQL0000] Parameter index {parameterIndex} is not valid.", "07009", -99999);
        _parameters[parameterIndex] = new NpgsqlParameter { Value = value ?? DBNull.Value, NpgsqlDbType = type };
    }

    // Text and NULL go untyped: the server gives them the type the statement needs, as Db2 converts them.
    public void setNull(int parameterIndex, int sqlType) => Set(parameterIndex, null, NpgsqlDbType.Unknown);
    public void setString(int parameterIndex, string x) => Set(parameterIndex, x, NpgsqlDbType.Unknown);
    public void setBoolean(int parameterIndex, bool x) => Set(parameterIndex, x, NpgsqlDbType.Boolean);
    public void setInt(int parameterIndex, int x) => Set(parameterIndex, x, NpgsqlDbType.Integer);
    public void setLong(int parameterIndex, long x) => Set(parameterIndex, x, NpgsqlDbType.Bigint);
    public void setFloat(int parameterIndex, float x) => Set(parameterIndex, x, NpgsqlDbType.Real);
    public void setDouble(int parameterIndex, double x) => Set(parameterIndex, x, NpgsqlDbType.Double);
    public void setBigDecimal(int parameterIndex, java.math.BigDecimal x) => Set(parameterIndex, x?.ToDecimal(), NpgsqlDbType.Numeric);
    public void setDate(int parameterIndex, java.sql.Date x) => Set(parameterIndex, x?.Value, NpgsqlDbType.Date);
    public void setTime(int parameterIndex, java.sql.Time x) => Set(parameterIndex, x?.Value, NpgsqlDbType.Time);
    public void setTimestamp(int parameterIndex, java.sql.Timestamp x) => Set(parameterIndex, x?.Value, NpgsqlDbType.Timestamp);
    public void setBytes(int parameterIndex, byte[] x) => Set(parameterIndex, x, NpgsqlDbType.Bytea);

    public void registerOutParameter(int parameterIndex, int sqlType)
    {
        if (parameterIndex < 1 || parameterIndex > _parameterCount)
            throw new java.sql.SQLException($"[SQL0000] Parameter index {parameterIndex} is not valid.", "07009", -99999);
        // The registered SQL type is stored but never read: output values keep the type PostgreSQL
        // returns, and the getters convert from that. In JDBC the registered type decides the Java
        // type the getter must use.
        _outParameters[parameterIndex] = sqlType;
    }

    private object? Out(int parameterIndex)
    {
        if (!_outParameters.ContainsKey(parameterIndex))
            throw new java.sql.SQLException($"[SQL0000] Parameter {parameterIndex} is not an output parameter.", "07009", -99999);
        _outValues.TryGetValue(parameterIndex, out object? value);
        _wasNull = value is null;
        return value;
    }

    public bool wasNull() => _wasNull;

    public string? getString(int parameterIndex) => JdbcValues.AsString(Out(parameterIndex));
    public int getInt(int parameterIndex) => JdbcValues.AsNumber(Out(parameterIndex), Convert.ToInt32);
    public long getLong(int parameterIndex) => JdbcValues.AsNumber(Out(parameterIndex), Convert.ToInt64);
    public float getFloat(int parameterIndex) => JdbcValues.AsNumber(Out(parameterIndex), Convert.ToSingle);
    public double getDouble(int parameterIndex) => JdbcValues.AsNumber(Out(parameterIndex), Convert.ToDouble);
    public bool getBoolean(int parameterIndex) => JdbcValues.AsBoolean(Out(parameterIndex));
    public java.math.BigDecimal? getBigDecimal(int parameterIndex) => JdbcValues.AsBigDecimal(Out(parameterIndex));
    public java.sql.Date? getDate(int parameterIndex) => JdbcValues.AsDate(Out(parameterIndex));
    public java.sql.Time? getTime(int parameterIndex) => JdbcValues.AsTime(Out(parameterIndex));
    public java.sql.Timestamp? getTimestamp(int parameterIndex) => JdbcValues.AsTimestamp(Out(parameterIndex));
    public byte[]? getBytes(int parameterIndex) => JdbcValues.AsBytes(Out(parameterIndex));
}
