namespace MibeTo.AppAnalysis.Model;

/// <summary>
/// A member of a file of the library. It matches the <c>miembro</c> table.
/// </summary>
public sealed record SourceMemberInfo
{
    public required string Library { get; init; }

    public required string File { get; init; }

    public required string Name { get; init; }

    /// <summary>The source type (RPGLE, CLLE, ...); only the members of source files have one.</summary>
    public string? MemberType { get; init; }

    public string? Text { get; init; }

    public long Records { get; init; }

    public long DeletedRecords { get; init; }

    public long Size { get; init; }

    public DateTime? ChangedAt { get; init; }

    /// <summary>The member as <c>LIB/FILE(MBR)</c>.</summary>
    public string QualifiedName => $"{Library}/{File}({Name})";
}

/// <summary>
/// A module bound into a program or service program. It matches the <c>modulo</c> table.
/// </summary>
public sealed record BoundModule
{
    public required string Library { get; init; }

    public required string Program { get; init; }

    public required string Module { get; init; }

    public string? Attribute { get; init; }

    public string? SourceLibrary { get; init; }

    public string? SourceFile { get; init; }

    public string? SourceMember { get; init; }

    public DateTime? SourceChangedAt { get; init; }

    /// <summary>Number of static SQL statements of the module.</summary>
    public int SqlStatements { get; init; }
}

/// <summary>
/// An object a program refers to, as DSPPGMREF reports it. It matches the <c>referencia</c> table.
/// </summary>
public sealed record ProgramObjectReference
{
    public required string Library { get; init; }

    public required string Program { get; init; }

    public string? ProgramType { get; init; }

    public string? Attribute { get; init; }

    public string? ObjectLibrary { get; init; }

    public required string ObjectName { get; init; }

    public string? ObjectType { get; init; }

    public string? RecordFormat { get; init; }

    /// <summary>The format level identifier the program was compiled with.</summary>
    public string? CompiledLevelId { get; init; }

    public int FieldCount { get; init; }

    public ObjectUsage Usage { get; init; }

    public FactSource Source { get; init; }
}

/// <summary>
/// A link from a program to another program, service program or procedure. It matches the
/// <c>enlace</c> table.
/// </summary>
public sealed record ProgramLink
{
    public required string Library { get; init; }

    public required string Program { get; init; }

    public string? TargetLibrary { get; init; }

    public required string Target { get; init; }

    public ProgramLinkKind Kind { get; init; }

    public string? Detail { get; init; }

    public FactSource Source { get; init; }
}

/// <summary>
/// A static SQL statement of a program. It matches the <c>sql_objeto</c> table.
/// </summary>
public sealed record EmbeddedSqlStatement
{
    public required string Library { get; init; }

    public required string Program { get; init; }

    public string? Module { get; init; }

    public int Number { get; init; }

    public required string Text { get; init; }

    public string? Verb { get; init; }
}
