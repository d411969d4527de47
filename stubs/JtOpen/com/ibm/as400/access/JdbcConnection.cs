// Stand-in for the JTOpen driver's JDBC connection to Db2 for i: a connection to the IBM i
// stand-in (stubs/ibmi) through Npgsql, on the database host-server port 8471 of the host,
// signed on with the profile's user (upper case, as IBM i profiles are) and password.
// Its transactions follow JDBC (auto-commit until setAutoCommit(false)); as in Db2, a
// failing statement inside a transaction leaves the rest of the transaction intact.
using System.Data;
using System.Globalization;
using Npgsql;

namespace com.ibm.as400.access;

internal sealed class JdbcConnection : java.sql.Connection
{
    /// <summary>Port of the database host server.</summary>
    public const int DatabasePort = 8471;

    /// <summary>The one database of the stand-in host, where its libraries (schemas) live.</summary>
    public const string Database = "ibmi";

    private const string StatementSavepoint = "jdbc_statement";

    private readonly NpgsqlConnection _connection;
    private readonly object _sync = new();

    /// <summary>Held while the connection or one of its readers works.</summary>
    internal object Sync => _sync;
    private NpgsqlTransaction? _transaction;
    private bool _savepointPending;
    private bool _autoCommit = true;
    private int _isolation;
    private java.sql.SQLWarning? _warnings;
    private JdbcStatement? _executing;
    private JdbcResultSet? _openResultSet;
    private bool _closed;

    private JdbcConnection(NpgsqlConnection connection, int isolation)
    {
        _connection = connection;
        _isolation = isolation;
        _connection.Notice += (_, e) => AddWarning(Db2SqlErrors.Warning(e.Notice));
    }

    /// <summary>
    /// Signs on to <paramref name="host"/> with the properties of the JDBC URL. Read here:
    /// user, password, libraries (the schemas searched, in order; the user profile's own
    /// library when none is given), secure, login timeout and transaction isolation.
    /// </summary>
    public static JdbcConnection Open(string host, java.util.Properties info)
    {
        string user = (info.getProperty("user") ?? string.Empty).Trim().ToUpperInvariant();
        string libraries = info.getProperty("libraries") ?? user;
        var searchPath = libraries
            .Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => !l.StartsWith('*'))
            .Select(l => l.ToLowerInvariant());

        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Port = DatabasePort,
            Database = Database,
            Username = user,
            Password = info.getProperty("password") ?? string.Empty,
            SearchPath = string.Join(',', searchPath),
            SslMode = info.getProperty("secure") == "true" ? SslMode.Require : SslMode.Disable,
            Timeout = Math.Clamp(ParseInt(info.getProperty("login timeout"), 15), 1, 1024),
            CommandTimeout = 0,
            ApplicationName = "JTOpen",
            Enlist = false,
            IncludeErrorDetail = true,
        };

        var connection = new NpgsqlConnection(builder.ConnectionString);
        try
        {
            connection.Open();
        }
        catch (System.Exception ex)
        {
            connection.Dispose();
            throw Db2SqlErrors.FromConnect(ex, host, user);
        }

        int isolation = info.getProperty("transaction isolation") switch
        {
            "read uncommitted" => TRANSACTION_READ_UNCOMMITTED,
            "read committed" => TRANSACTION_READ_COMMITTED,
            "repeatable read" => TRANSACTION_REPEATABLE_READ,
            "serializable" => TRANSACTION_SERIALIZABLE,
            _ => TRANSACTION_NONE,
        };
        return new JdbcConnection(connection, isolation);
    }

    private const int TRANSACTION_NONE = java.sql.Connection.TRANSACTION_NONE;
    private const int TRANSACTION_READ_UNCOMMITTED = java.sql.Connection.TRANSACTION_READ_UNCOMMITTED;
    private const int TRANSACTION_READ_COMMITTED = java.sql.Connection.TRANSACTION_READ_COMMITTED;
    private const int TRANSACTION_REPEATABLE_READ = java.sql.Connection.TRANSACTION_REPEATABLE_READ;
    private const int TRANSACTION_SERIALIZABLE = java.sql.Connection.TRANSACTION_SERIALIZABLE;

    private static int ParseInt(string? text, int fallback)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;

    public java.sql.PreparedStatement prepareStatement(string sql) => new JdbcStatement(this, sql);

    public java.sql.CallableStatement prepareCall(string sql) => new JdbcStatement(this, sql);

    public void setAutoCommit(bool autoCommit)
    {
        lock (_sync)
        {
            EnsureOpen();
            // JDBC: switching auto-commit on commits the open transaction.
            if (autoCommit && !_autoCommit)
                EndTransaction(commit: true);
            _autoCommit = autoCommit;
        }
    }

    public void commit()
    {
        lock (_sync)
        {
            EnsureOpen();
            EndTransaction(commit: true);
        }
    }

    public void rollback()
    {
        lock (_sync)
        {
            EnsureOpen();
            EndTransaction(commit: false);
        }
    }

    public void setTransactionIsolation(int level)
    {
        lock (_sync)
        {
            EnsureOpen();
            _isolation = level;
        }
    }

    public bool isValid(int timeout)
    {
        lock (_sync)
        {
            if (_closed)
                return false;
            try
            {
                DetachOpenResultSet();
                using var command = new NpgsqlCommand("SELECT 1", _connection) { CommandTimeout = Math.Max(timeout, 0) };
                command.ExecuteScalar();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }

    public void close()
    {
        lock (_sync)
        {
            if (_closed)
                return;
            _closed = true;
            try
            {
                DetachOpenResultSet();
                _transaction?.Rollback();
            }
            catch (System.Exception)
            {
                // Closing goes on: the server ends the transaction with the session.
            }
            _transaction?.Dispose();
            _transaction = null;
            _connection.Dispose();
        }
    }

    public java.sql.SQLWarning? getWarnings()
    {
        lock (_sync)
            return _warnings;
    }

    public void clearWarnings()
    {
        lock (_sync)
            _warnings = null;
    }

    /// <summary>
    /// Runs one statement and returns its reader. A reader still open on the connection
    /// is read to the end first (PostgreSQL runs one statement at a time per connection).
    /// </summary>
    internal NpgsqlDataReader Execute(JdbcStatement statement, string sql, IReadOnlyList<NpgsqlParameter> parameters, int timeoutSeconds)
    {
        lock (_sync)
        {
            EnsureOpen();
            DetachOpenResultSet();
            if (!_autoCommit && _transaction is null)
                _transaction = _connection.BeginTransaction(IsolationOf(_isolation));

            using var command = new NpgsqlCommand(sql, _connection, _transaction) { CommandTimeout = timeoutSeconds };
            foreach (NpgsqlParameter parameter in parameters)
                command.Parameters.Add(parameter);

            if (_transaction is not null)
            {
                _transaction.Save(StatementSavepoint);
                _savepointPending = true;
            }

            _executing = statement;
            try
            {
                return command.ExecuteReader();
            }
            catch (System.Exception ex)
            {
                UndoStatement();
                throw Db2SqlErrors.FromStatement(ex);
            }
            finally
            {
                _executing = null;
            }
        }
    }

    /// <summary>The result set now reading from the connection.</summary>
    internal void Opened(JdbcResultSet resultSet)
    {
        lock (_sync)
            _openResultSet = resultSet;
    }

    /// <summary>A reader is done: the statement's savepoint is no longer needed.</summary>
    internal void Finished(NpgsqlDataReader reader, JdbcResultSet? resultSet, bool failed)
    {
        lock (_sync)
        {
            if (resultSet is not null && ReferenceEquals(_openResultSet, resultSet))
                _openResultSet = null;
            reader.Dispose();
            if (failed)
                UndoStatement();
            else if (_savepointPending && _transaction is not null)
            {
                _transaction.Release(StatementSavepoint);
                _savepointPending = false;
            }
        }
    }

    private void UndoStatement()
    {
        if (!_savepointPending || _transaction is null)
            return;
        _savepointPending = false;
        try
        {
            _transaction.Rollback(StatementSavepoint);
        }
        catch (System.Exception)
        {
            // The connection itself failed: the next statement reports it.
        }
    }

    private void DetachOpenResultSet()
    {
        JdbcResultSet? open = _openResultSet;
        _openResultSet = null;
        open?.Detach();
    }

    private void EndTransaction(bool commit)
    {
        DetachOpenResultSet();
        if (_transaction is null)
            return;
        try
        {
            if (commit)
                _transaction.Commit();
            else
                _transaction.Rollback();
        }
        catch (System.Exception ex)
        {
            throw Db2SqlErrors.FromStatement(ex);
        }
        finally
        {
            _transaction.Dispose();
            _transaction = null;
            _savepointPending = false;
        }
    }

    private static IsolationLevel IsolationOf(int level) => level switch
    {
        TRANSACTION_READ_UNCOMMITTED => IsolationLevel.ReadUncommitted,
        TRANSACTION_REPEATABLE_READ => IsolationLevel.RepeatableRead,
        TRANSACTION_SERIALIZABLE => IsolationLevel.Serializable,
        _ => IsolationLevel.ReadCommitted,
    };

    private void AddWarning(java.sql.SQLWarning warning)
    {
        JdbcStatement? statement = _executing;
        if (statement is not null)
        {
            statement.AddWarning(warning);
            return;
        }
        lock (_sync)
        {
            if (_warnings is null)
                _warnings = warning;
            else
                _warnings.setNextWarning(warning);
        }
    }

    private void EnsureOpen()
    {
        if (_closed)
            throw new java.sql.SQLException("[SQL0000] The connection is closed.", "08003", -99999);
    }
}
