namespace MibeTo.AppAnalysis.Areas;

/// <summary>
/// The mechanism by which an object is attached to an application area.
/// </summary>
public enum AreaRuleKind
{
    /// <summary>
    /// Every kind except Library is compared against the object name.
    /// </summary>
    NamePrefix,
    Library,
    ExactName,
    Wildcard,
}
