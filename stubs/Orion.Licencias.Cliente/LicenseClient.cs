// Stand-in del cliente de licencias del fabricante (Orion.Licencias.Cliente), escrito a partir de
// sus llamadas en 010_MibeToLicensing; no es el producto.
namespace Orion.Licencias.Cliente;

/// <summary>
/// Cliente del servidor de licencias. El servidor no está al alcance y su stand-in lo rechaza todo:
/// cada petición vuelve con el motivo del rechazo, sin salir de este proceso.
/// </summary>
public sealed class LicenseClient
{
    private readonly LicenseOptions _options;

    public LicenseClient(LicenseOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    /// <summary>Envía la operación; devuelve el motivo con que el servidor la rechaza.</summary>
    internal Task<string> SendAsync(string operation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(
            $"El servidor de licencias rechazó la solicitud ({operation}) de {_options.SoftwareCode} {_options.Version}.");
    }
}
