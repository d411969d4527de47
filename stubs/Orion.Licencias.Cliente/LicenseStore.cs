// Stand-in del cliente de licencias del fabricante (Orion.Licencias.Cliente), escrito a partir de
// sus llamadas en 010_MibeToLicensing; no es el producto.
using System.Text.Json;

namespace Orion.Licencias.Cliente;

/// <summary>Dónde guarda el cliente los secretos de la licencia (la clave), cifrados por quien lo implemente.</summary>
public interface ILicenseSecretStore
{
    string? Read(string name);

    void Write(string name, string? value);
}

/// <summary>
/// Almacén local de la licencia: el estado en un fichero JSON y la clave en el almacén de secretos.
/// </summary>
public sealed class LicenseStore
{
    internal const string KeySecret = "license-key";

    private readonly string _path;
    private readonly ILicenseSecretStore _secrets;

    public LicenseStore(string path, ILicenseSecretStore secrets)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(secrets);
        _path = path;
        _secrets = secrets;
    }

    /// <summary>El estado guardado; <c>null</c> si no hay ninguno. Lanza si el fichero no se puede leer.</summary>
    internal StoredLicense? Read() => File.Exists(_path)
        ? JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(_path))
        : null;

    internal string? ReadKey() => _secrets.Read(KeySecret);
}

/// <summary>Lo que el fichero de estado guarda de la licencia.</summary>
internal sealed class StoredLicense
{
    public string? SoftwareCode { get; set; }
    public string? Fingerprint { get; set; }
    public string? Holder { get; set; }
    public bool IsTrial { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
    public int MaxActivations { get; set; }
    public int ActiveDevices { get; set; }
}
