namespace MibeTo.AppAnalysis.Model;

/// <summary>
/// Parts of the analysis that can be selected.
/// </summary>
[Flags]
public enum AnalysisScope
{
    /// <summary>
    /// With a completed scope of None, every requested part counts as missing.
    /// </summary>
    None = 0,
    /// <summary>
    /// Each part is one bit, so scopes combine with | and are subtracted with &amp; ~, as
    /// MissingScope does.
    /// </summary>
    Inventory = 1 << 0,
    Files = 1 << 1,
    Members = 1 << 2,
    References = 1 << 3,
    Relations = 1 << 4,
    Source = 1 << 5,
    EmbeddedSql = 1 << 6,

    /// <summary>
    /// Everything needed for a dashboard that is complete in all of its parts.
    /// </summary>
    Dashboard = Inventory | Files | Members | References | Relations,

    All = Inventory | Files | Members | References | Relations | Source | EmbeddedSql,
}

public enum ChangeKind
{
    Added,
    Removed,
    Rebuilt,
    SourceChanged,
    FormatChanged,
    FieldChanged,
    AttributesChanged,
    JournalChanged,
}
