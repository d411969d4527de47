namespace MibeTo.AppAnalysis.Dashboard;

/// <summary>
/// Gravity of a finding of the health of the library.
/// </summary>
public enum FindingSeverity
{
    Info,
    Warning,
    Serious,
}
