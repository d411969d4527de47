namespace MibeTo.Licensing;

/// <summary>
/// PLACEHOLDER — clave pública de desarrollo.
///
/// Si el par de claves se pierde o se ve comprometido hay que generar un par
/// nuevo, sustituir esta propiedad con la pública resultante y recompilar —
/// las claves ya emitidas con la anterior dejarán de validar.
///
/// NO usar este par de claves en producción.
/// </summary>
public static class LicensePublicKey
{
    /// <summary>
    /// A const is copied into every assembly that reads it when that assembly is compiled, so those
    /// assemblies need rebuilding too when this changes.
    /// </summary>
    public const string Value =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEh4Z7/xH0E5b/l+VvXW1hmQcCN7/t9fXLcGgR3HtyJc/1PyQyl15F47pp1MCXeE9VN7KNXbnzax8kJdUPi6phKA==";

    /// <summary>Marca explícita para que ninguna build salga con esta clave por descuido.</summary>
    public const bool IsDevelopmentKey = true;
}
