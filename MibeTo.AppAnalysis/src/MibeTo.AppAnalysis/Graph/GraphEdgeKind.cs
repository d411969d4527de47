namespace MibeTo.AppAnalysis.Graph;

/// <summary>
/// Kind of an edge of the library function graph.
/// </summary>
public enum GraphEdgeKind
{
    DatabaseDependent,
    SharedFormat,
    Reads,
    Writes,
    Calls,
    ForeignKey,
    Inferred,
    Risk,
}
