// Stand-in for java.sql.DriverManager with the JTOpen driver registered: a
// jdbc:as400://HOST URL opens a connection to the IBM i at HOST (com.ibm.as400.access.JdbcConnection).
// IKVM's assemblies carry no nullable annotations: the Java API is nullable-oblivious.
#nullable disable
namespace java.sql;

public sealed class DriverManager
{
    private DriverManager() { }

    private const string As400Prefix = "jdbc:as400://";

    public static Connection getConnection(string url, java.util.Properties info)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(info);

        if (!url.StartsWith(As400Prefix, StringComparison.OrdinalIgnoreCase))
            throw new SQLException($"No suitable driver found for {url}", "08001", 0);

        // jdbc:as400://system[/default-schema][;properties]: here only the system is read.
        string rest = url[As400Prefix.Length..];
        int end = rest.IndexOfAny(['/', ';']);
        string host = (end < 0 ? rest : rest[..end]).Trim();
        return com.ibm.as400.access.JdbcConnection.Open(host, info);
    }
}
