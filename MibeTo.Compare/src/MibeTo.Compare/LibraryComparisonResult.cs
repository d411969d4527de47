using MibeTo.Core.Localization;
using MibeTo.Core.Model;

namespace MibeTo.Compare;

/// <summary>
/// Resultado de comparar dos librerías: un elemento por objeto comparado, con su estado y
/// sus diferencias. Lo produce <see cref="LibraryComparer"/> y lo consume <see cref="SyncScriptGenerator"/>.
/// </summary>
public sealed class LibraryComparisonResult
{
    /// <summary>Librería de origen (la de referencia).</summary>
    public required LibraryModel Source { get; init; }

    /// <summary>Librería de destino (la que se sincroniza).</summary>
    public required LibraryModel Target { get; init; }

    /// <summary>Momento de la comparación.</summary>
    public DateTimeOffset ComparedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>Objetos comparados.</summary>
    public List<ComparisonItem> Items { get; } = [];

    /// <summary>Objetos que no son iguales en las dos librerías.</summary>
    public IEnumerable<ComparisonItem> Differences => Items.Where(i => i.Status != ComparisonStatus.Equal);

    /// <summary>
    /// Each count walks Items again, and Differences is re-evaluated on every access, so items
    /// added later always show up. An empty Items list gives all zeros, AreIdentical true and the
    /// "equivalent" summary.
    /// </summary>
    public int EqualCount => Items.Count(i => i.Status == ComparisonStatus.Equal);
    public int DifferentCount => Items.Count(i => i.Status == ComparisonStatus.Different);
    public int OnlyInSourceCount => Items.Count(i => i.Status == ComparisonStatus.OnlyInSource);
    public int OnlyInTargetCount => Items.Count(i => i.Status == ComparisonStatus.OnlyInTarget);

    /// <summary>Indica si no se encontró ninguna diferencia.</summary>
    public bool AreIdentical => !Differences.Any();

    /// <summary>Resumen en una línea.</summary>
    public string Summary => AreIdentical
        ? "Las dos librerías son equivalentes."
        : $"{DifferentCount} diferente(s), {OnlyInSourceCount} solo en origen, {OnlyInTargetCount} solo en destino, {EqualCount} igual(es).";
}

/// <summary>Un objeto comparado entre las dos librerías.</summary>
public sealed class ComparisonItem
{
    public Db2ObjectType ObjectType { get; init; }

    /// <summary>
    /// AddIndexChanges matches this name against a table's indexes, ignoring case.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// SyncScriptGenerator skips every Equal item. It reads SourceObject to create or alter an
    /// object and TargetObject to drop one.
    /// </summary>
    public ComparisonStatus Status { get; init; }

    /// <summary>Diferencias de propiedades; vacía si el objeto solo existe en un lado o es igual.</summary>
    public List<PropertyDifference> Differences { get; init; } = [];

    /// <summary>Definición en el origen (Table/View/Index/Routine/Trigger/SequenceDefinition).</summary>
    public object? SourceObject { get; init; }

    /// <summary>Definición en el destino.</summary>
    public object? TargetObject { get; init; }

    /// <summary>Marcado para sincronizar.</summary>
    public bool IsSelected { get; set; }

    public int DifferenceCount => Differences.Count;

    /// <summary>
    /// Any type without a case here falls back to its enum name.
    /// </summary>
    public string ObjectTypeText => ObjectType switch
    {
        Db2ObjectType.Table => Textos.T("Tipo.Tabla"),
        Db2ObjectType.View => Textos.T("Tipo.Vista"),
        Db2ObjectType.Index => Textos.T("Tipo.Indice"),
        Db2ObjectType.Procedure => Textos.T("Tipo.Procedimiento"),
        Db2ObjectType.Function => Textos.T("Tipo.Funcion"),
        Db2ObjectType.Trigger => Textos.T("Tipo.Trigger"),
        Db2ObjectType.Sequence => Textos.T("Tipo.Secuencia"),
        _ => ObjectType.ToString()
    };

    /// <summary>
    /// Unknown statuses fall back to the enum name.
    /// </summary>
    public string StatusText => Status switch
    {
        ComparisonStatus.Equal => "Igual",
        ComparisonStatus.Different => "Diferente",
        ComparisonStatus.OnlyInSource => "Solo en origen",
        ComparisonStatus.OnlyInTarget => "Solo en destino",
        _ => Status.ToString()
    };
}

/// <summary>Una propiedad que difiere entre origen y destino.</summary>
/// <param name="Property">Propiedad ("Tipo", "Texto", "Llave primaria"…).</param>
/// <param name="SourceValue">Valor en el origen; null si no existe allí.</param>
/// <param name="TargetValue">Valor en el destino; null si no existe allí.</param>
/// <param name="Scope">Columna, restricción o índice al que se refiere; null si es del objeto.</param>
public sealed record PropertyDifference(string Property, string? SourceValue, string? TargetValue, string? Scope = null);
