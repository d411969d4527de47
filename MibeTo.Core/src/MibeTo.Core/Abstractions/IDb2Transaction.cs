/*
 * Transaction returned by IDb2Connection.BeginTransactionAsync, ended by committing or rolling
 * back its work.
 */
namespace MibeTo.Core.Abstractions;

public interface IDb2Transaction : IAsyncDisposable
{
    Task CommitAsync(CancellationToken cancellationToken = default);
    Task RollbackAsync(CancellationToken cancellationToken = default);
}
