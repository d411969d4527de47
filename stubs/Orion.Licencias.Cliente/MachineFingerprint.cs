// Stand-in del cliente de licencias del fabricante (Orion.Licencias.Cliente), escrito a partir de
// sus llamadas en 010_MibeToLicensing; no es el producto.
using System.Security.Cryptography;
using System.Text;

namespace Orion.Licencias.Cliente;

/// <summary>Identidad del equipo al que se enlaza una licencia.</summary>
public interface IMachineFingerprint
{
    string Compute();
}

public static class MachineFingerprint
{
    /// <summary>Huella estable de las partes dadas: SHA-256 de las partes, en hexadecimal.</summary>
    public static string FromParts(params string[] parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        string texto = string.Join('\n', parts.Select(p => (p ?? string.Empty).Trim().ToUpperInvariant()));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto)));
    }
}
