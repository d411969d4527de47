// Stand-in for the errors of Db2 for i as the JTOpen driver reports them: what PostgreSQL
// (the IBM i stand-in) answers becomes a java.sql.SQLException with a Db2 SQLSTATE and
// SQLCODE (vendor code), its text headed [SQLnnnn]; connection failures come back the way
// a Java socket names them (ConnectException, UnknownHostException, SocketTimeoutException),
// and a refused sign-on as SQLCODE -30082 with its reason code.
using System.Net.Sockets;
using Npgsql;

namespace com.ibm.as400.access;

internal static class Db2SqlErrors
{
    /// <summary>SQLCODE of a failed sign-on (security processing failed).</summary>
    public const int SecurityFailure = -30082;

    /// <summary>Reason codes of <see cref="SecurityFailure"/>.</summary>
    public const int ReasonPasswordExpired = 1;
    public const int ReasonUserDisabled = 19;
    public const int ReasonInvalidCredentials = 24;

    /// <summary>SQLCODE of a communication failure.</summary>
    public const int CommunicationFailure = -30081;

    /// <summary>PostgreSQL SQLSTATE → Db2 SQLSTATE and SQLCODE.</summary>
    private static readonly Dictionary<string, (string State, int Code)> Codes = new(StringComparer.Ordinal)
    {
        ["42P01"] = ("42704", -204), // undefined table: object not found
        ["42704"] = ("42704", -204), // undefined object
        ["3F000"] = ("42704", -204), // schema (library) not found
        ["42883"] = ("42884", -440), // routine not found
        ["42703"] = ("42703", -206), // column not found
        ["42P06"] = ("42710", -601), // schema already exists
        ["42P07"] = ("42710", -601), // table already exists
        ["42710"] = ("42710", -601), // object already exists
        ["42723"] = ("42723", -454), // routine already exists
        ["23505"] = ("23505", -803), // duplicate key
        ["23503"] = ("23503", -530), // foreign key
        ["23502"] = ("23502", -407), // null in a NOT NULL column
        ["23514"] = ("23513", -545), // check constraint
        ["22001"] = ("22001", -404), // value too long
        ["22003"] = ("22003", -802), // arithmetic overflow
        ["22012"] = ("22012", -802), // division by zero
        ["22P02"] = ("22018", -420), // character value not valid for a number
        ["22007"] = ("22007", -181), // date/time not valid
        ["22008"] = ("22007", -181), // date/time out of range
        ["42601"] = ("42601", -104), // syntax error
        ["42501"] = ("42501", -551), // not authorized
        ["40001"] = ("40001", -911), // rolled back: serialization
        ["40P01"] = ("40001", -911), // rolled back: deadlock
        ["55P03"] = ("57033", -913), // lock not available
        ["57014"] = ("57014", -952), // cancelled: query timeout
        ["38501"] = ("38501", -443), // a CL command of QCMDEXC failed
    };

    /// <summary>An error while a statement runs.</summary>
    public static java.sql.SQLException FromStatement(System.Exception ex) => ex switch
    {
        java.sql.SQLException sql => sql,
        PostgresException pg => FromServer(pg),
        NpgsqlException { InnerException: TimeoutException } timeout =>
            Make("Processing of the SQL statement ended: the query timeout was reached.", "57014", -952, timeout),
        NpgsqlException npgsql when npgsql.InnerException is SocketException or IOException =>
            new java.sql.SQLException($"Communication link failure. {npgsql.InnerException!.Message}", "08S01",
                CommunicationFailure, npgsql),
        _ => new java.sql.SQLException(ex.Message, "HY000", -99999, ex),
    };

    /// <summary>An error while the connection is opened (sign-on).</summary>
    public static java.sql.SQLException FromConnect(System.Exception ex, string host, string user)
    {
        if (ex is PostgresException pg)
        {
            return pg.SqlState switch
            {
                "28P01" => SignOnRefused(ReasonInvalidCredentials, "user ID or password not valid", user, pg),
                "28000" when pg.MessageText.Contains("not permitted to log in", StringComparison.Ordinal) =>
                    SignOnRefused(ReasonUserDisabled, "user profile disabled", user, pg),
                "28000" => SignOnRefused(ReasonInvalidCredentials, "user ID or password not valid", user, pg),
                _ => FromServer(pg),
            };
        }

        System.Exception? cause = ex;
        while (cause is not null and not SocketException and not TimeoutException)
            cause = cause.InnerException;

        string reason = cause switch
        {
            SocketException { SocketErrorCode: SocketError.ConnectionRefused } =>
                $"java.net.ConnectException: Connection refused ({host})",
            SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain } =>
                $"java.net.UnknownHostException: {host}",
            SocketException { SocketErrorCode: SocketError.TimedOut } or TimeoutException =>
                $"java.net.SocketTimeoutException: connect timed out ({host})",
            SocketException { SocketErrorCode: SocketError.HostUnreachable or SocketError.NetworkUnreachable } s =>
                $"java.net.NoRouteToHostException: {s.Message} ({host})",
            _ => $"{ex.GetType().Name}: {ex.Message}",
        };
        return Make($"The application requester cannot establish the connection. ({reason})", "08001",
            CommunicationFailure, ex);
    }

    private static java.sql.SQLException SignOnRefused(int reasonCode, string text, string user, System.Exception cause)
        => Make($"Security processing failed with reason {reasonCode} ({text}) for user profile {user}.", "08001",
            SecurityFailure, cause);

    private static java.sql.SQLException FromServer(PostgresException pg)
    {
        (string state, int code) = Codes.TryGetValue(pg.SqlState, out var db2) ? db2 : (pg.SqlState, -901);
        string text = string.IsNullOrEmpty(pg.Detail) ? pg.MessageText : $"{pg.MessageText} {pg.Detail}";
        return Make(text, state, code, pg);
    }

    private static java.sql.SQLException Make(string text, string state, int code, System.Exception cause)
        => new($"[SQL{System.Math.Abs(code):0000}] {text}", state, code, cause);

    /// <summary>A notice of PostgreSQL (RAISE NOTICE, completion messages) as a warning.</summary>
    public static java.sql.SQLWarning Warning(PostgresNotice notice)
        => new(notice.MessageText, notice.SqlState, 0);
}
