namespace MibeTo.DataEditor.Validation;

using System.Text;

/// <summary>
/// El tamaño de un campo DB2 se mide en bytes según el CCSID, no en caracteres.
/// Hace falta para advertir antes de enviar y ver cuántos bytes quedarán tras la conversión.
/// </summary>
public static class CcsidByteCounter
{
    public const int Utf16 = 1200;
    public const int Ucs2 = 13488;
    public const int Utf8 = 1208;

    /// <summary>Datos sin conversión.</summary>
    public const int Binary = 65535;

    /// <summary>
    /// Número de bytes que ocuparía el texto en ese CCSID.
    /// EBCDIC de un solo byte se aproxima a caracteres, que es lo que muestra el editor.
    /// </summary>
    public static int Count(string text, int? ccsid)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A null CCSID falls through to the default and counts UTF-16 code units, the same as
        // Utf16 and Ucs2.
        return ccsid switch
        {
            Binary => text.Length,
            Utf8 => Encoding.UTF8.GetByteCount(text),
            Utf16 or Ucs2 => text.Length,
            int single when Array.Exists(MixedCcsids, c => c == single) => CountMixed(text),
            _ => text.Length
        };
    }

    /// <summary>
    /// Si el tamaño del campo se mide en caracteres en lugar de en bytes.
    /// </summary>
    public static bool MeasuresInCharacters(int? ccsid) => ccsid is null or Utf16 or Ucs2;

    private static int CountMixed(string text)
    {
        var total = 0;
        foreach (var ch in text)
        {
            // In the mixed CCSIDs listed in MixedCcsids, characters below 128 count as one byte
            // and all others as two. For example, "ab中" gives 1 + 1 + 2 = 4.
            total += ch < 128 ? 1 : 2;
        }

        return total;
    }

    private static readonly int[] MixedCcsids = [930, 933, 935, 937, 939, 1364, 1371, 1388, 1399, 5026, 5035];
}
