// Stand-in for java.sql.Date, java.sql.Time and java.sql.Timestamp: JDBC's date, time and
// timestamp values with their JDBC escape texts (valueOf / toString).
// IKVM's assemblies carry no nullable annotations: the Java API is nullable-oblivious.
#nullable disable
using System.Globalization;

namespace java.sql;

public sealed class Date
{
    internal Date(DateOnly value) => Value = value;

    internal DateOnly Value { get; }

    /// <param name="s">yyyy-[m]m-[d]d</param>
    public static Date valueOf(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        if (!DateOnly.TryParseExact(s, ["yyyy-M-d", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly value))
            throw new ArgumentException($"Invalid date: {s}");
        return new Date(value);
    }

    /// <returns>yyyy-mm-dd</returns>
    public string toString() => Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public override string ToString() => toString();
}

public sealed class Time
{
    internal Time(TimeOnly value) => Value = value;

    internal TimeOnly Value { get; }

    /// <param name="s">hh:mm:ss</param>
    public static Time valueOf(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        if (!TimeOnly.TryParseExact(s, ["H:m:s", "HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeOnly value))
            throw new ArgumentException($"Invalid time: {s}");
        return new Time(value);
    }

    /// <returns>hh:mm:ss</returns>
    public string toString() => Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    public override string ToString() => toString();
}

public sealed class Timestamp
{
    internal Timestamp(DateTime value) => Value = value;

    internal DateTime Value { get; }

    /// <param name="s">yyyy-[m]m-[d]d hh:mm:ss[.f...], up to nine fraction digits.</param>
    public static Timestamp valueOf(string s)
    {
        ArgumentNullException.ThrowIfNull(s);
        string text = s.Trim();
        int dot = text.IndexOf('.', StringComparison.Ordinal);
        if (dot >= 0 && text.Length - dot - 1 > 7)
            text = text[..(dot + 8)];
        if (!DateTime.TryParseExact(text,
                ["yyyy-M-d H:m:s", "yyyy-M-d H:m:s.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value))
            throw new ArgumentException($"Timestamp format must be yyyy-mm-dd hh:mm:ss[.fffffffff]: {s}");
        return new Timestamp(value);
    }

    /// <returns>yyyy-mm-dd hh:mm:ss.fffffffff, the fraction without trailing zeros (at least one digit).</returns>
    public string toString()
    {
        string fraction = Value.ToString("fffffff", CultureInfo.InvariantCulture).TrimEnd('0');
        return Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "." + (fraction.Length == 0 ? "0" : fraction);
    }

    public override string ToString() => toString();
}
