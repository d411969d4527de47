using System.IO;
using System.Text.Json;
using MibeTo.Core.Infrastructure;
using MibeTo.Core.Security;
using Orion.Licencias.Cliente;

namespace MibeTo.Licensing.Melretix;

/// <summary>
/// Guarda los secretos de la licencia cifrados en el perfil del usuario.
///
/// Es el criterio que ya tenían las contraseñas de las conexiones: nada
/// se escribe en un fichero legible, sea en desarrollo o en producción.
/// </summary>
public sealed class ProtectedLicenseSecretStore : ILicenseSecretStore
{
    private readonly ISecretProtector _protector;
    private readonly string _path;
    /// <summary>
    /// The lock covers this instance only. It serialises the load, change and save inside Read and
    /// Write.
    /// </summary>
    private readonly Lock _gate = new();

    public ProtectedLicenseSecretStore(ISecretProtector protector, string? path = null)
    {
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _path = path ?? Path.Combine(AppPaths.ConfigDirectory, "secretos-licencia.json");
    }

    /// <summary>Dónde se guarda: la carpeta del perfil del usuario de la aplicación.</summary>
    public string FilePath => _path;

    public string? Read(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (_gate)
        {
            Dictionary<string, string> todos = Cargar();
            // A stored empty value reads as null, the same as a missing entry.
            return todos.TryGetValue(name, out string? cifrado) && !string.IsNullOrEmpty(cifrado)
                ? _protector.Unprotect(cifrado)
                : null;
        }
    }

    public void Write(string name, string? value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (_gate)
        {
            Dictionary<string, string> todos = Cargar();

            // A null or empty value deletes the entry instead of storing an empty secret.
            if (string.IsNullOrEmpty(value))
            {
                todos.Remove(name);
            }
            else
            {
                // A null from Protect is stored as empty, which Read then reports as absent.
                todos[name] = _protector.Protect(value) ?? string.Empty;
            }

            Guardar(todos);
        }
    }

    private Dictionary<string, string> Cargar()
    {
        if (!File.Exists(_path))
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        try
        {
            string json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            // Almacén ilegible: se trata como vacío y la siguiente escritura lo rehace.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (IOException)
        {
            // An unreadable file counts as empty, and the next Write overwrites it, dropping
            // whatever it held.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    private void Guardar(Dictionary<string, string> todos)
    {
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The whole file is rewritten on each Write, and access is restricted after writing.
        File.WriteAllText(_path, JsonSerializer.Serialize(todos, JsonOpciones));
        AppPaths.RestrictToCurrentUser(_path);
    }

    private static readonly JsonSerializerOptions JsonOpciones = new() { WriteIndented = true };
}
