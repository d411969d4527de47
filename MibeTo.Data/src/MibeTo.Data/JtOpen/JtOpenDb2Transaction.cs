using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MibeTo.Core.Abstractions;

namespace MibeTo.Data.JtOpen;

internal sealed class JtOpenDb2Transaction : IDb2Transaction
{
    private readonly java.sql.Connection _connection;
    private readonly ILogger _logger;
    private bool _completed;

    public JtOpenDb2Transaction(java.sql.Connection connection, ILogger logger)
    {
        _connection = connection;
        _logger = logger;
    }

    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        if (_completed)
        {
            return;
        }

        await JdbcBlock.RunAsync(() =>
        {
            _connection.commit();
            _connection.setAutoCommit(true);
        }, ct: cancellationToken).ConfigureAwait(false);
        _completed = true;
    }

    public async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        if (_completed)
        {
            return;
        }

        _completed = true;
        await JdbcBlock.RunAsync(() =>
        {
            _connection.rollback();
            _connection.setAutoCommit(true);
        }, ct: cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (_completed)
        {
            return;
        }

        try
        {
            await RollbackAsync().ConfigureAwait(false);
        }
        catch (Db2Exception ex)
        {
            _logger.LogWarning(ex, "No se pudo deshacer la transacción al liberarla.");
        }
    }
}
