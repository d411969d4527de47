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

/// <summary>
/// A card of a magnitude of the library: the figure, its title and a footnote that explains it.
/// </summary>
public sealed record DashboardCard
{
    public double Value { get; init; }

    public ChartUnit Unit { get; init; }

    public required string TitleKey { get; init; }

    public string? FootnoteKey { get; init; }

    /// <summary>Arguments of the footnote; the first one is a figure in <see cref="FootnoteUnit"/>.</summary>
    public IReadOnlyList<object?> FootnoteArguments { get; init; } = [];

    public ChartUnit FootnoteUnit { get; init; }

    public ChartTone Tone { get; init; }
}

/// <summary>
/// A finding of the health of the library.
/// </summary>
public sealed record DashboardFinding
{
    public FindingSeverity Severity { get; init; }

    public required string MessageKey { get; init; }

    public IReadOnlyList<object> Arguments { get; init; } = [];

    /// <summary>The threshold that raised the finding, as text; null when no threshold is involved.</summary>
    public string? ThresholdText { get; init; }
}
