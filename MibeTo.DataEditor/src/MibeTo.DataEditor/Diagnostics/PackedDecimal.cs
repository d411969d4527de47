namespace MibeTo.DataEditor.Diagnostics;

/// <summary>
/// Reads packed and zoned decimal fields, the numeric types of System/370.
///
/// In the zoned format each byte holds one digit in its low nibble and the high nibble of the
/// last byte carries the sign; in the packed format two digits share each byte and the sign is
/// the last nibble.
///
/// A, C, E and F are read as positive signs, B and D as negative ones.
/// </summary>
public static class PackedDecimal
{
    private const int SignPositiveA = 0xA;
    private const int SignNegativeB = 0xB;
    private const int SignPositiveC = 0xC;
    private const int SignNegativeD = 0xD;
    private const int SignPositiveE = 0xE;
    private const int SignPositiveF = 0xF;

    /// <summary>
    /// Reads a packed decimal field.
    ///
    /// es: Lee un campo decimal empacado.
    /// </summary>
    public static DecimalCheck ReadPacked(ReadOnlySpan<byte> bytes, int scale)
    {
        if (bytes.Length == 0)
            return new DecimalCheck(false, 0m, "El campo no tiene bytes.");

        // One character per nibble: two for each byte except the last one, whose low nibble is
        // the sign. The sign is not a digit and is read separately.
        var hex = new char[bytes.Length * 2 - 1];
        // Count of digit characters written so far; it becomes the digit count handed to Componer.
        var cuantos = 0;

        for (var indice = 0; indice < bytes.Length; indice++)
        {
            // Nibble indices count two per byte: the high nibble of byte i is 2i and the low one
            // is 2i+1.
            var alto = (bytes[indice] >> 4) & 0x0F;
            var bajo = bytes[indice] & 0x0F;

            if (alto > 9)
                return Invalido(indice * 2, alto);
            hex[cuantos++] = (char)('0' + alto);

            // This sits after the high nibble and before the low one because the last byte's high
            // nibble is still a digit while its low nibble is the sign. For 12 34 5C the digits
            // are 12345 and the sign is C.
            if (indice == bytes.Length - 1)
                return Componer(hex, cuantos, bajo, scale, indice * 2 + 1);

            if (bajo > 9)
                return Invalido(indice * 2 + 1, bajo);
            hex[cuantos++] = (char)('0' + bajo);
        }

        return new DecimalCheck(false, 0m, "El campo empacado no tiene nibble de signo.");
    }

    /// <summary>
    /// Reads a zoned decimal field.
    ///
    /// es: Lee un campo decimal zonificado.
    /// </summary>
    public static DecimalCheck ReadZoned(ReadOnlySpan<byte> bytes, int scale)
    {
        if (bytes.Length == 0)
            return new DecimalCheck(false, 0m, "El campo no tiene bytes.");

        var hex = new char[bytes.Length];

        for (var indice = 0; indice < bytes.Length; indice++)
        {
            var digito = bytes[indice] & 0x0F;
            // The zone nibble is not checked. Only the low nibble must be a digit, and its nibble
            // index is 2i+1.
            if (digito > 9)
                return Invalido((indice * 2) + 1, digito);

            hex[indice] = (char)('0' + digito);
        }

        // The sign is the high nibble of the last byte, at nibble index (n-1)*2. With F1 F2 D3 the
        // value is -123.
        var signo = (bytes[^1] >> 4) & 0x0F;

        return Componer(hex, bytes.Length, signo, scale, (bytes.Length - 1) * 2);
    }

    /// <summary>
    /// How many bytes a packed decimal with <paramref name="digits"/> numeric digits occupies.
    /// Each byte holds two nibbles and one nibble goes to the sign, so with an odd number of
    /// digits the last byte carries one digit and the sign.
    ///
    /// es: Cuantos bytes ocupa un decimal empacado con esta cantidad de digitos.
    /// </summary>
    public static int PackedBytes(int digits) => digits / 2 + 1;

    /// <summary>
    /// Parses a hex string such as "1A2B3C" into the bytes it names. Spaces are ignored so a
    /// value copied from a dump works as it is.
    ///
    /// es: Convierte una cadena hexadecimal como "1A2B3C" en los bytes que representa.
    /// </summary>
    public static byte[]? FromHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return null;

        // Only spaces are removed. Trim then drops other whitespace at the ends, so inner tabs or
        // newlines make the parse fail and return null.
        var limpio = hex.Replace(" ", string.Empty, StringComparison.Ordinal).Trim();

        // An odd count of hex digits cannot name whole bytes.
        if (limpio.Length % 2 != 0)
            return null;

        try
        {
            return Convert.FromHexString(limpio);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static DecimalCheck Componer(ReadOnlySpan<char> digitos, int cuantos, int signo, int escala, int posicionSigno)
    {
        var negativo = signo switch
        {
            SignPositiveA or SignPositiveC or SignPositiveE or SignPositiveF => false,
            SignNegativeB or SignNegativeD => true,
            _ => (bool?)null,
        };

        if (negativo is null)
            return new DecimalCheck(false, 0m, $"El nibble de signo es {signo:X} y solo valen C, D o F.", posicionSigno);

        var texto = new string(digitos[..cuantos]);

        if (escala > 0)
        {
            // Padding keeps at least one digit before the point: 5 with scale 2 becomes 005, then
            // 0.05; 12345 becomes 123.45. A scale of zero or less adds no point.
            if (texto.Length <= escala)
                texto = texto.PadLeft(escala + 1, '0');

            texto = texto.Insert(texto.Length - escala, ".");
        }

        // Invariant culture keeps the point as the decimal separator under any current culture.
        // Digits beyond decimal's range fail here.
        if (!decimal.TryParse(
                texto,
                global::System.Globalization.NumberStyles.Number,
                global::System.Globalization.CultureInfo.InvariantCulture,
                out var valor))
        {
            return new DecimalCheck(false, 0m, "Los dígitos no forman un número.");
        }

        // The digits are always parsed unsigned and the sign is applied afterwards.
        return new DecimalCheck(true, negativo.Value ? -valor : valor);
    }

    private static DecimalCheck Invalido(int indice, int nibble) =>
        new(false, 0m, $"El nibble de la posición {indice.ToString(global::System.Globalization.CultureInfo.InvariantCulture)} vale {nibble:X} y solo valen del 0 al 9.", indice);
}
