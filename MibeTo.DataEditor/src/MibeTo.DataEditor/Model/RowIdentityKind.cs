namespace MibeTo.DataEditor.Model;

/// <summary>
/// How a row is identified when it is written back.
/// </summary>
public enum RowIdentityKind
{
    /// <summary>
    /// The file's primary key.
    /// </summary>
    PrimaryKey,

    /// <summary>
    /// A unique constraint.
    /// </summary>
    UniqueConstraint,

    /// <summary>
    /// A unique key from the file's DDS.
    /// </summary>
    DdsUniqueKey,

    /// <summary>
    /// A relative record number.
    /// </summary>
    RelativeRecordNumber,
}
