using System.Globalization;

namespace MibeTo.Catalog;

/// <summary>
/// Un user space: biblioteca, nombre, tamaño y texto descriptivo.
/// </summary>
public sealed record UserSpaceInfo(string Library, string Name, long Size, string? Text)
{
    /// <summary>Biblioteca y nombre calificados.</summary>
    public string QualifiedName => Library + "/" + Name;

    /// <summary>Tamaño con separador de miles.</summary>
    public string SizeText => Size.ToString("N0", CultureInfo.CurrentCulture) + " B";
}
