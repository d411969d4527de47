namespace MibeTo.Licensing;

/// <summary>
/// This is the status of the older local-key check. It is separate from the Melretix enum with the
/// same name.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Kept first so an uninitialised status is Unknown.
    /// </summary>
    Unknown,
    /// <summary>Aún en periodo de prueba, no lanza advertencias.</summary>
    Trial,
    /// <summary>Licencia válida y vigente.</summary>
    Licensed,
    /// <summary>El periodo de prueba ha caducado y no hay licencia.</summary>
    TrialExpired,
    /// <summary>La licencia no cubre la versión actual de la aplicación.</summary>
    VersionNotCovered,
    /// <summary>La licencia no es válida (firma incorrecta o equipo distinto).</summary>
    Invalid,
    /// <summary>Se ha detectado manipulación del reloj del sistema.</summary>
    ClockTampered
}
