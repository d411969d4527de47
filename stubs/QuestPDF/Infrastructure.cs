// Stand-in for QuestPDF (not served here), written from its callers in MibeTo.Reports:
// the infrastructure types they name (containers, units, text style, licence type).
namespace QuestPDF.Infrastructure;

/// <summary>Licence type the application declares in <see cref="Settings.License"/>.</summary>
public enum LicenseType
{
    /// <summary>
    /// Only Professional here; QuestPDF also has Community and Enterprise.
    /// </summary>
    Professional,
}

/// <summary>Unit of a length given to the layout.</summary>
public enum Unit
{
    /// <summary>
    /// Only points and centimetres; QuestPDF's Unit has more.
    /// </summary>
    Point,
    Centimetre,
}

/// <summary>A slot in the layout that takes exactly one piece of content.</summary>
public interface IContainer
{
}

/// <summary>The document being composed: it takes pages.</summary>
public interface IDocumentContainer
{
}

/// <summary>
/// A text style: every property unset means "inherit". Never changed in place: the fluent
/// methods in <c>QuestPDF.Fluent.TextStyleExtensions</c> return a changed copy.
/// </summary>
public sealed class TextStyle
{
    internal static TextStyle Default { get; } = new();

    internal string? Family { get; private set; }
    internal float? Size { get; private set; }
    internal string? Color { get; private set; }
    internal bool? IsBold { get; private set; }
    internal bool? IsItalic { get; private set; }

    internal TextStyle WithFamily(string value) => Copy(s => s.Family = value);
    internal TextStyle WithSize(float value) => Copy(s => s.Size = value);
    internal TextStyle WithColor(string value) => Copy(s => s.Color = value);
    internal TextStyle WithBold() => Copy(s => s.IsBold = true);
    internal TextStyle WithItalic() => Copy(s => s.IsItalic = true);

    /// <summary>This style's set values over <paramref name="parent"/>'s.</summary>
    internal TextStyle Over(TextStyle parent) => Copy(s =>
    {
        s.Family ??= parent.Family;
        s.Size ??= parent.Size;
        s.Color ??= parent.Color;
        s.IsBold ??= parent.IsBold;
        s.IsItalic ??= parent.IsItalic;
    });

    private TextStyle Copy(Action<TextStyle> change)
    {
        var copy = (TextStyle)MemberwiseClone();
        change(copy);
        return copy;
    }
}
