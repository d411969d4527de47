/*
 * Wraps a single JTOpen JDBC connection and turns each operation into blocking driver calls run
 * through JdbcBlock, so SQLExceptions reach callers as Db2Exception. OpenAsync must come first: it
 * builds the URL and properties from the profile, classifies login failures into
 * Db2ConnectionException, then reads the server name, user and release. Queries, streams, updates,
 * calls and CL commands all prepare statements with the current query timeout, which
 * UseQueryTimeout can swap for a scope. Writes pass RequireChange unless they only touch QTEMP or
 * use the guarded temporary/read-only entry points. Statement warnings pile up in a shared list
 * that DrainMessages empties under a lock.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Connections;
using MibeTo.Core.Localization;
using MibeTo.Core.Model;

namespace MibeTo.Data.JtOpen;

/// <summary>
/// Conexión a Db2 for i a través del driver JDBC de JTOpen. Todas las sentencias
/// pasan por aquí, así que aquí se aplican las protecciones de la conexión: el
/// perfil de solo lectura y la puerta de cambios.
/// </summary>
internal sealed class JtOpenDb2Connection : IDb2Connection
{
    /// <summary>Nombre del sistema, usuario de la sesión y release (valor de sistema QRELEASE).</summary>
    private const string SystemInfoSql =
        "SELECT CURRENT SERVER, USER, SYSTOOLS.GET_SYSTEM_VALUE('QRELEASE') FROM SYSIBM.SYSDUMMY1";

    /// <summary>
    /// CL commands are bound as the single parameter of QSYS2.QCMDEXC with setString in
    /// RunCommandAsync.
    /// </summary>
    private const string CommandSql = "CALL QSYS2.QCMDEXC(?)";

    private readonly ConnectionProfile _profile;
    /// <summary>
    /// Kept for the object's lifetime and only used when OpenAsync builds the driver properties.
    /// </summary>
    private readonly string? _password;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional; when null, RequireChange applies only the read-only profile check.
    /// </summary>
    private readonly IChangeGate? _gate;
    /// <summary>
    /// Shared warning texts: Collect appends from worker threads and DrainMessages empties it, both
    /// locking on this list.
    /// </summary>
    private readonly List<string> _messages = [];
    /// <summary>
    /// Null before OpenAsync succeeds and again after CloseAsync; IsOpen and the Connection
    /// property depend on it.
    /// </summary>
    private java.sql.Connection? _connection;
    /// <summary>
    /// Seconds passed to setQueryTimeout on each prepared statement; mutable because
    /// UseQueryTimeout swaps it.
    /// </summary>
    private int _queryTimeout;

    public JtOpenDb2Connection(
        ConnectionProfile profile,
        string? password,
        ILogger<JtOpenConnectionFactory> logger,
        IChangeGate? gate)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(logger);
        _profile = profile;
        _password = password;
        _logger = logger;
        _gate = gate;
        // Negative profile values clamp to 0, e.g. -5 becomes 0, which JDBC setQueryTimeout treats
        // as no limit.
        _queryTimeout = Math.Max(profile.QueryTimeoutSeconds, 0);
    }

    public bool IsOpen => _connection is not null;

    public string SystemName { get; private set; } = string.Empty;

    public string UserName { get; private set; } = string.Empty;

    public Db2Release Release { get; private set; }

    public bool IsProduction => _profile.IsProduction;

    public bool IsReadOnly => _profile.IsReadOnly;

    /// <summary>
    /// Used inside the JdbcBlock lambdas, so a closed connection surfaces as a Db2Exception from
    /// the returned task.
    /// </summary>
    private java.sql.Connection Connection
        => _connection ?? throw new Db2Exception("La conexión con el IBM i no está abierta.");

    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        // A second OpenAsync is a no-op and does not re-read the system information.
        if (_connection is not null)
            return;

        var url = JtOpenConnectionBuilder.BuildUrl(_profile);
        var properties = new java.util.Properties();
        foreach (var (name, value) in JtOpenConnectionBuilder.BuildProperties(_profile, _password))
            properties.setProperty(name, value);

        try
        {
            // getConnection blocks; Task.Run moves it off the caller's thread, and the token only
            // prevents the work from starting.
            _connection = await Task.Run(() => java.sql.DriverManager.getConnection(url, properties), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (java.sql.SQLException ex)
        {
            // Only SQLException is classified; any other exception from the driver propagates
            // unchanged.
            var reason = Db2ConnectionDiagnosis.Classify(ex);
            throw new Db2ConnectionException(reason, Db2ConnectionDiagnosis.Describe(reason, _profile, ex), ex);
        }

        // Runs after _connection is assigned, so Prepare inside QueryAsync finds an open
        // connection.
        var info = await QueryAsync(SystemInfoSql, cancellationToken: cancellationToken).ConfigureAwait(false);
        // SYSDUMMY1 has one row, so the query yields a single row with the three values in select
        // order.
        var row = info.Rows[0];
        SystemName = Convert.ToString(row[0], CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        UserName = Convert.ToString(row[1], CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        Release = Db2ReleaseExtensions.Parse(Convert.ToString(row[2], CultureInfo.InvariantCulture));
        _logger.LogInformation("Conectado a {System} ({Release}) como {User}", SystemName, Release, UserName);
    }

    public async Task CloseAsync(CancellationToken cancellationToken = default)
    {
        // Copying and clearing the field before close means the object reads as closed even if
        // close throws.
        var connection = _connection;
        if (connection is null)
            return;
        _connection = null;
        await JdbcBlock.RunAsync(connection.close, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Only Db2Exception, which JdbcBlock produces from SQLException, is logged and
            // swallowed here.
            await CloseAsync().ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            _logger.LogWarning(ex, "No se pudo cerrar la conexión con {System}.", SystemName);
        }
    }

    public async Task<bool> IsAliveAsync(int timeoutSeconds = 5, CancellationToken cancellationToken = default)
    {
        // Local copy so a concurrent CloseAsync cannot null the field between the check and the
        // call.
        var connection = _connection;
        if (connection is null)
            return false;
        try
        {
            // Any driver error while validating is reported as not alive instead of being thrown.
            return await JdbcBlock.RunAsync(() => connection.isValid(timeoutSeconds), cancellationToken).ConfigureAwait(false);
        }
        catch (Db2Exception)
        {
            return false;
        }
    }

    public Task<Db2QueryResult> QueryAsync(
        string sql, IReadOnlyList<object?>? parameters = null, int maxRows = 0,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);
        // Started before the work is queued, so Elapsed includes thread-pool wait and row reading.
        var stopwatch = Stopwatch.StartNew();
        return JdbcBlock.RunAsync(() =>
        {
            var statement = Prepare(sql, parameters);
            try
            {
                var resultSet = statement.executeQuery();
                try
                {
                    // maxRows 0 means no limit; see ReadResultSet for how truncation is detected.
                    var result = ReadResultSet(resultSet, maxRows, stopwatch);
                    // Collected after the rows are read so fetch warnings are included; only
                    // reached when reading succeeds.
                    Collect(statement);
                    return result;
                }
                finally
                {
                    resultSet.close();
                }
            }
            finally
            {
                statement.close();
            }
        }, cancellationToken);
    }

    public async IAsyncEnumerable<Db2Row> StreamAsync(
        string sql, IReadOnlyList<object?>? parameters = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);
        // Prepare and execute run in one block; if executeQuery or metadata fails the statement is
        // closed here, because the finally below is not yet in effect.
        var (statement, resultSet, columns, types) = await JdbcBlock.RunAsync(() =>
        {
            var statement = Prepare(sql, parameters);
            try
            {
                var resultSet = statement.executeQuery();
                var metaData = resultSet.getMetaData();
                return (statement, resultSet, JdbcValueConverter.ReadMetadata(metaData), JdbcValueConverter.ReadSqlTypes(metaData));
            }
            catch
            {
                statement.close();
                throw;
            }
        }, cancellationToken).ConfigureAwait(false);

        try
        {
            while (true)
            {
                // Each row is fetched in its own JdbcBlock call, so the iterator yields between
                // blocking fetches; null marks the end of the result set.
                var values = await JdbcBlock.RunAsync(
                    () => resultSet.next() ? JdbcValueConverter.ReadRow(resultSet, columns.Count, types) : null,
                    cancellationToken).ConfigureAwait(false);
                if (values is null)
                    yield break;
                yield return new Db2Row(columns, values);
            }
        }
        finally
        {
            // Runs on normal end, on error and when the consumer disposes the enumerator early;
            // these calls run on the caller's thread, outside JdbcBlock.
            Collect(statement);
            resultSet.close();
            statement.close();
        }
    }

    public Task<Db2ExecuteResult> ExecuteAsync(
        string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);

        // Una sentencia sobre QTEMP no cambia nada fuera de la sesión.
        if (!IsTemporary(sql))
            RequireChange(sql);

        // The checks above run synchronously, so a rejected statement throws before any task is
        // created.
        return RunUpdateAsync(sql, parameters, cancellationToken);
    }

    public Task<Db2CallResult> CallAsync(
        string sql, IReadOnlyList<Db2Parameter> parameters, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);
        ArgumentNullException.ThrowIfNull(parameters);
        // CALL always goes through RequireChange, with no QTEMP exemption as ExecuteAsync has.
        RequireChange(sql);

        var stopwatch = Stopwatch.StartNew();
        return JdbcBlock.RunAsync(() =>
        {
            var statement = Connection.prepareCall(sql);
            try
            {
                // A CallableStatement is prepared here rather than in Prepare, so the timeout must
                // be set explicitly.
                statement.setQueryTimeout(_queryTimeout);
                for (var i = 0; i < parameters.Count; i++)
                {
                    var parameter = parameters[i];
                    // JDBC indexes start at 1: for parameters [Input a, Output b] this binds a at
                    // 1 and registers b at 2; a parameter of any other direction gets both.
                    if (parameter.Direction != Db2ParameterDirection.Output)
                        JdbcValueConverter.SetParameter(statement, i + 1, parameter.Value);
                    if (parameter.Direction != Db2ParameterDirection.Input)
                        statement.registerOutParameter(i + 1, JdbcValueConverter.MapJdbcType(parameter.DataType));
                }

                var resultSets = new List<Db2QueryResult>();
                // execute returns true when the first result is a result set; update counts are
                // skipped and the loop ends when there is no result set and getUpdateCount is -1.
                var hasResultSet = statement.execute();
                while (true)
                {
                    if (hasResultSet)
                    {
                        var resultSet = statement.getResultSet()!;
                        try
                        {
                            // Read with no row limit; the shared stopwatch makes each result's
                            // Elapsed cumulative since the call started.
                            resultSets.Add(ReadResultSet(resultSet, 0, stopwatch));
                        }
                        finally
                        {
                            resultSet.close();
                        }
                    }
                    else if (statement.getUpdateCount() == -1)
                    {
                        break;
                    }
                    hasResultSet = statement.getMoreResults();
                }

                // Keyed case-insensitively; two parameters whose names differ only in case leave
                // the later value.
                var outputs = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < parameters.Count; i++)
                {
                    var parameter = parameters[i];
                    if (parameter.Direction != Db2ParameterDirection.Input)
                        outputs[parameter.Name] = ReadOutput(statement, i + 1, JdbcValueConverter.MapJdbcType(parameter.DataType));
                }

                // Warnings are collected after all outputs have been read.
                return new Db2CallResult(outputs, resultSets, stopwatch.Elapsed, Collect(statement));
            }
            finally
            {
                statement.close();
            }
        }, cancellationToken);
    }

    public Task<Db2ExecuteResult> ExecuteCommandAsync(string command, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        // Every CL command goes through RequireChange; only ExecuteReadOnlyCommandAsync skips it.
        RequireChange(command);
        return RunCommandAsync(command, cancellationToken);
    }

    public Task<Db2ExecuteResult> ExecuteTemporaryAsync(string sql, CancellationToken cancellationToken = default)
    {
        // Skips RequireChange; the guard throws Db2Exception when the statement is not confined to
        // QTEMP, as IsTemporary relies on.
        TemporaryOperationGuard.EnsureTemporaryStatement(sql);
        return RunUpdateAsync(sql, null, cancellationToken);
    }

    public Task<Db2ExecuteResult> ExecuteReadOnlyCommandAsync(string command, CancellationToken cancellationToken = default)
    {
        // No gate or read-only check here; acceptance is left to the guard.
        TemporaryOperationGuard.EnsureReadOnlyCommand(command);
        return RunCommandAsync(command, cancellationToken);
    }

    public async Task<IDb2Transaction> BeginTransactionAsync(
        IsolationLevel isolationLevel = IsolationLevel.ReadCommitted, CancellationToken cancellationToken = default)
    {
        // Read first so a closed connection fails before any blocking work is queued.
        var connection = Connection;
        // Snapshot maps to SERIALIZABLE; any level not listed, such as Unspecified or Chaos, falls
        // back to READ_COMMITTED.
        var level = isolationLevel switch
        {
            IsolationLevel.ReadUncommitted => java.sql.Connection.TRANSACTION_READ_UNCOMMITTED,
            IsolationLevel.RepeatableRead => java.sql.Connection.TRANSACTION_REPEATABLE_READ,
            IsolationLevel.Serializable or IsolationLevel.Snapshot => java.sql.Connection.TRANSACTION_SERIALIZABLE,
            _ => java.sql.Connection.TRANSACTION_READ_COMMITTED,
        };
        await JdbcBlock.RunAsync(() =>
        {
            connection.setTransactionIsolation(level);
            // With autocommit off, later statements on this connection stay in the transaction
            // until JtOpenDb2Transaction ends it.
            connection.setAutoCommit(false);
        }, cancellationToken).ConfigureAwait(false);
        return new JtOpenDb2Transaction(connection, _logger);
    }

    public IReadOnlyList<string> DrainMessages()
    {
        lock (_messages)
        {
            // Connection-level warnings are appended after statement warnings already queued, then
            // cleared so they are not read twice.
            if (_connection is { } connection)
            {
                for (var warning = connection.getWarnings(); warning is not null; warning = warning.getNextWarning())
                    _messages.Add(warning.getMessage() ?? string.Empty);
                connection.clearWarnings();
            }
            // Returns a copy and empties the list, so a second call with no new warnings returns
            // an empty list.
            var drained = _messages.ToArray();
            _messages.Clear();
            return drained;
        }
    }

    public IDisposable UseQueryTimeout(int seconds)
    {
        // Zero is allowed and means no limit.
        ArgumentOutOfRangeException.ThrowIfNegative(seconds);
        var previous = _queryTimeout;
        _queryTimeout = seconds;
        // The scope restores the value seen at this call: scope A sets 30 over 0, scope B sets 60
        // over 30; disposing A before B leaves 30, disposing B before A leaves 0.
        return new QueryTimeoutScope(this, previous);
    }

    private sealed class QueryTimeoutScope(JtOpenDb2Connection owner, int previous) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            // Marked first so a repeated Dispose cannot restore an old value over a later change.
            _disposed = true;
            owner._queryTimeout = previous;
        }
    }

    private Task<Db2ExecuteResult> RunUpdateAsync(
        string sql, IReadOnlyList<object?>? parameters, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        return JdbcBlock.RunAsync(() =>
        {
            var statement = Prepare(sql, parameters);
            try
            {
                // executeUpdate's affected-row count becomes the result's row count.
                var rows = statement.executeUpdate();
                return new Db2ExecuteResult(rows, stopwatch.Elapsed, Collect(statement));
            }
            finally
            {
                statement.close();
            }
        }, cancellationToken);
    }

    /// <summary>Un mandato CL, vía QSYS2.QCMDEXC.</summary>
    private Task<Db2ExecuteResult> RunCommandAsync(string command, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        return JdbcBlock.RunAsync(() =>
        {
            var statement = Connection.prepareCall(CommandSql);
            try
            {
                statement.setQueryTimeout(_queryTimeout);
                statement.setString(1, command);
                statement.execute();
                // QCMDEXC gives no row count, so 0 is reported.
                return new Db2ExecuteResult(0, stopwatch.Elapsed, Collect(statement));
            }
            finally
            {
                statement.close();
            }
        }, cancellationToken);
    }

    private java.sql.PreparedStatement Prepare(string sql, IReadOnlyList<object?>? parameters)
    {
        var statement = Connection.prepareStatement(sql);
        try
        {
            // The timeout is read when the statement is prepared, so a UseQueryTimeout change
            // affects only statements prepared afterwards.
            statement.setQueryTimeout(_queryTimeout);
            if (parameters is not null)
            {
                for (var i = 0; i < parameters.Count; i++)
                    JdbcValueConverter.SetParameter(statement, i + 1, parameters[i]);
            }
            return statement;
        }
        catch
        {
            // Closed here because on failure the caller never receives the statement.
            statement.close();
            throw;
        }
    }

    private static Db2QueryResult ReadResultSet(java.sql.ResultSet resultSet, int maxRows, Stopwatch stopwatch)
    {
        var metaData = resultSet.getMetaData();
        var columns = JdbcValueConverter.ReadMetadata(metaData);
        var types = JdbcValueConverter.ReadSqlTypes(metaData);
        var rows = new List<Db2Row>();
        var truncated = false;
        while (resultSet.next())
        {
            // The limit is checked after next() returns true, so truncation needs a row beyond the
            // limit: maxRows 2 with 2 rows is not truncated, with 3 rows it is.
            if (maxRows > 0 && rows.Count >= maxRows)
            {
                truncated = true;
                break;
            }
            rows.Add(new Db2Row(columns, JdbcValueConverter.ReadRow(resultSet, columns.Count, types)));
        }
        return new Db2QueryResult(columns, rows, stopwatch.Elapsed, truncated);
    }

    /// <summary>Valor de un parámetro de salida, con el tipo .NET de su tipo JDBC.</summary>
    private static object? ReadOutput(java.sql.CallableStatement statement, int index, int sqlType)
    {
        // Primitive getters return 0 or false for SQL NULL, which is why wasNull is checked after
        // the switch; BigDecimal text may use exponent notation, hence NumberStyles.Float.
        object? value = sqlType switch
        {
            java.sql.Types.SMALLINT or java.sql.Types.INTEGER => statement.getInt(index),
            java.sql.Types.BIGINT => statement.getLong(index),
            java.sql.Types.DECIMAL or java.sql.Types.NUMERIC =>
                statement.getBigDecimal(index) is { } number
                    ? decimal.Parse(number.toString(), NumberStyles.Float, CultureInfo.InvariantCulture)
                    : null,
            java.sql.Types.REAL => statement.getFloat(index),
            java.sql.Types.DOUBLE => statement.getDouble(index),
            java.sql.Types.BOOLEAN => statement.getBoolean(index),
            java.sql.Types.DATE =>
                statement.getDate(index) is { } date
                    ? DateOnly.ParseExact(date.toString(), "yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : null,
            java.sql.Types.TIME =>
                statement.getTime(index) is { } time
                    ? TimeOnly.ParseExact(time.toString(), "HH:mm:ss", CultureInfo.InvariantCulture)
                    : null,
            java.sql.Types.TIMESTAMP =>
                statement.getTimestamp(index) is { } timestamp ? ParseTimestamp(timestamp.toString()) : null,
            java.sql.Types.BINARY or java.sql.Types.VARBINARY or java.sql.Types.BLOB => statement.getBytes(index),
            _ => statement.getString(index),
        };
        // wasNull refers to the getter just called in the switch.
        return statement.wasNull() ? null : value;
    }

    /// <summary>El texto de JDBC tiene hasta 9 decimales; .NET conserva 7.</summary>
    private static DateTime ParseTimestamp(string text)
    {
        var dot = text.IndexOf('.', StringComparison.Ordinal);
        // A fraction of 9 digits such as ".123456789" is cut to ".1234567": dot + 8 keeps the dot
        // and seven digits.
        if (dot >= 0 && text.Length - dot - 1 > 7)
            text = text[..(dot + 8)];
        return DateTime.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>Avisos de la sentencia: se devuelven y quedan para <see cref="DrainMessages"/>.</summary>
    private IReadOnlyList<string> Collect(java.sql.Statement statement)
    {
        var messages = new List<string>();
        for (var warning = statement.getWarnings(); warning is not null; warning = warning.getNextWarning())
            messages.Add(warning.getMessage() ?? string.Empty);
        if (messages.Count > 0)
        {
            // Locked because Collect runs on worker threads while DrainMessages may run on
            // another.
            lock (_messages)
                _messages.AddRange(messages);
        }
        return messages;
    }

    /// <summary>Si la sentencia solo toca QTEMP (ver <see cref="TemporaryOperationGuard"/>).</summary>
    private static bool IsTemporary(string sql)
    {
        // Reuses the guard as a test: only Db2Exception means not temporary; other exceptions
        // propagate.
        try
        {
            TemporaryOperationGuard.EnsureTemporaryStatement(sql);
            return true;
        }
        catch (Db2Exception)
        {
            return false;
        }
    }

    /// <summary>Una sentencia que cambia datos o definiciones: la rechazan el perfil de solo lectura y la puerta de cambios.</summary>
    private void RequireChange(string statement)
    {
        var operation = statement.Trim();
        // Shortened for the message and the gate: a 100-character statement becomes its first 80
        // characters plus "…".
        if (operation.Length > 80)
            operation = operation[..80] + "…";

        // The read-only check comes first, so the gate is never consulted for a read-only profile.
        if (IsReadOnly)
            throw new Db2Exception($"{Textos.T("Sesion.SoloLectura")} ({operation})");

        // With no gate configured only the read-only check applies.
        _gate?.Require(operation);
    }
}
