namespace MibeTo.Licensing.Melretix;

/// <summary>
/// Situación de la licencia de este equipo para Melretix DB2 Studio.
///
/// Se mantiene separada del enum <see cref="LicenseStatus"/> del control antiguo:
/// ese trata de claves firmadas localmente y este es el de la clave servida
/// por Melretix.
/// </summary>
public enum LicenseStatus
{
    /// <summary>Nadie ha activado todavía ni pedido la prueba en este equipo.</summary>
    NotActivated,

    /// <summary>Prueba activa enlazada a este equipo.</summary>
    Trial,

    /// <summary>Licencia válida.</summary>
    Licensed,

    /// <summary>La última revalidación (más el periodo de cortesía en caso de trial) está superada.</summary>
    RevalidationAdvised,

    /// <summary>La revalidación ha vencido: hay que conectar con el servidor.</summary>
    RevalidationOverdue,

    /// <summary>La licencia o la prueba han caducado.</summary>
    Expired,

    /// <summary>El servidor la ha dado por revocada o suspendida.</summary>
    Revoked,

    /// <summary>La clave guardada no es válida para este producto o este equipo, o no hay forma de leerla.</summary>
    Invalid,
}

/// <summary>
/// La foto de la licencia con la que trabaja la interfaz: lo que existe, a qué equipo
/// está enlazada, cuánto queda y si la consulta caduca pronto.
/// </summary>
public sealed class LicenseSnapshot
{
    /// <summary>
    /// Describir, the None text and the mapping in License360Service all switch on this value, so
    /// adding a member means updating them.
    /// </summary>
    public required LicenseStatus Status { get; init; }

    /// <summary>Texto listo para mostrar.</summary>
    public required string Message { get; init; }

    public string? Holder { get; init; }

    /// <summary>Los últimos caracteres de la clave: lo que cabe en un informe o en la ventana.</summary>
    public string? KeySuffix { get; init; }

    public bool IsTrial { get; init; }

    public int? DaysLeft { get; init; }

    /// <summary>Fin de la licencia o del trial; <c>null</c> si es perpetua.</summary>
    public DateTimeOffset? ExpiresOn { get; init; }

    public int MaxActivations { get; init; }

    public int ActiveDevices { get; init; }

    public string MachineFingerprint { get; init; } = string.Empty;

    /// <summary>Estado con el que se puede trabajar de pleno (el aviso ya es otra cosa).</summary>
    public bool HasFullAccess => Status is LicenseStatus.Licensed
        or LicenseStatus.Trial or LicenseStatus.RevalidationAdvised;

    /// <summary>
    /// HasFullAccess excludes RevalidationOverdue, Expired, Revoked, Invalid and NotActivated.
    /// NeedsAttention is therefore false only for Licensed and Trial.
    /// </summary>
    public bool NeedsAttention => !HasFullAccess || Status == LicenseStatus.RevalidationAdvised;

    /// <summary>
    /// The message matches Describir's default text, so both paths show the same wording for this
    /// state.
    /// </summary>
    public static LicenseSnapshot None(string fingerprint) => new()
    {
        Status = LicenseStatus.NotActivated,
        Message = "Este equipo no tiene ninguna licencia activada.",
        MachineFingerprint = fingerprint,
    };
}

/// <summary>Resultado de activar, revalidar, liberar o iniciar la prueba.</summary>
public sealed record LicenseOperationResult(bool Success, string Message, LicenseSnapshot State);
