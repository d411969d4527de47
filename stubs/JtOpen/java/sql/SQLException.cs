// Stand-in for java.sql.SQLException and java.sql.SQLWarning: an error or warning of the
// database with its SQLSTATE and vendor code (for Db2, the SQLCODE), chained.
// IKVM's assemblies carry no nullable annotations: the Java API is nullable-oblivious.
#nullable disable
namespace java.sql;

public class SQLException : java.lang.Exception
{
    private readonly string _sqlState;
    private readonly int _vendorCode;
    private SQLException _next;

    public SQLException(string reason, string sqlState, int vendorCode, System.Exception cause = null)
        : base(reason, cause)
    {
        _sqlState = sqlState;
        _vendorCode = vendorCode;
    }

    public string getSQLState() => _sqlState;

    /// <summary>The vendor code: Db2's SQLCODE (e.g. -204 object not found).</summary>
    public int getErrorCode() => _vendorCode;

    public SQLException getNextException() => _next;

    public void setNextException(SQLException ex)
    {
        SQLException last = this;
        while (last._next is not null)
            last = last._next;
        last._next = ex;
    }
}

public class SQLWarning : SQLException
{
    public SQLWarning(string reason, string sqlState, int vendorCode) : base(reason, sqlState, vendorCode) { }

    public SQLWarning getNextWarning() => (SQLWarning)getNextException();

    public void setNextWarning(SQLWarning w) => setNextException(w);
}
