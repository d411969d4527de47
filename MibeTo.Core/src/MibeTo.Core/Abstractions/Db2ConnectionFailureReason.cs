namespace MibeTo.Core.Abstractions;

/// <summary>
/// Causa de un fallo de conexión, ya traducida a algo que un usuario y
/// su soporte técnico puedan entender. Sirve para que el asistente no
/// muestre el mensaje en bruto del proveedor.
/// </summary>
public enum Db2ConnectionFailureReason
{
    /// <summary>No se ha podido clasificar la causa.</summary>
    Unknown,

    /// <summary>El nombre del servidor no se resuelve en DNS.</summary>
    HostNotFound,

    /// <summary>El host no responde a nivel de red.</summary>
    HostUnreachable,

    /// <summary>El sistema responde, pero los servidores de host no están arrancados.</summary>
    HostServersNotStarted,

    /// <summary>Perfil de usuario o contraseña incorrectos.</summary>
    InvalidCredentials,

    /// <summary>El perfil existe pero está deshabilitado.</summary>
    UserProfileDisabled,

    /// <summary>La contraseña está caducada.</summary>
    PasswordExpired,

    /// <summary>Falla la negociación TLS.</summary>
    TlsError,

    /// <summary>TLS no está configurado en el servidor.</summary>
    TlsNotConfigured,

    /// <summary>El servidor exige TLS y el cliente ha negociado en claro.</summary>
    TlsRequired,

    /// <summary>Se ha agotado el tiempo de espera.</summary>
    Timeout,

    /// <summary>Sin autorización sobre el objeto al que apunta la sesión.</summary>
    NotAuthorized,

    /// <summary>El objeto al que apunta la sesión no existe.</summary>
    ObjectNotFound,

    /// <summary>Otro nombre de <see cref="HostServersNotStarted"/>.</summary>
    HostServersUnavailable = HostServersNotStarted,

    /// <summary>Otro nombre de <see cref="UserProfileDisabled"/>.</summary>
    UserDisabled = UserProfileDisabled,

    /// <summary>Otro nombre de <see cref="TlsRequired"/>: el sistema no admite conexiones sin cifrar.</summary>
    TlsNotSupported = TlsRequired,

    /// <summary>Otro nombre de <see cref="TlsError"/>.</summary>
    TlsHandshake = TlsError,

    /// <summary>Otro nombre de <see cref="Timeout"/>.</summary>
    ConnectionTimeout = Timeout,

    /// <summary>Otro nombre de <see cref="NotAuthorized"/>.</summary>
    AuthorizationFailure = NotAuthorized
}
