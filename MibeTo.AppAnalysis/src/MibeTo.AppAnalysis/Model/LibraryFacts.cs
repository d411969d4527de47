namespace MibeTo.AppAnalysis.Model;

/// <summary>
/// The library itself as the catalog describes it. It matches the <c>biblioteca</c> table.
/// </summary>
public sealed record LibraryFacts
{
    public required string Name { get; init; }

    public int ObjectCount { get; init; }

    public long Size { get; init; }

    public string? LibraryType { get; init; }

    public string? Text { get; init; }

    public string? Asp { get; init; }

    public bool Journaled { get; init; }

    public string? JournalLibrary { get; init; }

    public string? JournalName { get; init; }

    /// <summary>Whether objects created in the library inherit its journaling.</summary>
    public bool InheritJournaling { get; init; }
}

/// <summary>
/// A physical or logical file of the library. It matches the <c>archivo</c> table.
/// </summary>
public sealed record AnalyzedFile
{
    public required string Library { get; init; }

    public required string Name { get; init; }

    /// <summary><c>PF</c> or <c>LF</c>.</summary>
    public string? Attribute { get; init; }

    public string? Text { get; init; }

    public int FormatCount { get; init; }

    public int MemberCount { get; init; }

    public long Rows { get; init; }

    public long DeletedRows { get; init; }

    /// <summary>Bytes of data of all the members.</summary>
    public long DataSize { get; init; }

    /// <summary>Null when the journal state of the file is not known.</summary>
    public bool? Journaled { get; init; }

    public ObjectOrigin Origin { get; init; }
}

/// <summary>
/// A record format of a file. It matches the <c>formato</c> table.
/// </summary>
public sealed record RecordFormat
{
    public required string Library { get; init; }

    public required string File { get; init; }

    public required string Name { get; init; }

    /// <summary>The format level identifier: programs compiled against another one fail to open the file.</summary>
    public string? LevelId { get; init; }

    public int RecordLength { get; init; }

    public int FieldCount { get; init; }
}

/// <summary>
/// An index of the SQL catalog. It matches the <c>indice</c> table.
/// </summary>
public sealed record IndexInfo
{
    public required string Library { get; init; }

    public required string Name { get; init; }

    public string? SystemName { get; init; }

    /// <summary>The file the index is built over.</summary>
    public required string File { get; init; }

    public string? FileLibrary { get; init; }

    /// <summary><c>UNIQUE</c>, <c>UNIQUE WHERE NOT NULL</c> or null when duplicates are allowed.</summary>
    public string? Uniqueness { get; init; }

    /// <summary>The key columns in order, as <c>A, B DESC</c>.</summary>
    public string? Columns { get; init; }

    public string? Text { get; init; }
}

/// <summary>
/// A constraint of a file. It matches the <c>restriccion</c> table.
/// </summary>
public sealed record ConstraintInfo
{
    public required string Library { get; init; }

    public required string File { get; init; }

    public required string Name { get; init; }

    public string? SystemName { get; init; }

    public ConstraintKind Kind { get; init; }

    /// <summary>The columns of the constraint in order, separated by commas.</summary>
    public string? Columns { get; init; }

    /// <summary>For a foreign key, the parent file as <c>LIB/FILE</c>.</summary>
    public string? ReferencedTable { get; init; }

    public string? DeleteRule { get; init; }

    public string? UpdateRule { get; init; }

    public string? CheckClause { get; init; }

    public bool Enabled { get; init; } = true;
}

/// <summary>
/// A relation between two objects: a dependent file, a view, a foreign key, a trigger or a
/// shared format. It matches the <c>relacion</c> table.
/// </summary>
public sealed record ObjectRelation
{
    public required string FromLibrary { get; init; }

    public required string FromObject { get; init; }

    public required string ToLibrary { get; init; }

    public required string ToObject { get; init; }

    public RelationKind Kind { get; init; }

    public string? Detail { get; init; }

    public FactSource Source { get; init; }
}
