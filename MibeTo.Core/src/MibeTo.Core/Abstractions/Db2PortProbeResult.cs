namespace MibeTo.Core.Abstractions;

/// <summary>
/// Resultado de comprobar si un puerto TCP responde, antes de pedir
/// ninguna credencial. Distingue casos que, como «error de conexión»,
/// no dirían si el servidor de Db2 está apagado o si el host no se
/// resuelve.
/// </summary>
public enum Db2PortProbeResult
{
    /// <summary>No se ha comprobado.</summary>
    Unknown,

    /// <summary>El puerto acepta conexiones: hay un servidor escuchando.</summary>
    Answered,

    /// <summary>El sistema responde pero el puerto está cerrado: servidor parado.</summary>
    Refused,

    /// <summary>No hay contestación en el tiempo asignado.</summary>
    TimedOut,

    /// <summary>El nombre del servidor no se ha podido resolver.</summary>
    NameNotResolved,

    /// <summary>Otro error de red que no es un rechazo ni nombre sin resolver.</summary>
    Unreachable
}
