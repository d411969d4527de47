namespace MibeTo.Catalog;

/// <summary>
/// Formato de las fechas del sistema y separadores (QDATFMT/QDATSEP/QTIMSEP).
/// </summary>
public sealed record SystemDateSettings(
    string DateFormat,
    string DateSeparator,
    string TimeSeparator)
{
    /// <summary>Ajustes por defecto: formato ISO, guiones, dos puntos.</summary>
    public static SystemDateSettings Default { get; } = new("*ISO", "-", ":");
}
