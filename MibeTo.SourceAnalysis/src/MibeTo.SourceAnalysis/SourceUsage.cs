namespace MibeTo.SourceAnalysis;

/// <summary>A reference to a declared symbol at a specific line in the source.</summary>
public sealed record SourceUsage
{
    /// <summary>Linked symbol id or <see langword="null"/> when unresolved.</summary>
    public int? SymbolId { get; init; }
    /// <summary>Referenced identifier exactly as written.</summary>
    public required string Name { get; init; }
    /// <summary>Keyword-safe identifier normalized for analyzers.</summary>
    public string NormalizedName => Name.ToUpperInvariant();
    /// <summary>Category of the referenced symbol when known.</summary>
    public SymbolKind Kind { get; init; }
    /// <summary>1-based line of the usage.</summary>
    public required int Line { get; init; }
    /// <summary>1-based column of the usage (0 when column data is unavailable).</summary>
    public int Column { get; init; }
    /// <summary>Source line text at the usage.</summary>
    public string LineText { get; init; }
    /// <summary>How the symbol is used at the site.</summary>
    public UsageKind Usage { get; init; }
    /// <summary>Where/how the usage was recorded by the semantic builder.</summary>
    public UsageOrigin Origin { get; init; }
    /// <summary>Confidence of the recorded usage quality.</summary>
    public UsageConfidence Confidence { get; init; }
}
