namespace MibeTo.Core.Infrastructure;

/// <summary>
/// Carpetas y ficheros locales del programa, bajo la carpeta de datos del usuario
/// (<c>%APPDATA%\MibeTo</c> en Windows, <c>~/.config/MibeTo</c> en Linux).
/// </summary>
public static class AppPaths
{
    /// <summary>Carpeta base de los datos locales.</summary>
    private static string BaseDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MibeTo");

    /// <summary>Configuración y secretos locales (licencia, conexiones).</summary>
    public static string ConfigDirectory => BaseDirectory;

    /// <summary>Instantáneas de bibliotecas guardadas por el comparador.</summary>
    public static string SnapshotDirectory => Path.Combine(BaseDirectory, "instantaneas");

    /// <summary>Registro cifrado del periodo de prueba.</summary>
    public static string TrialFile => Path.Combine(ConfigDirectory, "prueba.dat");

    /// <summary>
    /// Deja el fichero legible y escribible solo por el usuario actual (permiso 600). En Windows la
    /// carpeta de datos del usuario ya es privada y el fichero hereda sus permisos.
    /// </summary>
    public static void RestrictToCurrentUser(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Windows is skipped because SetUnixFileMode is not supported there. A missing file is
        // skipped too, so a call made before the file exists changes nothing.
        if (!OperatingSystem.IsWindows() && File.Exists(path))
        {
            // This replaces all mode bits, so group and others lose any access and the file ends
            // up as 600.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }
}
