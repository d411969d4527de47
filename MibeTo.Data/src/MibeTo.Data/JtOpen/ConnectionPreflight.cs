using System.Net;
using System.Net.Sockets;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Connections;

namespace MibeTo.Data.JtOpen;

/// <summary>Objeción del sondeo previo: la causa y el texto para el usuario.</summary>
internal sealed record PreflightDoubt(Db2ConnectionFailureReason Reason, string Detail);

/// <summary>
/// Sondeo de red antes de cargar el driver: resuelve el sistema y prueba los
/// puertos de los host servers que la conexión necesita. Así un host server
/// parado o un nombre que no se resuelve no se confunden con unas
/// credenciales mal escritas.
/// </summary>
internal static class ConnectionPreflight
{
    /// <summary>Espera de cada puerto cuando el perfil no fija la suya.</summary>
    private const int DefaultProbeSeconds = 5;

    /// <returns><see langword="null"/> si todos los puertos contestan.</returns>
    public static async Task<PreflightDoubt?> CheckAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // A null or blank host becomes HostNotFound without any network traffic.
        var host = profile.Host?.Trim() ?? string.Empty;
        if (host.Length == 0)
            return new PreflightDoubt(Db2ConnectionFailureReason.HostNotFound,
                "El perfil de conexión no indica el sistema (host).");

        IPAddress[] addresses;
        // A literal IP address skips DNS, so it can never fail as an unresolvable name.
        if (IPAddress.TryParse(host, out var address))
        {
            addresses = [address];
        }
        else
        {
            try
            {
                addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
            }
            catch (SocketException)
            {
                // A resolver error is treated like an empty answer, so both give the same
                // HostNotFound doubt; cancellation is not caught and propagates.
                addresses = [];
            }
            if (addresses.Length == 0)
                return new PreflightDoubt(Db2ConnectionFailureReason.HostNotFound,
                    $"El nombre «{host}» no se resuelve en ninguna dirección.");
        }

        // A zero or negative profile timeout falls back to 5 s; the same value limits each port
        // and appears in the message.
        var seconds = profile.ConnectTimeoutSeconds > 0 ? profile.ConnectTimeoutSeconds : DefaultProbeSeconds;
        var ports = JtOpenConnectionBuilder.RequiredPorts(profile.UseTls);
        // All ports are probed at once, so the total wait is about one timeout rather than one per
        // port. Task.WhenAll keeps order, so results[i] belongs to ports[i].
        var results = await Task.WhenAll(ports.Select(port =>
            ProbeAsync(addresses, port, TimeSpan.FromSeconds(seconds), cancellationToken))).ConfigureAwait(false);

        int[] PortsWith(Db2PortProbeResult result) =>
            ports.Where((_, i) => results[i] == result).ToArray();

        // The order of these checks sets priority: unreachable beats timed out, which beats
        // refused. A single port in a worse state decides the reason.
        if (results.Any(r => r is Db2PortProbeResult.Unreachable or Db2PortProbeResult.NameNotResolved))
            return new PreflightDoubt(Db2ConnectionFailureReason.HostUnreachable,
                $"El sistema {host} no es accesible por la red.");

        if (PortsWith(Db2PortProbeResult.TimedOut) is { Length: > 0 } silent)
            return new PreflightDoubt(Db2ConnectionFailureReason.ConnectionTimeout,
                $"El sistema {host} no contesta en {Ports(silent)} en {seconds} s.");

        if (PortsWith(Db2PortProbeResult.Refused) is { Length: > 0 } refused)
            return new PreflightDoubt(Db2ConnectionFailureReason.HostServersUnavailable,
                $"El sistema {host} responde, pero nadie escucha en {Ports(refused)}: " +
                "los host servers no están arrancados.");

        return null;
    }

    private static string Ports(int[] ports)
        => (ports.Length == 1 ? "el puerto " : "los puertos ") + Db2ConnectionDiagnosis.DescribePorts(ports);

    /// <summary>Si un puerto acepta conexiones en alguna de las direcciones del sistema.</summary>
    private static async Task<Db2PortProbeResult> ProbeAsync(
        IPAddress[] addresses, int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            // Each address is tried in turn; the first one that accepts makes the port Answered.
            await socket.ConnectAsync(addresses, port, timeoutSource.Token).ConfigureAwait(false);
            return Db2PortProbeResult.Answered;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when CancelAfter fires. A cancellation from the caller is not caught
            // here and propagates out of CheckAsync.
            return Db2PortProbeResult.TimedOut;
        }
        catch (SocketException ex)
        {
            // Refused means the host answered but nothing listens on the port. Any socket error
            // not listed counts as unreachable.
            return ex.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => Db2PortProbeResult.Refused,
                SocketError.TimedOut => Db2PortProbeResult.TimedOut,
                SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => Db2PortProbeResult.NameNotResolved,
                _ => Db2PortProbeResult.Unreachable,
            };
        }
    }
}
