namespace MibeTo.Compare;

public enum CompareSideKind
{
    LiveLibrary,
    Snapshot,
}

public enum ComparisonStatus
{
    /// <summary>
    /// Equal is zero, so a default ComparisonStatus reads as Equal.
    /// </summary>
    Equal,
    Different,
    OnlyInSource,
    OnlyInTarget,

    /// <summary>Otro nombre de <see cref="Different"/>: el generador de sincronización y los informes solo miran <c>Different</c>.</summary>
    Changed = Different,
}

public enum DifferenceSeverity
{
    /// <summary>
    /// None is zero, the default severity.
    /// </summary>
    None,
    Info,
    Warning,
    Critical,
}
