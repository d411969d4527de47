// Stand-in for the java.sql interfaces of JDBC as IKVM exposes them (Java interfaces keep
// their names; interface constants are constants): Connection, Statement,
// PreparedStatement, CallableStatement, ResultSet, ResultSetMetaData, Clob and Blob, with
// the members the callers use. The driver behind them is com.ibm.as400.access.JdbcConnection.
// IKVM's assemblies carry no nullable annotations: the Java API is nullable-oblivious.
#nullable disable
namespace java.sql;

public interface Connection
{
    const int TRANSACTION_NONE = 0;
    const int TRANSACTION_READ_UNCOMMITTED = 1;
    const int TRANSACTION_READ_COMMITTED = 2;
    const int TRANSACTION_REPEATABLE_READ = 4;
    const int TRANSACTION_SERIALIZABLE = 8;

    PreparedStatement prepareStatement(string sql);
    CallableStatement prepareCall(string sql);

    void setAutoCommit(bool autoCommit);
    void commit();
    void rollback();
    void setTransactionIsolation(int level);

    /// <summary>Whether the connection still answers, within <paramref name="timeout"/> seconds.</summary>
    bool isValid(int timeout);
    void close();

    /// <summary>Warnings the connection received outside a statement; null if none.</summary>
    SQLWarning getWarnings();
    void clearWarnings();
}

public interface Statement
{
    ResultSet getResultSet();

    /// <summary>Rows affected by the current result; -1 if it is a result set or there are no more results.</summary>
    int getUpdateCount();
    bool getMoreResults();

    void setQueryTimeout(int seconds);

    SQLWarning getWarnings();
    void close();
}

public interface PreparedStatement : Statement
{
    /// <returns>true if the first result is a result set.</returns>
    bool execute();
    ResultSet executeQuery();
    int executeUpdate();

    void setNull(int parameterIndex, int sqlType);
    void setString(int parameterIndex, string x);
    void setBoolean(int parameterIndex, bool x);
    void setInt(int parameterIndex, int x);
    void setLong(int parameterIndex, long x);
    void setFloat(int parameterIndex, float x);
    void setDouble(int parameterIndex, double x);
    void setBigDecimal(int parameterIndex, java.math.BigDecimal x);
    void setDate(int parameterIndex, Date x);
    void setTime(int parameterIndex, Time x);
    void setTimestamp(int parameterIndex, Timestamp x);
    void setBytes(int parameterIndex, byte[] x);
}

public interface CallableStatement : PreparedStatement
{
    void registerOutParameter(int parameterIndex, int sqlType);

    string getString(int parameterIndex);
    int getInt(int parameterIndex);
    long getLong(int parameterIndex);
    float getFloat(int parameterIndex);
    double getDouble(int parameterIndex);
    bool getBoolean(int parameterIndex);
    java.math.BigDecimal getBigDecimal(int parameterIndex);
    Date getDate(int parameterIndex);
    Time getTime(int parameterIndex);
    Timestamp getTimestamp(int parameterIndex);
    byte[] getBytes(int parameterIndex);
    bool wasNull();
}

public interface ResultSet
{
    bool next();
    ResultSetMetaData getMetaData();

    string getString(int columnIndex);
    java.math.BigDecimal getBigDecimal(int columnIndex);
    short getShort(int columnIndex);
    int getInt(int columnIndex);
    long getLong(int columnIndex);
    float getFloat(int columnIndex);
    double getDouble(int columnIndex);
    bool getBoolean(int columnIndex);
    Date getDate(int columnIndex);
    Time getTime(int columnIndex);
    Timestamp getTimestamp(int columnIndex);
    byte[] getBytes(int columnIndex);
    Clob getClob(int columnIndex);
    Blob getBlob(int columnIndex);

    /// <summary>Whether the last column read was SQL NULL.</summary>
    bool wasNull();
    void close();
}

public interface ResultSetMetaData
{
    const int columnNoNulls = 0;
    const int columnNullable = 1;
    const int columnNullableUnknown = 2;

    int getColumnCount();
    int getColumnType(int column);
    string getColumnTypeName(int column);
    string getColumnName(int column);
    string getColumnLabel(int column);
    int getPrecision(int column);
    int getScale(int column);
    int isNullable(int column);
}

public interface Clob
{
    long length();

    /// <summary>Up to <paramref name="length"/> characters from position <paramref name="pos"/> (1-based).</summary>
    string getSubString(long pos, int length);
}

public interface Blob
{
    long length();

    /// <summary>Up to <paramref name="length"/> bytes from position <paramref name="pos"/> (1-based).</summary>
    byte[] getBytes(long pos, int length);
}
