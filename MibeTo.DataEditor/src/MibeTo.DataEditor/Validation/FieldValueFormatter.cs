/*
 * Turns values returned by the provider into editor text according to the field's DB2 type. ToText
 * yields an empty string for null or DBNull. ToDisplayText shows the localized null marker for
 * them instead. All formatting uses the invariant culture, so the text does not depend on the
 * user's regional settings.
 */
namespace MibeTo.DataEditor.Validation;

using System.Globalization;
using MibeTo.Core.Localization;
using MibeTo.Core.Model;
using MibeTo.DataEditor.Model;

/// <summary>
/// Convierte el valor que devuelve el provider en texto para el editor.
/// Los campos de texto fijo llegan rellenos con espacios a la derecha, que se quitan para editar.
/// </summary>
public static class FieldValueFormatter
{
    public static string NullText => Textos.T("Ed.Nulo");

    public static string ToText(EditableField field, object? value)
    {
        ArgumentNullException.ThrowIfNull(field);

        if (value is null or DBNull)
        {
            return string.Empty;
        }

        // The switch dispatches on the runtime type of the value. Bytes become uppercase hex with
        // no separators, so {0x0A, 0xFF} gives "0AFF". Booleans become "1" or "0".
        return value switch
        {
            string text => FormatText(field, text),
            byte[] bytes => Convert.ToHexString(bytes),
            bool b => b ? "1" : "0",
            DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            TimeOnly time => time.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            DateTime timestamp => FormatTimestamp(field, timestamp),
            decimal dec => FormatDecimal(field, dec),
            float or double => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    public static string ToDisplayText(EditableField field, object? value)
    {
        if (value is not null and not DBNull)
        {
            return ToText(field, value);
        }

        return NullText;
    }

    private static string FormatText(EditableField field, string value)
    {
        // Only fixed-length Char and Graphic lose trailing spaces. Leading spaces, and any spaces
        // in other text types, are kept.
        if (field.DataType is Db2DataType.Char or Db2DataType.Graphic)
        {
            return value.TrimEnd(' ');
        }

        return value;
    }

    private static string FormatDecimal(EditableField field, decimal value)
    {
        // A null, zero or negative scale falls back to the default decimal text. Otherwise digits
        // are fixed to the scale, so scale 2 and 5.5m give "5.50".
        if (field.Scale is not > 0)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        return value.ToString("F" + field.Scale.Value.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    private static string FormatTimestamp(EditableField field, DateTime value)
    {
        // Los decimales de segundo que se muestran dependen de la precisión del campo.
        var fraction = field.DataType == Db2DataType.Timestamp
            ? Math.Clamp(field.Length ?? 6, 0, 6)
            : 6;

        // A fraction of zero drops the dot entirely. A Length of 3 gives ".fff". A Length above 6
        // is clamped to 6, and a null Length or a non-Timestamp field uses 6.
        var pattern = fraction == 0
            ? "yyyy-MM-dd HH:mm:ss"
            : "yyyy-MM-dd HH:mm:ss." + new string('f', fraction);

        return value.ToString(pattern, CultureInfo.InvariantCulture);
    }
}
