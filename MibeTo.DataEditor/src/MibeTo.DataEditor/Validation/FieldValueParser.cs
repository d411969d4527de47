/*
 * Turns the text a user typed for one column into a typed value ready for insert or update, or
 * into a localized error. Parse handles the NULL flag, server-assigned columns and optional
 * upper-casing first, then dispatches on the field's edit category to one private parser per kind
 * of data. Numeric text goes through TryNormalizeNumber before the type-specific integer, floating
 * or fixed-point check, and date and time text is matched against the fixed format lists below.
 * Results carry either a value plus an optional warning message, as with truncated decimals, or an
 * error.
 */
using System.Globalization;
using MibeTo.Core.Localization;
using MibeTo.Core.Model;
using MibeTo.DataEditor.Model;

namespace MibeTo.DataEditor.Validation;

/// <summary>Convierte el texto de un control de edición en el valor tipado para
/// insertar/actualizar.</summary>
public static class FieldValueParser
{
    /// <summary>
    /// Accepted DATE layouts; TryParseExact with invariant culture must match one of them exactly,
    /// so free forms such as month names are rejected.
    /// </summary>
    private static readonly string[] DateFormats =
    {
        "yyyy-MM-dd", "yyyyMMdd", "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "yyyy/MM/dd",
    };

    /// <summary>
    /// A value typed as HH:mm or HHmmss is accepted; the HH:mm form yields zero seconds.
    /// </summary>
    private static readonly string[] TimeFormats = { "HH:mm:ss", "HH.mm.ss", "HH:mm", "HHmmss" };

    /// <summary>
    /// Timestamps may carry six or three fraction digits or none, and may use a space, a T, or the
    /// dash-and-dot separators of the DB2 timestamp string form.
    /// </summary>
    private static readonly string[] TimestampFormats =
    {
        "yyyy-MM-dd HH:mm:ss.ffffff", "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss.ffffff", "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-dd-HH.mm.ss.ffffff", "yyyy-MM-dd-HH.mm.ss",
    };

    /// <param name="field">Columna destino.</param>
    /// <param name="text">Texto escrito por el usuario.</param>
    /// <param name="isNull">Si el control marca el campo como NULL.</param>
    public static FieldParseResult Parse(EditableField field, string text, bool isNull)
    {
        ArgumentNullException.ThrowIfNull(field);

        // NULL is resolved before anything else, so a nullable column yields a null value even
        // when it is server-assigned, and the typed text is ignored.
        if (isNull)
        {
            return field.IsNullable
                ? FieldParseResult.Valid(null, null)
                : FieldParseResult.Invalid(Textos.T("Ed.Val.NoNulo", field.Name));
        }

        if (field.IsServerAssigned)
        {
            return FieldParseResult.Invalid(Textos.T("Ed.Val.NoEditable", field.Name));
        }

        // A null text counts as empty, and upper-casing applies to every category, so hex digits
        // and boolean words are affected too.
        string t = field.UppercaseInput ? (text ?? string.Empty).ToUpperInvariant() : (text ?? string.Empty);

        return field.Category switch
        {
            FieldEditCategory.Character => ParseCharacter(field, t),
            FieldEditCategory.Numeric => ParseNumeric(field, t),
            FieldEditCategory.DateTime => ParseDateTime(field, t),
            FieldEditCategory.Binary => ParseBinary(field, t),
            FieldEditCategory.Boolean => ParseBoolean(field, t),
            FieldEditCategory.LargeObject => FieldParseResult.Invalid(Textos.T("Ed.Val.SinSoporte", field.Name, field.TypeDescription)),
            _ => FieldParseResult.Invalid(Textos.T("Ed.Val.SinSoporte", field.Name, field.TypeDescription)),
        };
    }

    private static FieldParseResult ParseCharacter(EditableField field, string text)
    {
        // A missing or non-positive Length disables the check, and empty text is valid for
        // character columns. The text is not trimmed, so surrounding spaces count against the
        // limit.
        if (field.Length is { } len && len > 0)
        {
            // Depending on the CCSID, the limit is compared either with the number of characters
            // or with the byte count that CcsidByteCounter.Count reports for that CCSID.
            if (CcsidByteCounter.MeasuresInCharacters(field.Ccsid))
            {
                if (text.Length > len)
                {
                    return FieldParseResult.Invalid(Textos.T("Ed.Val.TextoLargo", field.Name, len, text.Length));
                }
            }
            else
            {
                int bytes = CcsidByteCounter.Count(text, field.Ccsid);
                if (bytes > len)
                {
                    return FieldParseResult.Invalid(Textos.T("Ed.Val.BytesLargo", field.Name, len, bytes, field.Ccsid?.ToString(CultureInfo.InvariantCulture) ?? "?"));
                }
            }
        }

        return FieldParseResult.Valid(text, null);
    }

    private static FieldParseResult ParseNumeric(EditableField field, string text)
    {
        string trimmed = text.Trim();
        // Unlike character columns, a numeric column given only spaces is reported as missing a
        // value instead of producing an empty string.
        if (trimmed.Length == 0)
        {
            return FieldParseResult.Invalid(Textos.T("Ed.Val.FaltaValor", field.Name));
        }

        // Cultura invariante: con separador decimal local el usuario escribiría una
        // coma y DB2 la rechazaría. Persistir siempre con punto.
        string normalized;
        if (!TryNormalizeNumber(trimmed, out normalized))
        {
            return FieldParseResult.Invalid(Textos.T("Ed.Val.NumeroInvalido", field.Name, text));
        }

        // Any data type not listed here, such as DECIMAL, NUMERIC or DECFLOAT, falls through to
        // the fixed-point parser.
        switch (field.DataType)
        {
            case Db2DataType.SmallInt:
                // Parsing as long first lets the range test catch overflow: for SMALLINT, 40000
                // parses but exceeds 32767 and is reported as out of range, not as invalid.
                return ParseInteger(field, normalized, short.MinValue, short.MaxValue, v => (short)v);
            case Db2DataType.Integer:
                return ParseInteger(field, normalized, int.MinValue, int.MaxValue, v => (int)v);
            case Db2DataType.BigInt:
                return ParseInteger(field, normalized, long.MinValue, long.MaxValue, v => v);
            case Db2DataType.Real:
            case Db2DataType.Double:
            {
                // The Float style accepts the normalized text with a decimal point; REAL and
                // DOUBLE are both returned as double.
                if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double dbl))
                {
                    return FieldParseResult.Valid(dbl, null);
                }

                return FieldParseResult.Invalid(Textos.T("Ed.Val.NumeroInvalido", field.Name, text));
            }

            default:
                return ParseFixedPoint(field, normalized, text);
        }
    }

    /// <summary>Normaliza el separador decimal del texto:
    /// <c>true</c> si el número es válido. Una sola coma o un solo punto pasan a
    /// separador invariante; sin separador se acepta tal cual. Cualquier otro
    /// carácter fuera del patrón numérico lo rechaza.</summary>
    private static bool TryNormalizeNumber(string text, out string normalized)
    {
        // Example: "1,5" has one comma and becomes "1.5"; "1.000,50" mixes both separators and
        // "1,2,3" repeats one, so both are rejected.
        normalized = text;
        // Una sola coma o un solo punto suele ser separador decimal. Si el
        // usuario mezcla ambos (1.000,50 / 1,000.50) o repite cualquiera de
        // los dos (1,2,3), la intención no es un decimal simple: se rechaza.
        int dotCount = text.Count(c => c == '.');
        int commaCount = text.Count(c => c == ',');
        if (dotCount > 1 || commaCount > 1 || (dotCount == 1 && commaCount == 1))
        {
            return false;
        }

        normalized = commaCount == 1 ? text.Replace(',', '.') : text;

        foreach (char c in normalized)
        {
            // Only digits, signs and the point survive, so exponents like 1e5, spaces or currency
            // symbols fail here. Where the signs sit is left to the later TryParse calls.
            if (!char.IsDigit(c) && c != '+' && c != '-' && c != '.')
            {
                return false;
            }
        }

        return true;
    }

    private static FieldParseResult ParseInteger(EditableField field, string text, long min, long max, Func<long, object> convert)
    {
        // The Integer style has no decimal point, so "1.5" for an integer column ends here as an
        // invalid number.
        if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value))
        {
            return FieldParseResult.Invalid(Textos.T("Ed.Val.NumeroInvalido", field.Name, text));
        }

        if (value < min || value > max)
        {
            return FieldParseResult.Invalid(Textos.T("Ed.Val.FueraDeRango", field.Name, field.TypeDescription, text));
        }

        return FieldParseResult.Valid(convert(value), null);
    }

    private static FieldParseResult ParseFixedPoint(EditableField field, string normalized, string original)
    {
        if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
        {
            return FieldParseResult.Invalid(Textos.T("Ed.Val.NumeroInvalido", field.Name, original));
        }

        // DECFLOAT es coma flotante decimal: no tiene dígitos ni escala contra
        // los que acotar. Comprobarlos aquí rechazaría valores válidos.
        if (field.DataType == Db2DataType.Decfloat)
        {
            return FieldParseResult.Valid(value, null);
        }

        // For fixed-point columns Length holds the total digit count; a missing Scale is treated
        // as zero.
        int precision = field.Length ?? 0;
        int scale = field.Scale ?? 0;

        // Forma del número en DB2. Precision 0 = sin comprobación de dígitos.
        if (precision <= 0)
        {
            return FieldParseResult.Valid(value, null);
        }

        int integerDigits = precision - scale;
        var abs = decimal.Truncate(Math.Abs(value));
        // Integer digits are counted from the truncated absolute value: for DECIMAL(5,2), 1234.5
        // truncates to 1234, Log10 gives 3.09, floor plus one is 4, which exceeds the 3 allowed
        // and is rejected. Zero counts as one digit.
        int integerDigitsIn = abs == 0 ? 1 : (int)Math.Floor(Math.Log10((double)abs)) + 1;
        if (abs != 0 && integerDigitsIn > integerDigits)
        {
            return FieldParseResult.Invalid(Textos.T("Ed.Val.DemasiadosEnteros", field.Name, integerDigits, integerDigitsIn));
        }

        // El exceso de decimales se trunca con aviso; el de enteros, como se
        // ve arriba, se rechaza.
        if (Scale(value) > scale)
        {
            // Rounding toward zero truncates: with scale 2, 12.345 becomes 12.34 and -12.345
            // becomes -12.34. The value is still valid, but the message formatted through
            // FieldValueFormatter travels with it as a warning.
            decimal truncated = decimal.Round(value, scale, MidpointRounding.ToZero);
            return FieldParseResult.Valid(
                truncated,
                Textos.T("Ed.Val.DecimalesTruncados", field.Name, scale, FieldValueFormatter.ToText(field, truncated)));
        }

        return FieldParseResult.Valid(value, null);
    }

    /// <summary>
    /// Bits 16 to 23 of the fourth element from decimal.GetBits hold the scale, which keeps
    /// trailing zeros: "1.50" parses with scale 2, so it is compared as written.
    /// </summary>
    private static int Scale(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0xFF;

    private static FieldParseResult ParseDateTime(EditableField field, string text)
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return FieldParseResult.Invalid(Textos.T("Ed.Val.FaltaValor", field.Name));
        }

        // The default branch covers TIMESTAMP and any other type of this category, producing a
        // DateTime; DATE and TIME drop the unused part into DateOnly or TimeOnly.
        switch (field.DataType)
        {
            case Db2DataType.Date:
            {
                if (!DateTime.TryParseExact(trimmed, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                {
                    return FieldParseResult.Invalid(Textos.T("Ed.Val.FechaInvalida", field.Name, text));
                }

                return FieldParseResult.Valid(DateOnly.FromDateTime(d), null);
            }

            case Db2DataType.Time:
            {
                if (!DateTime.TryParseExact(trimmed, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                {
                    return FieldParseResult.Invalid(Textos.T("Ed.Val.HoraInvalida", field.Name, text));
                }

                return FieldParseResult.Valid(TimeOnly.FromDateTime(d), null);
            }

            default:
            {
                if (!DateTime.TryParseExact(trimmed, TimestampFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                {
                    return FieldParseResult.Invalid(Textos.T("Ed.Val.MarcaInvalida", field.Name, text));
                }

                return FieldParseResult.Valid(d, null);
            }
        }
    }

    private static FieldParseResult ParseBinary(EditableField field, string text)
    {
        // Spaces are stripped before counting, so "0A 1B" becomes "0A1B", two bytes. An odd count
        // such as "ABC" gets its own message carrying the length 3.
        string normalized = text.Replace(" ", string.Empty, StringComparison.Ordinal).Trim();
        if (normalized.Length == 0)
        {
            // Empty input yields a zero-length array, not null; a NULL value is only produced
            // through the isNull flag in Parse.
            return FieldParseResult.Valid(Array.Empty<byte>(), null);
        }

        if (normalized.Length % 2 != 0)
        {
            return FieldParseResult.Invalid(Textos.T("Ed.Val.HexImpar", field.Name, normalized.Length));
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromHexString(normalized);
        }
        catch (FormatException)
        {
            return FieldParseResult.Invalid(Textos.T("Ed.Val.HexInvalido", field.Name, text));
        }

        // The length limit is checked against decoded bytes, not hex characters: a column of
        // length 2 accepts "0A1B" but not "0A1B2C".
        if (field.Length is { } len && len > 0 && bytes.Length > len)
        {
            return FieldParseResult.Invalid(Textos.T("Ed.Val.BinarioLargo", field.Name, len, bytes.Length));
        }

        return FieldParseResult.Valid(bytes, null);
    }

    private static FieldParseResult ParseBoolean(EditableField field, string text)
    {
        // Comparison is on the upper-cased, trimmed text, so "sí", " yes " and "t" all map to
        // true; empty text or any other word is invalid.
        string normalized = text.Trim().ToUpperInvariant();
        return normalized switch
        {
            "SI" or "SÍ" or "YES" or "TRUE" or "1" or "S" or "T" or "Y" => FieldParseResult.Valid(true, null),
            "NO" or "FALSE" or "0" or "F" or "N" => FieldParseResult.Valid(false, null),
            _ => FieldParseResult.Invalid(Textos.T("Ed.Val.LogicoInvalido", field.Name, text)),
        };
    }
}
