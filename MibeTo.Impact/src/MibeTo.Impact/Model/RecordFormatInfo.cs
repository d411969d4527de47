namespace MibeTo.Impact.Model;

/// <summary>
/// Formato de registro de un archivo físico, con el <paramref name="LevelId"/> que lo
/// identifica en los compilados.
/// </summary>
public sealed record RecordFormatInfo(
    string Library,
    string File,
    string Format,
    string LevelId,
    int RecordLength = 0)
{
    /// <summary>Nombre calificado en notación IBM i (<c>LIB/FILE</c>).</summary>
    public string QualifiedName => $"{Library}/{File}";
}
