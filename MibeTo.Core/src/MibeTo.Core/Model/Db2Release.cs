namespace MibeTo.Core.Model;

/// <summary>
/// Versión mínima de IBM i (V.R) requerida para una característica SQL o un
/// valor de tipo. Alimenta la conciencia-de-release del módulo SQL: el
/// editor completa solo lo soportado por el release detectado y avisa al
/// ejecutar una sentencia que exige uno superior.
/// </summary>
/// <remarks>
/// Cada elemento trae su release mínimo anotado; los conjuntos se filtran
/// con <see cref="Db2ReleaseExtensions.IsAtLeast"/> sin pasar por enteros, así que añadir un
/// release nuevo (p. ej. 7.8) no exige tocar ningún consumidor.
/// </remarks>
public enum Db2Release
{
    /// <summary>Release desconocido (no detectado): se ofrece el conjunto base 7.3+.</summary>
    Unknown = 0,

    /// <summary>IBM i 7.3 — release base del motor.</summary>
    V7R3,

    /// <summary>IBM i 7.4.</summary>
    V7R4,

    /// <summary>IBM i 7.5.</summary>
    V7R5,

    /// <summary>IBM i 7.6.</summary>
    V7R6
}

/// <summary>Utilidades de <see cref="Db2Release"/>.</summary>
public static class Db2ReleaseExtensions
{
    /// <summary>Etiqueta legible (<c>IBM i 7.5</c>); <c>Versión desconocida</c> para <see cref="Db2Release.Unknown"/>.</summary>
    public static string ToDisplayString(this Db2Release release) => release switch
    {
        Db2Release.V7R3 => "IBM i 7.3",
        Db2Release.V7R4 => "IBM i 7.4",
        Db2Release.V7R5 => "IBM i 7.5",
        Db2Release.V7R6 => "IBM i 7.6",
        _ => "Versión desconocida"
    };

    /// <summary>
    /// Indica si <paramref name="release"/> es el mínimo <paramref name="required"/>
    /// o uno posterior. <see cref="Db2Release.Unknown"/> se trata como
    /// <see cref="Db2Release.V7R3"/> (el conjunto base): preferimos ofrecer lo
    /// común antes que reducir el IntelliSense cuando no se ha detectado el
    /// release.
    /// </summary>
    public static bool IsAtLeast(this Db2Release release, Db2Release required)
    {
        // Unknown counts as the base release, so a V7R3 requirement passes when detection fails.
        var effective = release == Db2Release.Unknown ? Db2Release.V7R3 : release;
        // This comparison depends on the enum members being declared in ascending release order,
        // so a new release must be appended after V7R6.
        return effective >= required;
    }

    /// <summary>
    /// Mapea <paramref name="version"/>.<paramref name="release"/> (los dígitos
    /// devueltos por <c>SYSTOOLS.GET_SYSTEM_VALUE('QRELEASE')</c>, p. ej.
    /// 7.3.0.0 ⇒ (7, 3)) a un <see cref="Db2Release"/>. Una versión ≥7 con
    /// un release desconocido (p. ej. 7.8) cae al de <see cref="Db2Release.V7R6"/>,
    /// así una versión nueva nunca oculta características existentes.
    /// <see cref="Db2Release.Unknown"/> si nada coincide o el release no se puede
    /// interpretar.
    /// </summary>
    public static Db2Release FromVersionRelease(int version, int release) => (version, release) switch
    {
        (7, 3) => Db2Release.V7R3,
        (7, 4) => Db2Release.V7R4,
        (7, 5) => Db2Release.V7R5,
        (7, 6) => Db2Release.V7R6,
        (7, > 6) => Db2Release.V7R6,
        (> 7, _) => Db2Release.V7R6,
        _ => Db2Release.Unknown
    };

    /// <summary>
    /// Interpreta una cadena V.R del catálogo IBM i (valor de
    /// <c>SYSTOOLS.GET_SYSTEM_VALUE('QRELEASE')</c>, p. ej.
    /// <c>V7R3M0</c>) o un par con separador (<c>7.3</c>, <c>7.2.0.x</c>) y
    /// devuelve el <see cref="Db2Release"/> correspondiente; <see cref="Db2Release.Unknown"/>
    /// si no reconoce nada. Orden de parseo: <c>V7R3</c> (formato real), luego
    /// <c>7.3</c>.
    /// </summary>
    public static Db2Release Parse(string? text)
    {
        // Null or blank input returns Unknown instead of throwing.
        if (string.IsNullOrWhiteSpace(text))
            return Db2Release.Unknown;

        // Upper-casing lets lowercase input such as "v7r3m0" match the 'V' and 'R' checks.
        var trimmed = text.Trim().ToUpperInvariant();

        // V.R del servidor IBM i (p. ej. V7R3M0): los dígitos tras la V y el primero tras la R.
        if (trimmed.Length >= 4 && trimmed[0] == 'V')
        {
            var rPosition = trimmed.IndexOf('R');
            // rPosition > 1 requires at least one digit between V and R, and only the single digit
            // after R is read. For example, "V7R3M0" gives version "7" and release "3", which maps
            // to V7R3.
            if (rPosition > 1
                && int.TryParse(trimmed.AsSpan(1, rPosition - 1), out var version)
                && int.TryParse(trimmed.AsSpan(rPosition + 1, 1), out var rel))
                return FromVersionRelease(version, rel);
        }

        var parts = trimmed.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2
            && int.TryParse(parts[0], out var v)
            && int.TryParse(parts[1], out var r))
            return FromVersionRelease(v, r);

        return Db2Release.Unknown;
    }
}
