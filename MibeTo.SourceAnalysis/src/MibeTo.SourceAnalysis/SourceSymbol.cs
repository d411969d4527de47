namespace MibeTo.SourceAnalysis;

/// <summary>A variable, constant, parameter, prototype, data-structure, field, subroutine or file.</summary>
public sealed record SourceSymbol
{
    /// <summary>Id of the symbol.</summary>
    public required int Id { get; init; }
    /// <summary>Symbol category.</summary>
    public required SymbolKind Kind { get; init; }
    /// <summary>Exact name as written in the source, preserved for display and generation.</summary>
    public required string Name { get; init; }
    /// <summary>Keyword-safe identifier normalized for visual editors and strict target generators.</summary>
    public string NormalizedName => Name.ToUpperInvariant();
    /// <summary>Line where the symbol is declared.</summary>
    public int Line { get; init; }
    /// <summary>Declared type text (e.g. <c>CHAR(10)</c>, <c>LIKE(OTHER)</c>, <c>T_CLINOM</c>).</summary>
    public string? DeclaredType { get; init; }
    /// <summary>Optional prefix from a qualified declaration (e.g. <c>MYVAR</c> in <c>D MYVAR)</c>).</summary>
    public string? Prefix { get; init; }
    /// <summary>External source, when known from keyword metadata (e.g. an external file for a <c>PR</c> prototype).</summary>
    public string? ExternalSource { get; init; }
    /// <summary>True when declared with a prefix suffix.</summary>
    public bool Qualified { get; init; }
    /// <summary>ALIAS names recorded on this declaration.</summary>
    public IReadOnlyList<string> Aliases { get; init; } = [];
}
