using System.Globalization;

namespace MibeTo.Compare.DataComparison;

/// <summary>
/// Un chunk de la comparación: un tramo <c>[From, To)</c> de las llaves.
/// </summary>
public sealed record KeyRange(long From, long To, int Index, int Count)
{
    /// <summary/>
    public string FromSql => From.ToString(CultureInfo.InvariantCulture);
    /// <summary/>
    public string ToSql => To.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reparte <c>[low, high]</c> en chunks de unas <paramref name="size"/> llaves,
    /// como mucho <paramref name="maxChunks"/>.
    /// </summary>
    public static IReadOnlyList<KeyRange> Split(long low, long high, long size, int maxChunks = 500)
    {
        // Rejects a zero size, which would divide by zero below, and reversed bounds.
        if (size <= 0 || high < low)
            return [];

        long span = high - low + 1;
        // The count is ceil(span/size), at least 1; the maxChunks cap makes chunks wider than
        // size.
        int número = (int)Math.Min(maxChunks, Math.Max(1, (span + size - 1) / size));
        // With low 1, high 10, size 3 there are 4 chunks of step 3: [1,4), [4,7), [7,10), [10,11).
        long paso = (long)Math.Ceiling(span / (double)número);

        var chunks = new List<KeyRange>(número);
        for (int i = 0; i < número; i++)
        {
            long desde = low + i * paso;
            // El último llega hasta el final.
            long hasta = i == número - 1 ? high + 1 : desde + paso;
            chunks.Add(new KeyRange(desde, hasta, i + 1, número));
        }
        return chunks;
    }
}
