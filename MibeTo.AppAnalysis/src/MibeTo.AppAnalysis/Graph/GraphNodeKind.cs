namespace MibeTo.AppAnalysis.Graph;

/// <summary>
/// Kind of a node of the library function graph.
/// </summary>
public enum GraphNodeKind
{
    Other,
    PhysicalFile,
    LogicalFile,
    View,
    Index,
    Program,
    ServiceProgram,
    Module,
    Routine,
    Trigger,
    Impact,
    Risk,
}
