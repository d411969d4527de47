namespace MibeTo.AppAnalysis.Model;

/// <summary>
/// Kind of a constraint.
/// </summary>
public enum ConstraintKind
{
    Unknown,
    PrimaryKey,
    Unique,
    ForeignKey,
    Check,
    Foreign = ForeignKey,
    Other = Unknown,
}
