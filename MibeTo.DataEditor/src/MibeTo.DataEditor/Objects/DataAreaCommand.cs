using System.Globalization;
using MibeTo.Core.Localization;

namespace MibeTo.DataEditor.Objects;

/// <summary>Comando que cambia el valor de un área de datos.</summary>
public static class DataAreaCommand
{
    /// <summary>Resultado de la preparación.</summary>
    public sealed record Prepared(bool Ok, string? Command, string? Error);

    /// <summary>
    /// Valida el valor y monta el CHGDTAARA. Los valores de carácter se delimitan
    /// con comillas sencillas para que no se interpreten como parámetros.
    /// </summary>
    public static Prepared Prepare(DataAreaInfo area, string? value)
    {
        ArgumentNullException.ThrowIfNull(area);

        if (!area.CanChange)
        {
            return new Prepared(false, null, Textos.T("Obj.Dta.NoSeCambia", area.RawType));
        }

        // A null value becomes empty. That gives an empty character literal and a failure for
        // decimal or logical.
        var text = value ?? string.Empty;
        return area.Kind switch
        {
            DataAreaKind.Character => PrepareCharacter(area, text),
            DataAreaKind.Decimal => PrepareDecimal(area, text),
            DataAreaKind.Logical => PrepareLogical(area, text),
            _ => new Prepared(false, null, Textos.T("Obj.Dta.NoSeCambia", area.RawType)),
        };
    }

    private static Prepared PrepareCharacter(DataAreaInfo area, string value)
    {
        // Length is checked before quotes are doubled, so each quote counts once.
        if (value.Length > area.Length)
        {
            return new Prepared(false, null, Textos.T("Obj.Dta.Largo", area.Name, area.Length, value.Length));
        }

        // Las comillas simples del valor se duplican dentro del literal.
        var literal = "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
        return new Prepared(true, $"CHGDTAARA DTAARA({area.Library}/{area.Name} *ALL) VALUE({literal})", null);
    }

    private static Prepared PrepareDecimal(DataAreaInfo area, string value)
    {
        // Commas become dots before parsing, so "1,5" reads as 1.5. A value with both a thousands
        // separator and a decimal mark then fails.
        if (!decimal.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
        {
            return new Prepared(false, null, Textos.T("Obj.Dta.NoNumero", area.Name, value));
        }

        // These are the integer digits allowed. *DEC(5,2) leaves 3, so 1234.5 fails the next
        // check.
        var entera = area.Length - area.Decimals;
        var parteEntera = decimal.Truncate(Math.Abs(number));
        // Zero is special-cased because Log10(0) is negative infinity. For 123.45, the integer
        // part 123 gives floor(2.09) + 1 = 3 digits.
        var digitos = parteEntera == 0 ? 1 : (int)Math.Floor(Math.Log10((double)parteEntera)) + 1;

        if (parteEntera != 0 && digitos > entera)
        {
            return new Prepared(false, null, Textos.T("Obj.Dta.DemasiadosDigitos", area.Name, entera, digitos));
        }

        // Trunca a los decimales del área en lugar de redondear.
        var truncado = decimal.Round(number, area.Decimals, MidpointRounding.ToZero);

        // Punto y sin separador de miles: la cultura del servidor puede no coincidir.
        var literal = truncado.ToString("0." + new string('0', area.Decimals), CultureInfo.InvariantCulture);
        return new Prepared(true, $"CHGDTAARA DTAARA({area.Library}/{area.Name} *ALL) VALUE({literal})", null);
    }

    private static Prepared PrepareLogical(DataAreaInfo area, string value)
    {
        // Upper-casing lets "sí" match "SÍ".
        var normalized = value.Trim().ToUpperInvariant();

        var literal = normalized switch
        {
            "SI" or "SÍ" or "TRUE" or "1" or "S" or "Y" => "1",
            "NO" or "FALSE" or "0" or "N" => "0",
            _ => null,
        };

        if (literal is null)
        {
            return new Prepared(false, null, Textos.T("Obj.Dta.NoLogico", area.Name, value));
        }

        return new Prepared(true, $"CHGDTAARA DTAARA({area.Library}/{area.Name} *ALL) VALUE('{literal}')", null);
    }
}
