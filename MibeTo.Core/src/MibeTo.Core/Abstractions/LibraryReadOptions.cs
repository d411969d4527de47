namespace MibeTo.Core.Abstractions;

/// <summary>
/// Controla la lectura de la biblioteca. Hay dos configuraciones con nombre:
/// <see cref="Full"/> y <see cref="StructureOnly"/>.
/// </summary>
public sealed class LibraryReadOptions
{
    public bool IncludeTables { get; set; } = true;
    public bool IncludeViews { get; set; } = true;
    public bool IncludeIndexes { get; set; } = true;
    public bool IncludeRoutines { get; set; } = true;
    public bool IncludeTriggers { get; set; } = true;
    public bool IncludeSequences { get; set; } = true;
    /// <summary>
    /// Off by default. Only Full turns it on.
    /// </summary>
    public bool IncludeStatistics { get; set; }
    public bool IncludeRoutineBodies { get; set; } = true;

    public string? TableFilter { get; set; }

    /// <summary>
    /// Each access builds a new instance, so changing a preset never affects other callers.
    /// </summary>
    public static LibraryReadOptions Full => new() { IncludeStatistics = true };

    public static LibraryReadOptions StructureOnly => new()
    {
        IncludeStatistics = false,
        IncludeRoutineBodies = false,
    };
}
