/*
 * Stores the structure of a `LibraryModel` as indented JSON files on disk and reads it back.
 * Instance members work inside one directory chosen at construction. `SaveAsync` builds a file
 * name from the caller's name, or from the model's system name, library name and capture time,
 * replaces any characters the file system rejects and writes the file there. `List` returns the
 * files with the shared extension, newest first. Static members take a full path instead, and
 * every route uses the same serializer options, so all saved files load alike.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MibeTo.Core.Infrastructure;
using MibeTo.Core.Model;

namespace MibeTo.Compare;

/// <summary>
/// Repositorio de instantáneas: guarda y recupera la estructura de una biblioteca (o de objetos
/// seleccionados) serializada en JSON.
/// </summary>
public sealed class SnapshotStore
{
    /// <summary>
    /// `SaveAsync` appends this double extension, and `List` filters on it and strips it to get the
    /// display name. A file written by `SaveToFileAsync` without it is therefore not listed.
    /// </summary>
    public const string FileExtension = ".odbsnap.json";

    private readonly string _directory;

    /// <summary>
    /// Every save and load uses these options. Enums are written by name and null properties are
    /// left out, so reading back depends on the same enum converter.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public SnapshotStore(string? directory = null)
    {
        // A null argument falls back to `AppPaths.SnapshotDirectory`. The folder is not created
        // here; it is created on the first save.
        _directory = directory ?? AppPaths.SnapshotDirectory;
    }

    public string Directory => _directory;

    /// <summary>Guarda una instantánea con un nombre explícito o, si se omite, con la fecha de captura.</summary>
    public async Task<string> SaveAsync(LibraryModel model, string? name = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Creating a directory that already exists does nothing, so this runs on every save.
        System.IO.Directory.CreateDirectory(_directory);

        // With SystemName S1 and Name LIB1 and no explicit name, the base name is
        // S1-LIB1-yyyyMMdd-HHmmss, using the capture time in local time.
        string baseName = SanitizeFileName(name ?? BuildDefaultName(model));
        string path = Path.Combine(_directory, baseName + FileExtension);

        // `File.Create` replaces an existing file with the same name.
        await using FileStream stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, model, Options, cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>Guarda una instantánea en una ruta concreta, sin añadir la extensión ni el nombre por defecto.</summary>
    public static async Task SaveToFileAsync(LibraryModel model, string path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        // `GetDirectoryName` returns null or empty for a bare file name. In that case the file
        // goes to the current directory and no folder is created.
        string? folder = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
        {
            System.IO.Directory.CreateDirectory(folder);
        }

        await using FileStream stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, model, Options, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Carga una instantánea a partir de su ruta completa.</summary>
    public static async Task<LibraryModel> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        // Checked first so that a missing file produces a message that includes the path.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"No se encontró la instantánea '{path}'.", path);
        }

        await using FileStream stream = File.OpenRead(path);
        LibraryModel? model = await JsonSerializer.DeserializeAsync<LibraryModel>(stream, Options, cancellationToken)
                                                  .ConfigureAwait(false);
        // A file containing the JSON literal null deserializes to null, which is turned into
        // `InvalidDataException` here. Malformed JSON makes the deserializer throw `JsonException`
        // instead.
        return model ?? throw new InvalidDataException($"El archivo '{path}' no contiene una instantánea válida.");
    }

    /// <summary>Lista las instantáneas guardadas, de la más reciente a la más antigua.</summary>
    public IReadOnlyList<SnapshotInfo> List()
    {
        // A store that has never saved has no directory yet, so this returns an empty list instead
        // of letting enumeration throw.
        if (!System.IO.Directory.Exists(_directory))
        {
            return Array.Empty<SnapshotInfo>();
        }

        // Files are sorted by UTC write time, but `SavedAt` reports local time. `Name` is the file
        // name with the extension removed, so S1-LIB1-stamp.odbsnap.json lists as S1-LIB1-stamp.
        return [.. System.IO.Directory.EnumerateFiles(_directory, "*" + FileExtension)
                        .Select(f => new FileInfo(f))
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .Select(f => new SnapshotInfo(
                            Name: Path.GetFileName(f.Name).Replace(FileExtension, string.Empty, StringComparison.Ordinal),
                            Path: f.FullName,
                            SavedAt: f.LastWriteTime,
                            SizeInBytes: f.Length))];
    }

    /// <summary>
    /// Returns false instead of throwing when the file is absent. It accepts any path, not only
    /// files in this store's directory.
    /// </summary>
    public static bool Delete(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        File.Delete(path);
        return true;
    }

    private static string BuildDefaultName(LibraryModel model)
    {
        // The invariant culture keeps the digits and format fixed whatever the current culture is.
        string stamp = model.CapturedAt.ToLocalTime().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // SystemName is left out of the name when it is null or empty, giving LIB1-stamp.
        return string.IsNullOrEmpty(model.SystemName)
            ? $"{model.Name}-{stamp}"
            : $"{model.SystemName}-{model.Name}-{stamp}";
    }

    private static string SanitizeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes an underscore, so a/b turns into a_b. A result that is
        // empty or only whitespace falls back to snapshot.
        string sanitized = new(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "snapshot" : sanitized;
    }
}

/// <summary>Metadatos de una instantánea guardada en disco.</summary>
public sealed record SnapshotInfo(string Name, string Path, DateTime SavedAt, long SizeInBytes);
