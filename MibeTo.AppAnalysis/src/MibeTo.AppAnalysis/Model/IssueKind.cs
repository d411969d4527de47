namespace MibeTo.AppAnalysis.Model;

/// <summary>
/// Classification of the incidences of the analysis, by its cause rather than by its
/// gravity.
/// </summary>
public enum IssueKind
{
    SourceNotFound,
    SourceModified,
    SourceNotDeclared,
    LanguageNotAnalysed,
    IncludeNotResolved,
    NotAuthorized,
    PartialData,
    LevelCheckRisk,

    /// <summary>
    /// The text of source members could not be read (locked by another job or not authorised).
    /// </summary>
    UnreadableSource,
    CollectionGap = PartialData,
    UnanalysableSource = LanguageNotAnalysed,
    CopyResolution = IncludeNotResolved,
}
