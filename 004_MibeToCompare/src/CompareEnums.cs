namespace MibeTo.Compare;

public enum CompareSideKind
{
    LiveLibrary,
    Snapshot,
}

public enum ComparisonStatus
{
    Equal,
    Different,
    OnlyInSource,
    OnlyInTarget,
}

public enum DifferenceSeverity
{
    None,
    Info,
    Warning,
    Critical,
}

public enum FieldComparisonStatus
{
    Equal,
    Different,
    OnlyInSource,
    OnlyInTarget,
}
