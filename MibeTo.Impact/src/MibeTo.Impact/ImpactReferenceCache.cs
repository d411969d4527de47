using System.Text.Json;
using System.Text.Json.Serialization;
using MibeTo.Impact.Model;

namespace MibeTo.Impact;

/// <summary>Qué referencias hay cacheadas para una biblioteca, y de cuándo.</summary>
public sealed record CachedLibraryReferences(
    string Library,
    string System,
    DateTimeOffset ReadAt,
    List<ProgramReference> References);

/// <summary>
/// Caché persistente de las referencias a archivo por biblioteca. Leer LIBFILETGT y
/// VSYSTOBJ en cada análisis tarda lo suyo en sistemas grandes y repetirlo no aporta nada:
/// las referencias solo cambian cuando se recompila algo, y recompilar ya es explícito.
/// </summary>
public sealed class ImpactReferenceCache
{
    private readonly string _folder;

    public ImpactReferenceCache(string folder)
    {
        // The folder is only checked here. It is created on the first save, so loading before any
        // save just finds no file.
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _folder = folder;
    }

    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MibeTo", "impacto");

    public async Task<CachedLibraryReferences?> LoadAsync(string system, string library, CancellationToken cancellationToken = default)
    {
        var ruta = Ruta(system, library);
        if (!File.Exists(ruta)) return null;
        try
        {
            await using var flujo = File.OpenRead(ruta);
            // Cancellation is not caught and reaches the caller.
            return await JsonSerializer.DeserializeAsync<CachedLibraryReferences>(flujo, Opciones, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Una caché corrupta jamás debe impedir analizar: se trata como inexistente.
            return null;
        }
    }

    public async Task SaveAsync(string system, string library, IReadOnlyList<ProgramReference> references, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(references);
        try
        {
            Directory.CreateDirectory(_folder);
            // The list is copied, so later changes to the caller's list don't alter what is
            // written. The library is stored upper-cased, while the system keeps its case.
            var record = new CachedLibraryReferences(library.ToUpperInvariant(), system, DateTimeOffset.Now, [.. references]);
            // File.Create truncates any existing file. A write cancelled midway leaves invalid
            // JSON, which LoadAsync later treats as missing.
            await using var flujo = File.Create(Ruta(system, library));
            await JsonSerializer.SerializeAsync(flujo, record, Opciones, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sin caché no se pierde nada funcional: el análisis simplemente es más lento la próxima vez.
        }
    }

    /// <summary>Borra la caché de una biblioteca (se usa tras recompilar en ella).</summary>
    public void Invalidate(string system, string library)
    {
        try
        {
            var ruta = Ruta(system, library);
            if (File.Exists(ruta)) File.Delete(ruta);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private string Ruta(string system, string library)
    {
        // Distinct pairs can share a file: ("A_B", "C") and ("A", "B_C") both give A_B_C.json.
        return Path.Combine(_folder, Limpiar(system) + "_" + Limpiar(library) + ".json");
    }

    private static string Limpiar(string valor)
    {
        var sb = new System.Text.StringBuilder(valor.Length);
        foreach (var c in valor.Trim().ToUpperInvariant())
        {
            // Case and punctuation are ignored, so "my.lib" and "MY_LIB" both become MY_LIB.
            sb.Append(char.IsLetterOrDigit(c) ? c : '_');
        }
        // Empty or blank names still yield a usable file name.
        return sb.Length == 0 ? "SIN_NOMBRE" : sb.ToString();
    }

    private static readonly JsonSerializerOptions Opciones = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}
