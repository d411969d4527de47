namespace MibeTo.AppAnalysis.Dashboard;

/// <summary>
/// Identifiers of the details of the dashboard. Each one fulfils a drill from a card or a bar.
/// </summary>
public enum DetailListId
{
    AllObjects,
    ObjectsWithoutUse,
    ReorganiseCandidates,
    FilesWithoutJournal,
    ProgramsWithoutSource,
    DdsPhysicalFiles,
    LargestTables,
    SourceMembers,
    AllFiles,
}

/// <summary>
/// Alignment of the numeric columns of the detail grids.
/// </summary>
public enum DetailAlignment
{
    Left,
    Right,
}

/// <summary>
/// A detail grid of the dashboard: its columns and one row of values per object.
/// </summary>
public sealed record DetailList
{
    public DetailListId Id { get; init; }

    public required string TitleKey { get; init; }

    public IReadOnlyList<DetailColumn> Columns { get; init; } = [];

    /// <summary>One value per column; a value may be a <see cref="TextKey"/>, a date, a flag or a number.</summary>
    public IReadOnlyList<IReadOnlyList<object?>> Rows { get; init; } = [];

    public int Count => Rows.Count;
}

/// <summary>A column of a <see cref="DetailList"/>.</summary>
public sealed record DetailColumn(string TitleKey, DetailAlignment Alignment = DetailAlignment.Left);
