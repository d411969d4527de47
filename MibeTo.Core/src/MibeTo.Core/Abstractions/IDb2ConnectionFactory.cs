using MibeTo.Core.Connections;

namespace MibeTo.Core.Abstractions;

public interface IDb2ConnectionFactory
{
    /// <summary>Proveedor concreto que respalda las conexiones (p. ej. "IBM DB2 for i").</summary>
    string ProviderName { get; }

    Task<IDb2Connection> OpenAsync(
        ConnectionProfile profile, string? password = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Failure comes back as a classified result, so the wizard can show its Reason and Suggestion.
    /// </summary>
    Task<ConnectionTestResult> TestAsync(
        ConnectionProfile profile, string? password = null, CancellationToken cancellationToken = default);
}
