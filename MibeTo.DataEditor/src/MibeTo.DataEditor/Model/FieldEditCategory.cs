namespace MibeTo.DataEditor.Model;

/// <summary>
/// How a field should be edited.
/// </summary>
public enum FieldEditCategory
{
    /// <summary>
    /// CHAR, VARCHAR, GRAPHIC or VARGRAPHIC. Edited as text.
    /// </summary>
    Character,

    /// <summary>
    /// Another name for <see cref="Character"/>: the fields a text search (LIKE) applies to.
    /// </summary>
    Text = Character,

    /// <summary>
    /// INTEGER, DECIMAL, FLOAT and friends. Edited as a signed number, not as text.
    /// </summary>
    Numeric,

    /// <summary>
    /// DATE, TIME or TIMESTAMP.
    /// </summary>
    DateTime,

    /// <summary>
    /// BINARY, VARBINARY or ROWID. Shown and edited as a hex string.
    /// </summary>
    Binary,

    /// <summary>
    /// BLOB, CLOB or DBCLOB.
    /// </summary>
    LargeObject,

    /// <summary>
    /// This is the category EditableField.Category gives to Db2DataType.Boolean.
    /// </summary>
    Boolean,

    /// <summary>
    /// Display-only values the engine supplies itself.
    /// </summary>
    SystemAssigned,
}
