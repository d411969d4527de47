namespace MibeTo.Impact.Model;

/// <summary>
/// Petición de análisis de impacto: una tabla y los cambios que se quieren aplicar.
/// </summary>
public sealed class ImpactRequest
{
    /// <summary>Biblioteca donde está la tabla, tal y como se escribió.</summary>
    public required string Library { get; init; }

    /// <summary>Nombre de la tabla.</summary>
    public required string Table { get; init; }

    /// <summary>Bibliotecas sobre las que recorrer las dependencias.</summary>
    public List<string> Libraries { get; init; } = [];

    /// <summary><c>True</c> para buscar en todas las bibliotecas de usuario del sistema.</summary>
    public bool AllUserLibraries { get; init; }

    /// <summary><c>True</c> para refrescar las referencias.</summary>
    public bool RefreshReferences { get; init; }

    /// <summary>Biblioteca de simulación, si se indica.</summary>
    public string? SimulationLibrary { get; init; }

    /// <summary>Cambios que se quieren aplicar a la tabla.</summary>
    public List<ImpactChange> Changes { get; init; } = [];

    /// <summary>Nombre de la tabla calificado con su biblioteca.</summary>
    public string QualifiedTable => Library + "/" + Table;
}
