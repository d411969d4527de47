namespace MibeTo.Reports;

/// <summary>
/// The formats a dictionary can be written in: HTML, PDF, Excel and Word.
/// </summary>
public enum DictionaryFormat
{
    /// <summary>
    /// Members take the values 0 to 3 in declaration order, so reordering them changes those
    /// values.
    /// </summary>
    Html,
    Pdf,
    Excel,
    Word,
}
