// Stand-in del cliente de licencias del fabricante (Orion.Licencias.Cliente), escrito a partir de
// sus llamadas en 010_MibeToLicensing; no es el producto.
namespace Orion.Licencias.Cliente;

/// <summary>Producto y versión contra los que se piden las licencias.</summary>
public sealed class LicenseOptions
{
    public string SoftwareCode { get; init; } = string.Empty;

    public string Version { get; init; } = string.Empty;

    public int VersionMajor { get; init; }

    /// <summary>Dirección del servidor de licencias. Este stand-in no habla con ninguno: queda sin fijar.</summary>
    public Uri? BaseAddress { get; init; }
}
