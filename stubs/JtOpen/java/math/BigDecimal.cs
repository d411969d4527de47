// Stand-in for java.math.BigDecimal: a decimal number kept as its canonical text.
// IKVM's assemblies carry no nullable annotations: the Java API is nullable-oblivious.
#nullable disable
using System.Globalization;

namespace java.math;

public sealed class BigDecimal
{
    private readonly string _text;

    public BigDecimal(string val)
    {
        ArgumentNullException.ThrowIfNull(val);
        if (!decimal.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            throw new FormatException($"Character array is not a valid decimal number: {val}");
        _text = val.Trim();
    }

    internal decimal ToDecimal() => decimal.Parse(_text, NumberStyles.Float, CultureInfo.InvariantCulture);

    public string toString() => _text;

    public override string ToString() => _text;
}
