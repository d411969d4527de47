namespace MibeTo.Compare;

/// <summary>
/// Opciones que gobiernan qué compara <see cref="LibraryComparer"/> entre dos librerías.
/// </summary>
public sealed class CompareOptions
{
    /// <summary>Comparar las tablas (columnas, restricciones e índices de cada una).</summary>
    public bool CompareTables { get; set; } = true;

    /// <summary>Comparar las vistas.</summary>
    public bool CompareViews { get; set; } = true;

    /// <summary>Comparar los índices de la librería.</summary>
    public bool CompareIndexes { get; set; } = true;

    /// <summary>Comparar los procedimientos y funciones.</summary>
    public bool CompareRoutines { get; set; } = true;

    /// <summary>Comparar los triggers.</summary>
    public bool CompareTriggers { get; set; } = true;

    /// <summary>Comparar las secuencias.</summary>
    public bool CompareSequences { get; set; } = true;

    /// <summary>Incluir en el resultado también los objetos iguales.</summary>
    public bool IncludeEqualObjects { get; set; }

    /// <summary>Comparar los nombres de sistema.</summary>
    public bool CompareSystemNames { get; set; } = true;

    /// <summary>Comparar textos y comentarios.</summary>
    public bool CompareTexts { get; set; } = true;

    /// <summary>Comparar el orden de las columnas comunes.</summary>
    public bool CompareColumnOrder { get; set; } = true;

    /// <summary>Tener en cuenta el CCSID al comparar el tipo de las columnas.</summary>
    public bool CompareCcsid { get; set; } = true;

    /// <summary>Patrón de nombre (comodines <c>*</c> y <c>?</c>) de los objetos a comparar; vacío, todos.</summary>
    public string? NameFilter { get; set; }

    /// <summary>Patrones de nombre (comodines <c>*</c> y <c>?</c>) de los objetos que se excluyen.</summary>
    public List<string> ExcludePatterns { get; set; } = [];
}
