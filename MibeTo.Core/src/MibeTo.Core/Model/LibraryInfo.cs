namespace MibeTo.Core.Model;

/// <summary>Información de catálogo de una library (schema) DB2.</summary>
public sealed class LibraryInfo
{
    public string Name { get; set; } = string.Empty;
    public string? Text { get; set; }
    /// <summary>Si se creó como CREATE SCHEMA (hereda standards).</summary>
    public bool? CreatedAsSchema { get; set; }
    public string? JournalLibrary { get; set; }
    public string? JournalName { get; set; }
    /// <summary>
    /// Derived only from JournalName, so it is never null despite the nullable type, and
    /// JournalLibrary is not consulted.
    /// </summary>
    public bool? HasJournal => JournalName is not null;
    public long? SizeInBytes { get; set; }
    public DateTime? CreatedAt { get; set; }
    public string? Owner { get; set; }
}
