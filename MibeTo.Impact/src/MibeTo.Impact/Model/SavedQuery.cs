namespace MibeTo.Impact.Model;

/// <summary>
/// Una query guardada (<c>*QRYDFN</c>) que menciona el archivo, con su texto en
/// <see cref="Text"/> cuando se conoce. Si varía el formato, puede dejar de correr.
/// </summary>
public sealed record SavedQuery(
    string Library,
    string Name,
    string FileName,
    string? Text = null)
{
    /// <summary>Nombre calificado en notación IBM i (<c>LIB/NOMBRE</c>).</summary>
    public string QualifiedName => $"{Library}/{Name}";
}
