namespace MibeTo.SourceAnalysis.Sql;

/// <summary>An embedded SQL statement located in the source.</summary>
public sealed record SqlStatement(int StartLine, int EndLine, string Verb,
    IReadOnlyList<string> Tables, IReadOnlyList<string> Columns, string Text);
