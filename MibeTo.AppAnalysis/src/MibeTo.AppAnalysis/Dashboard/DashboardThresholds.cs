namespace MibeTo.AppAnalysis.Dashboard;

/// <summary>
/// The thresholds that place the objects of the dashboard in each category. They are kept in the
/// <c>umbral</c> table of the configuration layer.
/// </summary>
public sealed record DashboardThresholds
{
    /// <summary>The thresholds when nobody has changed them.</summary>
    public static DashboardThresholds Default { get; } = new();

    /// <summary>Days since the last use up to which the use is high.</summary>
    public int HighUseDays { get; init; } = 30;

    /// <summary>Days since the last use up to which the use is frequent.</summary>
    public int FrequentUseDays { get; init; } = 90;

    /// <summary>Days since the last use up to which the use is moderate; beyond, it is rare.</summary>
    public int ModerateUseDays { get; init; } = 365;

    /// <summary>Percentage of deleted rows from which a table is a candidate to reorganise.</summary>
    public double DeletedRowsPercent { get; init; } = 20;

    /// <summary>Deleted rows below which a table is not worth reorganising, whatever the percentage.</summary>
    public long MinimumDeletedRows { get; init; } = 1000;

    /// <summary>Limits in MB of the size ranges of the objects.</summary>
    public IReadOnlyList<double> SizeRangesMb { get; init; } = [10, 100, 1024];

    /// <summary>Limits in lines of the size ranges of the source members.</summary>
    public IReadOnlyList<int> LineRanges { get; init; } = [100, 500, 2000];
}
