/*
 * Opens Db2 for i connections through the JTOpen driver and probes them for connection tests. Both
 * OpenAsync and TestAsync first run a network preflight and then share OpenCoreAsync, which
 * resolves the password, builds the connection and disposes it if opening fails. OpenAsync reports
 * failures by throwing, whereas TestAsync turns them into a ConnectionTestResult with a suggestion
 * chosen by failure reason. The injected store, logger and gate are fixed at construction and
 * handed to each connection.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Connections;
using MibeTo.Core.Model;

namespace MibeTo.Data.JtOpen;

/// <summary>
/// Fábrica de conexiones a Db2 for i sobre el driver JTOpen, ejecutado mediante
/// IKVM en el mismo proceso.
/// </summary>
public sealed class JtOpenConnectionFactory : IDb2ConnectionFactory
{
    /// <summary>
    /// Optional source of saved passwords; when it is null, only the password passed by the caller
    /// is used.
    /// </summary>
    private readonly IConnectionStore? _store;
    private readonly ILogger<JtOpenConnectionFactory> _logger;
    /// <summary>
    /// Optional, passed unchanged to every connection this factory creates.
    /// </summary>
    private readonly IChangeGate? _gate;

    /// <summary>
    /// Every dependency is optional, and a missing logger is replaced by the no-op NullLogger so
    /// that logging calls never need null checks.
    /// </summary>
    public JtOpenConnectionFactory(
        IConnectionStore? store = null,
        ILogger<JtOpenConnectionFactory>? logger = null,
        IChangeGate? gate = null)
    {
        _store = store;
        _logger = logger ?? NullLogger<JtOpenConnectionFactory>.Instance;
        _gate = gate;
    }

    public string ProviderName => $"JTOpen (IBM Toolbox for Java) {JtOpenVersion} sobre IKVM";

    /// <summary>Versión del driver JTOpen que se carga.</summary>
    public static string JtOpenVersion => "21.0.7";

    /// <inheritdoc />
    public async Task<IDb2Connection> OpenAsync(
        ConnectionProfile profile,
        string? password = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Sondeo previo de red: descarta la conexión antes de cargar el driver
        // y con un motivo que se distingue de unas credenciales mal escritas.
        var doubt = await ConnectionPreflight.CheckAsync(profile, cancellationToken).ConfigureAwait(false);
        // A null result from the preflight means no objection, and the real open goes ahead.
        if (doubt is { } d)
        {
            _logger.LogWarning("El sondeo previo descartó la conexión a {Host}: {Reason}", profile.Host, d.Reason);
            throw new Db2ConnectionException(d.Reason, d.Detail);
        }

        return await OpenCoreAsync(profile, password, cancellationToken).ConfigureAwait(false);
    }

    private async Task<IDb2Connection> OpenCoreAsync(
        ConnectionProfile profile,
        string? password,
        CancellationToken cancellationToken)
    {
        // An explicit password wins even when it is empty; the store is consulted only when the
        // caller passes null.
        string? effectivePassword = password ?? _store?.GetPassword(profile);
        var connection = new JtOpenDb2Connection(profile, effectivePassword, _logger, _gate);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // Disposes the half-opened connection before rethrowing; the bare throw keeps the
            // original exception and its stack trace.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Sigue el mismo camino que la conexión real (<see cref="OpenCoreAsync"/>):
    /// sondeo previo de red y apertura completa. La prueba no es una sesión de
    /// trabajo, así que la conexión se cierra a continuación.
    /// </remarks>
    public async Task<ConnectionTestResult> TestAsync(
        ConnectionProfile profile,
        string? password = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // The timing covers both the preflight and the full open, so a refused preflight also
        // reports how long it took.
        var stopwatch = Stopwatch.StartNew();

        var doubt = await ConnectionPreflight.CheckAsync(profile, cancellationToken).ConfigureAwait(false);
        // A preflight refusal is reported as a failed result rather than thrown, unlike in
        // OpenAsync.
        if (doubt is { } d)
        {
            stopwatch.Stop();
            _logger.LogWarning("El sondeo previo descartó la conexión a {Host}: {Reason}", profile.Host, d.Reason);
            return ConnectionTestResult.Fail(d.Reason, d.Detail, SuggestionFor(d.Reason, profile), stopwatch.Elapsed);
        }

        try
        {
            // await using closes the test connection when the try block exits, after its
            // properties have been copied into the result.
            await using var connection = await OpenCoreAsync(profile, password, cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();
            return new ConnectionTestResult(
                true,
                $"Conexión correcta con {connection.SystemName} " +
                $"({connection.Release.ToDisplayString()}) como {connection.UserName}.",
                Elapsed: stopwatch.Elapsed)
            {
                SystemName = connection.SystemName,
                Release = connection.Release,
                UserName = connection.UserName,
            };
        }
        catch (Db2ConnectionException ex)
        {
            // Known connection failures keep their classified reason, so SuggestionFor can pick
            // matching advice.
            stopwatch.Stop();
            _logger.LogWarning("Falló la prueba de conexión a {Host}: {Reason}", profile.Host, ex.Reason);
            return ConnectionTestResult.Fail(ex.Reason, ex.Message, SuggestionFor(ex.Reason, profile), stopwatch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported as a failed test; this catch must stay
            // ahead of the general Exception catch, which would otherwise absorb it.
            throw;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Error inesperado al probar la conexión a {Host}", profile.Host);
            // Unexpected errors are reported as Unknown, with no suggestion attached.
            return ConnectionTestResult.Fail(
                Db2ConnectionFailureReason.Unknown,
                $"Error inesperado al conectar: {ex.Message}",
                elapsed: stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Picks advice text by failure reason, filling in values from the profile. For example, with
    /// UseTls set, the timeout advice names port 9471 instead of 8471. Reasons not listed get the
    /// general advice to review the connection data.
    /// </summary>
    private static string? SuggestionFor(Db2ConnectionFailureReason reason, ConnectionProfile profile) => reason switch
    {
        Db2ConnectionFailureReason.HostNotFound =>
            "Pruebe con la dirección IP en lugar del nombre, o revise la configuración de DNS.",
        Db2ConnectionFailureReason.HostServersUnavailable =>
            "En una sesión 5250 del IBM i ejecute: STRHOSTSVR SERVER(*ALL) y compruebe con NETSTAT *CNN que escuchan los puertos " +
            JtOpenConnectionBuilder.DescribeRequiredPorts(profile.UseTls) + ".",
        Db2ConnectionFailureReason.HostUnreachable =>
            "Compruebe la red: haga ping al sistema y revise la VPN y el cortafuegos.",
        Db2ConnectionFailureReason.InvalidCredentials =>
            "Revise el usuario y la contraseña. Recuerde que el IBM i deshabilita el perfil tras varios intentos fallidos (QMAXSIGN).",
        Db2ConnectionFailureReason.UserDisabled =>
            $"Pida al administrador: CHGUSRPRF USRPRF({profile.User.ToUpperInvariant()}) STATUS(*ENABLED)",
        Db2ConnectionFailureReason.PasswordExpired =>
            "Inicie sesión en el IBM i (por 5250 o ACS) para cambiar la contraseña y vuelva a intentarlo.",
        Db2ConnectionFailureReason.TlsNotSupported =>
            "Active la casilla TLS en esta conexión: el sistema solo acepta conexiones cifradas.",
        Db2ConnectionFailureReason.TlsNotConfigured =>
            "Desactive la casilla TLS para conectarse sin cifrar, o pida al administrador que configure SSL para los host servers en el Digital Certificate Manager y reinicie los servicios con ENDHOSTSVR *ALL y STRHOSTSVR *ALL.",
        Db2ConnectionFailureReason.TlsHandshake =>
            "Si el IBM i no tiene configurado TLS en los host servers, desmarque la opción TLS. Si sí lo tiene, el certificado debe estar firmado por una autoridad reconocida por el sistema.",
        Db2ConnectionFailureReason.ConnectionTimeout =>
            "Compruebe que el sistema está encendido y responde (haga ping) y que el cortafuegos no está descartando en silencio el tráfico al puerto " +
            $"{(profile.UseTls ? JtOpenConnectionBuilder.SecureDatabasePort : JtOpenConnectionBuilder.DatabasePort)}. " +
            $"Si el sistema sí contesta pero el inicio de sesión va lento, suba el tiempo de espera del perfil (ahora {profile.ConnectTimeoutSeconds} s).",
        Db2ConnectionFailureReason.AuthorizationFailure =>
            "El perfil necesita al menos autorización *USE sobre las bibliotecas que quiere consultar.",
        _ => "Revise los datos de la conexión y que los host servers del IBM i estén activos.",
    };
}
