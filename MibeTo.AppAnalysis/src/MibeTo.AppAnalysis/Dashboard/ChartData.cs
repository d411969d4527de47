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

/// <summary>
/// The data of one chart of the dashboard: slices for bars, donuts, columns and timelines, series
/// for grouped columns and a matrix for heatmaps.
/// </summary>
public sealed record ChartData
{
    public ChartId Id { get; init; }

    /// <summary>Translation key of the title.</summary>
    public required string TitleKey { get; init; }

    public ChartForm Form { get; init; }

    public ChartUnit Unit { get; init; }

    /// <summary>One slice per category, in the order they are drawn.</summary>
    public IReadOnlyList<ChartSlice> Slices { get; init; } = [];

    /// <summary>The slice the chart tells about (the centre of a donut); null, the first one.</summary>
    public ChartSlice? Highlight { get; init; }

    /// <summary>For grouped columns: one series per group, one value per category.</summary>
    public IReadOnlyList<ChartSeries> Series { get; init; } = [];

    /// <summary>For heatmaps.</summary>
    public ChartMatrix? Matrix { get; init; }

    /// <summary>Whether there is nothing to draw: every value is zero.</summary>
    public bool IsEmpty =>
        Matrix is { } matriz
            ? matriz.Rows.All(fila => fila.All(c => c.Value <= 0))
            : Slices.All(s => s.Value <= 0) && Series.All(s => s.Values.All(v => v <= 0));

    /// <summary>The percentage of a slice over the sum of all the slices.</summary>
    public double PercentOf(ChartSlice slice)
    {
        ArgumentNullException.ThrowIfNull(slice);
        double total = Slices.Sum(s => s.Value);
        return total <= 0 ? 0 : slice.Value * 100 / total;
    }
}

/// <summary>
/// One category of a chart. Its label is a translation key with arguments or, without key, a
/// literal text (a name of a table, a year).
/// </summary>
public sealed record ChartSlice
{
    public required string Label { get; init; }

    public TextKey? LabelKey { get; init; }

    public IReadOnlyList<object> LabelArguments { get; init; } = [];

    public double Value { get; init; }

    public ChartTone Tone { get; init; }
}

/// <summary>One series of a grouped chart: one value per category of the chart.</summary>
public sealed record ChartSeries
{
    public TextKey LabelKey { get; init; }

    /// <summary>Index of the accent colour of the series.</summary>
    public int Accent { get; init; }

    public IReadOnlyList<double> Values { get; init; } = [];

    /// <summary>The value of a category; zero where the series has none.</summary>
    public double At(int category) => category >= 0 && category < Values.Count ? Values[category] : 0;
}

/// <summary>A matrix of values with labelled rows and columns, for heatmaps.</summary>
public sealed record ChartMatrix
{
    public IReadOnlyList<TextKey> RowLabels { get; init; } = [];

    public IReadOnlyList<TextKey> ColumnLabels { get; init; } = [];

    /// <summary>One list of cells per row, one cell per column.</summary>
    public IReadOnlyList<IReadOnlyList<ChartCell>> Rows { get; init; } = [];

    public double MaxOfRow(int row) => Rows[row].Count == 0 ? 0 : Rows[row].Max(c => c.Value);

    public ChartCell? Cell(int row, int column) =>
        row >= 0 && row < Rows.Count && column >= 0 && column < Rows[row].Count ? Rows[row][column] : null;
}

/// <summary>One cell of a <see cref="ChartMatrix"/>.</summary>
public sealed record ChartCell(double Value, ChartTone Tone);

/// <summary>A translation key of the texts of the program.</summary>
public readonly record struct TextKey(string Key);
