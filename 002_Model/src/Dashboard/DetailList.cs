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
