using System.Collections.Concurrent;
using PdfSharpCore.Fonts;

namespace MibeTo.Reports;

/// <summary>
/// Resuelve las fuentes que usa el reporte PDF.
///
/// Busca los archivos en las rutas habituales de Windows y Linux y lanza un error
/// claro si no encuentra ninguno.
/// </summary>
public sealed class DravonixFontResolver : IFontResolver
{
    /// <summary>
    /// Any family other than this one is resolved as Sans, so callers can ask for any family name
    /// without failing.
    /// </summary>
    public const string Sans = "Arial";
    public const string Mono = "Consolas";

    /// <summary>
    /// Font bytes per face key such as "Arial:1", read from disk once and then shared by every
    /// document in the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> Cache = new(StringComparer.Ordinal);

    /// <summary>Archivos candidatos por fuente y trazo, en orden de preferencia.</summary>
    private static readonly Dictionary<string, string[]> Candidatas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Arial:0"] = ["arial.ttf", "LiberationSans-Regular.ttf", "DejaVuSans.ttf", "FreeSans.ttf"],
        ["Arial:1"] = ["arialbd.ttf", "LiberationSans-Bold.ttf", "DejaVuSans-Bold.ttf", "FreeSansBold.ttf"],
        ["Consolas:0"] = ["consola.ttf", "LiberationMono-Regular.ttf", "DejaVuSansMono.ttf", "FreeMono.ttf"],
        ["Consolas:1"] = ["consolab.ttf", "LiberationMono-Bold.ttf", "DejaVuSansMono-Bold.ttf", "FreeMonoBold.ttf"]
    };

    /// <summary>Carpetas habituales de Linux donde hay fuentes TrueType.</summary>
    private static readonly string[] CarpetasLinux =
    [
        "/usr/share/fonts",
        "/usr/local/share/fonts",
        "/usr/share/fonts/truetype"
    ];

    /// <summary>
    /// Registra el resolvedor; repetirlo es inocuo. PdfSharpCore trae uno propio,
    /// así que se instala siempre que no sea ya este.
    /// </summary>
    public static void Register()
    {
        // This checks the type, not the instance, so repeated calls keep the first resolver and
        // its cache.
        if (GlobalFontSettings.FontResolver is not DravonixFontResolver)
        {
            GlobalFontSettings.FontResolver = new DravonixFontResolver();
        }
    }

    /// <inheritdoc />
    public string DefaultFontName => Sans;

    /// <inheritdoc />
    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // Italic is ignored: the face key carries only the bold flag, so italic text gets the
        // upright file.
        string familia = familyName.Equals(Mono, StringComparison.OrdinalIgnoreCase)
            ? Mono
            : Sans;

        // The key format "Family:0|1" must match the keys in Candidatas.
        return new FontResolverInfo($"{familia}:{(isBold ? 1 : 0)}");
    }

    /// <inheritdoc />
    public byte[] GetFont(string faceName) =>
        Cache.GetOrAdd(faceName, static clave =>
        {
            // An unknown key falls back to the regular Sans list rather than failing.
            string[] candidatas =
                Candidatas.TryGetValue(clave, out string[]? nombres) ? nombres : Candidatas[$"{Sans}:0"];

            foreach (string candidata in candidatas)
            {
                string? ruta = Buscar(candidata);
                if (ruta is not null)
                {
                    return File.ReadAllBytes(ruta);
                }
            }

            // A throwing factory leaves nothing in the cache, so a later call searches again, for
            // example after fonts are installed.
            throw new InvalidOperationException(
                $"No se encontró ninguna fuente para «{clave}» en este equipo. " +
                "El reporte en PDF necesita una fuente TrueType instalada. " +
                "En Linux, instale el paquete «fonts-liberation» o «fonts-dejavu-core».");
        });

    private static string? Buscar(string archivo)
    {
        // On Windows only the system fonts folder is checked, without subfolders.
        if (OperatingSystem.IsWindows())
        {
            string windows = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), archivo);
            return File.Exists(windows) ? windows : null;
        }

        List<string> raices = [.. CarpetasLinux];

        // The user's own font folder goes first, so a file installed there wins over the system
        // copies.
        string personal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "fonts");
        raices.Insert(0, personal);

        foreach (string raiz in raices)
        {
            if (!Directory.Exists(raiz))
            {
                continue;
            }

            try
            {
                // The search is recursive and takes the first file the enumeration returns with
                // that name.
                string? encontrada = Directory
                    .EnumerateFiles(raiz, archivo, SearchOption.AllDirectories)
                    .FirstOrDefault();

                if (encontrada is not null)
                {
                    return encontrada;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Una carpeta sin permisos no debe impedir buscar en las demás.
            }
        }

        return null;
    }
}
