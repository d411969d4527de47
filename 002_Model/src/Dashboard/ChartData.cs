namespace MibeTo.AppAnalysis.Dashboard;

/// <summary>
/// Identifiers of the charts of the dashboard.
/// </summary>
public enum ChartId
{
    ObjectsByType,
    ObjectsBySize,
    ObjectsByUse,
    MembersByType,
    MembersByLines,
    MembersByRole,
    FilesByOrigin,
    FilesByJournal,
    TopTablesBySize,
    TopTablesByDeleted,
    ProgramsBySource,
    RecordsAlive,
    ObjectsByAge,
    ObjectsByYear,
    DeadSpace,
    TopTablesLiveVsDeleted,
}

/// <summary>
/// The physical unit of a chart.
/// </summary>
public enum ChartUnit
{
    Count,
    Bytes,
    Rows,
    Lines,
    Ratio,
}

/// <summary>
/// The form of representation of a chart.
/// </summary>
public enum ChartForm
{
    Bars,
    Donut,
    Columns,
    GroupedColumns,
    Timeline,
    Heatmap,
}

/// <summary>
/// The semantic tone of a bar of a chart, so that every representation paints it in the same way.
/// </summary>
public enum ChartTone
{
    Neutral,
    Good,
    Warning,
    Bad,
    Unknown,
}
