namespace MibeTo.SourceAnalysis;

/// <summary>Resolved COPY/INCLUDE reference.</summary>
/// <param name="Line">1-based directive line.</param>
/// <param name="Library">Library segment; empty when omitted.</param>
/// <param name="File">Source file segment; empty when omitted.</param>
/// <param name="Member">Member name as written.</param>
public sealed record CopyDirective(int Line, string Library, string File, string Member)
{
    /// <summary>Gets a compact <c>library/file(member)</c> rendering of the reference.</summary>
    public override string ToString() => $"{(Library is { Length: > 0 } ? Library + "/" : string.Empty)}{(File is { Length: > 0 } ? File : "QRPGLESRC")}({Member})";
}
