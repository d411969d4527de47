/*
 * Carries the outcome of analysing one source: its language, a status with an optional message,
 * and read-only lists of symbols, usages, SQL statements and copy directives, each starting as an
 * empty array rather than null.
 */
using MibeTo.SourceAnalysis.Sql;

namespace MibeTo.SourceAnalysis;

public sealed record ParseResult
{
    public SourceLanguage Language { get; init; } = SourceLanguage.Unknown;

    public ParseStatus Status { get; init; } = ParseStatus.NotAnalysed;

    public string? Message { get; init; }

    public IReadOnlyList<SourceSymbol> Symbols { get; init; } = Array.Empty<SourceSymbol>();

    public IReadOnlyList<SourceUsage> Usages { get; init; } = Array.Empty<SourceUsage>();

    public IReadOnlyList<SqlStatement> Statements { get; init; } = Array.Empty<SqlStatement>();

    public IReadOnlyList<CopyDirective> Copies { get; init; } = Array.Empty<CopyDirective>();

    /// <summary>
    /// Evaluated lazily, so each enumeration filters Symbols anew.
    /// </summary>
    public IEnumerable<SourceSymbol> Files => Symbols.Where(static s => s.Kind == SymbolKind.File);

    /// <summary>
    /// Leaves every list empty.
    /// </summary>
    public static ParseResult NotAnalysed(SourceLanguage language, string message) =>
        new() { Language = language, Status = ParseStatus.NotAnalysed, Message = message };
}
