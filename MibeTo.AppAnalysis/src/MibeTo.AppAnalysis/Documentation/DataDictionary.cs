using MibeTo.AppAnalysis.Model;
using MibeTo.AppAnalysis.Relations;

namespace MibeTo.AppAnalysis.Documentation;

/// <summary>
/// El diccionario de datos de una instantánea: una tabla por archivo y las relaciones entre ellos.
/// </summary>
public sealed record DataDictionary
{
    public required AnalysisSnapshot Snapshot { get; init; }

    public required LibraryFacts Library { get; init; }

    public IReadOnlyList<DictionaryTable> Tables { get; init; } = [];

    public IReadOnlyList<ObjectRelation> Relations { get; init; } = [];

    /// <summary>Relaciones deducidas por coincidencia de nombre y tipo, no declaradas.</summary>
    public int InferredRelations => Relations.Count(r => r.Kind == RelationKind.Inferred);

    public IEnumerable<IndexInfo> AllIndexes => Tables.SelectMany(t => t.Indexes);

    public IEnumerable<ConstraintInfo> AllConstraints => Tables.SelectMany(t => t.Constraints);

    public IEnumerable<TriggerInfo> AllTriggers => Tables.SelectMany(t => t.Triggers);
}

/// <summary>
/// Un archivo del diccionario con todo lo que lo describe.
/// </summary>
public sealed record DictionaryTable
{
    public required AnalyzedFile File { get; init; }

    public IReadOnlyList<RecordFormat> Formats { get; init; } = [];

    public IReadOnlyList<FieldUsageSummary> Fields { get; init; } = [];

    /// <summary>Los campos clave en su posición.</summary>
    public IReadOnlyList<KeyFieldInfo> Keys { get; init; } = [];

    /// <summary>Las relaciones que salen de este archivo.</summary>
    public IReadOnlyList<ObjectRelation> Dependents { get; init; } = [];

    public IReadOnlyList<IndexInfo> Indexes { get; init; } = [];

    public IReadOnlyList<ConstraintInfo> Constraints { get; init; } = [];

    public IReadOnlyList<TriggerInfo> Triggers { get; init; } = [];

    /// <summary>Los programas que abren el archivo.</summary>
    public IReadOnlyList<ProgramFileUse> Programs { get; init; } = [];

    /// <summary>La clave de acceso como <c>A, B DESC</c>; vacía si no tiene.</summary>
    public string KeyText => string.Join(", ", Keys.Select(k => k.Descending ? k.Field + " DESC" : k.Field));
}
