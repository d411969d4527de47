/*
 * Builds this machine's identity from the machine name and an operating-system identifier, and
 * hands both to MachineFingerprint.FromParts. The identifier comes from MachineGuid via reg on
 * Windows, from a machine-id file on Linux, or from ioreg's IOPlatformUUID on macOS. Any failed
 * lookup, and any other OS, gives an empty string rather than an exception.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Orion.Licencias.Cliente;

namespace MibeTo.Licensing.Melretix;

/// <summary>
/// Identidad del equipo en un escritorio sin enrolamiento: el nombre y, si se puede
/// leer, el identificador estable del sistema operativo.
///
/// MAC a propósito no: cambian con cualquier adaptador virtual, lo que invalidaría
/// las activaciones de un equipo sin avisar, y su recolección es más invasiva.
///
/// El valor se calcula una única vez por instancia.
/// </summary>
public sealed class DesktopMachineFingerprint : IMachineFingerprint
{
    private readonly Lazy<string> _valor;

    public DesktopMachineFingerprint()
    {
        // Lazy's default mode runs Construir only once, even when Compute is called concurrently,
        // and only on the first call, so child processes start then rather than in the
        // constructor.
        _valor = new Lazy<string>(Construir);
    }

    public string Compute() => _valor.Value;

    private static string Construir() => MachineFingerprint.FromParts(
        Environment.MachineName,
        IdentificadorDelSistema());

    private static string IdentificadorDelSistema()
    {
        if (OperatingSystem.IsWindows())
        {
            // HKLM\SOFTWARE\Microsoft\Cryptography  MachineGuid
            return Extraer(Ejecutar("reg",
                @"query HKLM\SOFTWARE\Microsoft\Cryptography /v MachineGuid"), "REG_SZ");
        }

        if (OperatingSystem.IsLinux())
        {
            // The paths are tried in order, and the first readable one wins. Read or permission
            // errors fall through to the next path.
            foreach (string ruta in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (File.Exists(ruta))
                    {
                        return File.ReadAllText(ruta).Trim();
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            return string.Empty;
        }

        if (OperatingSystem.IsMacOS())
        {
            return Extraer(Ejecutar("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice"), "IOPlatformUUID");
        }

        return string.Empty;
    }

    /// <summary>
    /// Takes the text after the marker on the first line where that text is non-empty once
    /// surrounding spaces, '=' and quotes are stripped. For example, ioreg's line "IOPlatformUUID"
    /// = "X" leaves " = "X", which ends up as X.
    /// </summary>
    private static string Extraer(string salida, string marca)
    {
        foreach (string linea in salida.Split('\n'))
        {
            int i = linea.IndexOf(marca, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                continue;
            }

            string valor = linea[(i + marca.Length)..].Trim();
            valor = valor.TrimStart('=', ' ', '"').TrimEnd('"', ' ');
            if (valor.Length > 0)
            {
                return valor;
            }
        }

        return string.Empty;
    }

    private static string Ejecutar(string programa, string argumentos)
    {
        try
        {
            using Process? proceso = Process.Start(new ProcessStartInfo
            {
                FileName = programa,
                Arguments = argumentos,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });

            if (proceso is null)
            {
                return string.Empty;
            }

            string salida = proceso.StandardOutput.ReadToEnd();
            // ReadToEnd returns only once the child closes its output. The exit is then awaited
            // for up to 5000 ms, and a process still running after that gives empty output.
            return proceso.WaitForExit(5000) ? salida : string.Empty;
        }
        catch (Exception)
        {
            // Start failures, such as a missing program, also give an empty identifier.
            return string.Empty;
        }
    }
}
