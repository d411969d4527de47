using System.Globalization;

namespace MibeTo.Core.Presentation;

/// <summary>Un color opaco de una paleta, en RGB de 8 bits.</summary>
public readonly record struct OrionColor(byte R, byte G, byte B)
{
    /// <summary>Lee un color escrito <c>#RRGGBB</c>.</summary>
    /// <exception cref="FormatException">El texto no es <c>#RRGGBB</c>.</exception>
    public static OrionColor Parse(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        var text = hex.Trim();
        // The input must be exactly '#' plus six hex digits after trimming, so the parsed value
        // never exceeds 0xFFFFFF.
        if (text.Length != 7 || text[0] != '#'
            || !int.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            throw new FormatException($"«{hex}» no es un color #RRGGBB.");
        }

        // The byte casts keep the low 8 bits of each shift. For example, #1A2B3C gives R=0x1A,
        // G=0x2B, B=0x3C.
        return new OrionColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>Luminancia relativa según WCAG 2.x (0 negro, 1 blanco).</summary>
    public double RelativeLuminance => 0.2126 * Lineal(R) + 0.7152 * Lineal(G) + 0.0722 * Lineal(B);

    /// <summary>Relación de contraste WCAG con otro color, de 1:1 a 21:1 (no depende del orden).</summary>
    public double ContrastWith(OrionColor other)
    {
        var a = RelativeLuminance;
        var b = other.RelativeLuminance;
        // Adding 0.05 to both sides caps the ratio. White against black gives 1.05 / 0.05 = 21.
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    private static double Lineal(byte channel)
    {
        var c = channel / 255.0;
        // This is the sRGB transfer curve: linear below the 0.04045 threshold, a 2.4 power above
        // it.
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    public override string ToString() => $"#{R:X2}{G:X2}{B:X2}";
}
