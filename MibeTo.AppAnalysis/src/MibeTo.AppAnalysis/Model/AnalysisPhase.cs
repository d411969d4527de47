namespace MibeTo.AppAnalysis.Model;

/// <summary>
/// Phase of the analysis notified to the person who uses the program. The order is ascending.
/// </summary>
public enum AnalysisPhase
{
    Starting,
    Inventory,
    Files,
    Members,
    References,
    Relations,
    Source,
    EmbeddedSql,
    Saving,
    Done,
    Preparation = Starting,
    Sources = Source,
    Cleanup = Saving,
    Completion = Done,
}
