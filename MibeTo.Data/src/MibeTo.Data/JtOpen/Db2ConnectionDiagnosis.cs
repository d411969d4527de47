using System.Globalization;
using System.Text.RegularExpressions;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Connections;

namespace MibeTo.Data.JtOpen;

/// <summary>
/// Traduce lo que dicen la red y el driver al abrir una conexión a un
/// <see cref="Db2ConnectionFailureReason"/> y a un texto para el usuario.
/// </summary>
internal static partial class Db2ConnectionDiagnosis
{
    /// <summary>SQLCODE de un inicio de sesión rechazado; el motivo va en el mensaje.</summary>
    private const int SecurityFailure = -30082;

    /// <summary>Los puertos de los host servers, de menor a mayor: «8470, 8471 y 8476».</summary>
    public static string DescribePorts(bool useTls) => DescribePorts(JtOpenConnectionBuilder.RequiredPorts(useTls));

    public static string DescribePorts(IEnumerable<int> ports)
    {
        // Ports are sorted numerically and formatted without culture separators. For example,
        // [8476, 8470] gives "8470 y 8476", one port gives just "8470", and none gives an empty
        // string.
        var texts = ports.Order().Select(p => p.ToString(CultureInfo.InvariantCulture)).ToArray();
        return texts.Length <= 1
            ? string.Concat(texts)
            : string.Join(", ", texts[..^1]) + " y " + texts[^1];
    }

    /// <summary>Causa de un error del driver al abrir la conexión.</summary>
    public static Db2ConnectionFailureReason Classify(java.sql.SQLException ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        var message = ex.getMessage() ?? string.Empty;

        // For a rejected sign-on only the reason number matters. A missing or unlisted number,
        // including 24, yields InvalidCredentials.
        if (ex.getErrorCode() == SecurityFailure)
        {
            // Motivos del rechazo: 1 contraseña caducada, 19 perfil inhabilitado, 24 usuario o contraseña.
            var reason = SecurityReason().Match(message);
            return (reason.Success ? reason.Groups[1].Value : string.Empty) switch
            {
                "1" => Db2ConnectionFailureReason.PasswordExpired,
                "19" => Db2ConnectionFailureReason.UserDisabled,
                _ => Db2ConnectionFailureReason.InvalidCredentials,
            };
        }

        // These checks look for Java exception names inside the driver message, and the first
        // match wins. A message naming both ConnectException and SSL is classed as
        // HostServersUnavailable. "SSL" matches in any case, "TLS" only in upper case.
        if (message.Contains("UnknownHostException", StringComparison.Ordinal))
            return Db2ConnectionFailureReason.HostNotFound;
        if (message.Contains("ConnectException", StringComparison.Ordinal))
            return Db2ConnectionFailureReason.HostServersUnavailable;
        if (message.Contains("SocketTimeoutException", StringComparison.Ordinal))
            return Db2ConnectionFailureReason.ConnectionTimeout;
        if (message.Contains("NoRouteToHostException", StringComparison.Ordinal))
            return Db2ConnectionFailureReason.HostUnreachable;
        if (message.Contains("SSL", StringComparison.OrdinalIgnoreCase) || message.Contains("TLS", StringComparison.Ordinal))
            return Db2ConnectionFailureReason.TlsHandshake;
        // The authorization check comes only after every text match has failed.
        if (ex.getErrorCode() == -551 || ex.getSQLState() == "42501")
            return Db2ConnectionFailureReason.AuthorizationFailure;

        return Db2ConnectionFailureReason.Unknown;
    }

    /// <summary>Texto para el usuario: la causa y, detrás, el mensaje del driver.</summary>
    public static string Describe(Db2ConnectionFailureReason reason, ConnectionProfile profile, java.sql.SQLException ex)
    {
        var cause = reason switch
        {
            Db2ConnectionFailureReason.InvalidCredentials => "usuario o contraseña incorrectos",
            Db2ConnectionFailureReason.PasswordExpired => "la contraseña ha caducado",
            Db2ConnectionFailureReason.UserDisabled => "el perfil de usuario está inhabilitado",
            Db2ConnectionFailureReason.HostNotFound => "el nombre del sistema no se resuelve",
            Db2ConnectionFailureReason.HostServersUnavailable => "los host servers no atienden",
            Db2ConnectionFailureReason.HostUnreachable => "el sistema no es accesible por la red",
            Db2ConnectionFailureReason.ConnectionTimeout => "se agotó el tiempo de espera",
            Db2ConnectionFailureReason.TlsHandshake => "falló la negociación TLS",
            Db2ConnectionFailureReason.AuthorizationFailure => "el perfil no tiene autorización",
            _ => "error del driver",
        };
        // The driver message is appended unchanged after the translated cause.
        return $"No se pudo conectar con {profile.Host} ({cause}): {ex.getMessage()}";
    }

    [GeneratedRegex(@"reason (\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex SecurityReason();
}
