using System.Security.Cryptography;
using System.Text.Json;
using MibeTo.Core.Infrastructure;
using MibeTo.Core.Security;

namespace MibeTo.Licensing;

/// <summary>
/// Registro del periodo de prueba que se guarda cifrado en disco: fecha de
/// la primera ejecución, última fecha vista, equipo y si se detectó que el
/// reloj del sistema fue hacia atrás.
/// </summary>
public sealed class TrialRecord
{
    /// <summary>
    /// Serialised through public setters by System.Text.Json, so renaming a property loses its
    /// stored value on the next load.
    /// </summary>
    public DateOnly FirstRun { get; set; }
    public DateOnly LastSeen { get; set; }
    public bool ClockTampered { get; set; }
    public string MachineId { get; set; } = string.Empty;
}
