using MibeTo.SourceAnalysis;

namespace MibeTo.AppAnalysis.Repository;

/// <summary>
/// One member of the repository, as the build service files it: the environment that holds it, the part of
/// the application it belongs to, its name, what kind of member it is, its content hash, and the status of
/// parsing it. A source member additionally carries <see cref="Language"/>.
/// </summary>
public sealed record AnalysedMember
{
    /// <summary>The environment the member belongs to.</summary>
    public required string Library { get; init; }

    /// <summary>
    /// The part of the application the member belongs to - the file, physical or logical, which on Orion
    /// is always three characters without a member qualifier.
    /// </summary>
    public required string File { get; init; }

    /// <summary>The member's name.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// What kind of member this is - the extension from the object information, upper-cased - where the
    /// installation carries it, which is true of Orion and of the forms. Null where it does not: a
    /// migrated source system catalogues members by the member attribute alone, and that attribute's
    /// values are not a vocabulary the installation defines.
    /// </summary>
    public string? MemberType { get; init; }

    /// <summary>
    /// The SHA-256 the repository was built with, as it lays them out: the request hash for a member that
    /// was asked about, the content hash for one found only by following a name.
    /// </summary>
    public required string Hash { get; init; }

    /// <summary>
    /// What the source is written in - meaningful for a =CLLE, =RPGLE, =RPG, =SQLRPGLE, =SQLRPG or =C member.
    /// </summary>
    public SourceLanguage Language { get; init; }

    /// <summary>The outcome of parsing.</summary>
    public ParseStatus Status { get; init; }

    /// <summary>The message that accompanies the outcome of parsing, if any.</summary>
    public string? Message { get; init; }

    /// <summary>The library, file and name joined as <c>LIB/FILE(MBR)</c>.</summary>
    public string QualifiedName => $"{Library}/{File}({Name})";
}
