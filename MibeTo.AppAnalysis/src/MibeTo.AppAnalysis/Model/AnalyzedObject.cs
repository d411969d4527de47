/*
 * Holds immutable metadata records for fields, key components and objects, whose required init
 * properties must be set at creation. FieldInfo.QualifiedName joins Library/File.Field using
 * SystemName and falls back to Name only when SystemName is null: Library "LIB", File "F", Name
 * "CUSTNAME" and SystemName null give "LIB/F.CUSTNAME", while an empty SystemName is kept as is.
 * AnalyzedObject.DeclaresSource is true only when both SourceFile and SourceMember are non-empty,
 * and SourceLibrary is not checked.
 */
namespace MibeTo.AppAnalysis.Model;

public sealed record FieldInfo
{
    public required string Library { get; init; }

    public required string File { get; init; }

    public string? Format { get; init; }

    public required string Name { get; init; }

    public string? SystemName { get; init; }

    public string? DataType { get; init; }

    public int Length { get; init; }

    public int? Scale { get; init; }

    public bool Nullable { get; init; }

    public int? Ccsid { get; init; }

    public string? Heading { get; init; }

    public string? Text { get; init; }

    public int Ordinal { get; init; }

    /// <summary>Kvalifikace <c>Library/File.Field</c>.</summary>
    public string QualifiedName => Library + "/" + File + "." + (SystemName ?? Name);
}

public sealed record KeyFieldInfo
{
    public required string Library { get; init; }

    public required string File { get; init; }

    public string? Format { get; init; }

    /// <summary>
    /// Links to a FieldInfo only by matching Library, File and this name, since the record holds no
    /// reference to it.
    /// </summary>
    public required string Field { get; init; }

    /// <summary>Pozice (1-based) složky klíče.</summary>
    public int Position { get; init; }

    /// <summary>
    /// False by default, so a key component counts as ascending unless this is set.
    /// </summary>
    public bool Descending { get; init; }
}

public sealed record AnalyzedObject
{
    public required string Library { get; init; }

    public required string Name { get; init; }

    /// <summary>Surový SQL-typ objektu (<c>FILE</c>, <c>TABLE</c>, <c>PROGRAM</c>, ...).</summary>
    public required string Type { get; init; }

    public string? Attribute { get; init; }

    public string? Text { get; init; }

    public string? Owner { get; init; }

    /// <summary>
    /// Size and DaysUsed default to zero when not set, so zero cannot be told apart from a missing
    /// value, unlike the nullable dates below.
    /// </summary>
    public long Size { get; init; }

    public DateTime? CreatedAt { get; init; }

    public DateTime? ChangedAt { get; init; }

    public DateTime? LastUsedAt { get; init; }

    public int DaysUsed { get; init; }

    public DateTime? UseResetAt { get; init; }

    public string? SourceLibrary { get; init; }

    public string? SourceFile { get; init; }

    /// <summary>Zdrojový člen.</summary>
    public string? SourceMember { get; init; }

    public DateTime? SourceChangedAt { get; init; }

    public bool? Journaled { get; init; }

    public string? JournalLibrary { get; init; }

    public string? JournalName { get; init; }

    public ObjectOrigin Origin { get; init; }

    /// <summary>Kvalifikace <c>Library/Objekt</c>.</summary>
    public string QualifiedName => Library + "/" + Name;

    /// <summary>Zda objekt uvádí zdrojový soubor i zdrojový člen.</summary>
    public bool DeclaresSource => !string.IsNullOrEmpty(SourceFile) && !string.IsNullOrEmpty(SourceMember);
}
