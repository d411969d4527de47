using System;
using System.Collections.Generic;
using MibeTo.Impact.Model;

namespace MibeTo.Impact;

/// <summary>
/// The facts gathered by an impact analysis: the record layout, the new
/// level identifier, the scanned programs and everything that depends on
/// the changed object.
/// </summary>
public sealed class ImpactFacts
{
    public RecordFormatInfo? Format { get; init; }

    public string? NewLevelId { get; init; }

    public bool LevelIdEstimated { get; init; }

    public int ProgramsScanned { get; init; }

    /// <summary>
    /// Collections start empty rather than null unless an initializer replaces them.
    /// </summary>
    public List<DependentObject> Dependents { get; init; } = new List<DependentObject>();

    public List<ProgramReference> References { get; init; } = new List<ProgramReference>();

    public List<SavedQuery> Queries { get; init; } = new List<SavedQuery>();

    /// <summary>
    /// Keys match ordinally ignoring case, so names differing only in letter case share one entry.
    /// </summary>
    public Dictionary<string, SourceLocation> Sources { get; init; } =
        new Dictionary<string, SourceLocation>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Same case-insensitive key rule as Sources.
    /// </summary>
    public Dictionary<string, string> SourceText { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public List<string> Warnings { get; init; } = new List<string>();
}
