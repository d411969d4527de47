namespace MibeTo.DataEditor.Diagnostics;

/// <summary>
/// Result of checking whether a block of bytes is a valid packed or zoned decimal, from
/// System/370, and its value when it is.
///
/// The packed decimal format puts two digits in each byte and the sign in the last nibble. A
/// nibble above nine is therefore not a digit: if one is found, the returned record names the
/// nibble where it was found so the caller can tell why a value came out empty.
/// </summary>
/// <param name="Valid">
/// Whether the bytes form a valid decimal: every data digit between zero and nine and a sign
/// nibble from A to F (A, C, E and F mean positive; B and D mean negative).
/// </param>
/// <param name="Value">
/// The decimal value when <paramref name="Valid"/> is true; zero otherwise.
/// </param>
/// <param name="Problem">
/// Human-readable explanation when the bytes are not a valid decimal; null when
/// <paramref name="Valid"/> is true.
/// </param>
/// <param name="BadNibbleIndex">
/// Zero based index in <b>nibbles</b> (not bytes) of the nibble that is not a digit, or of the
/// sign nibble that is not a sign, when <paramref name="Valid"/> is false; -1 otherwise.
/// </param>
public sealed record DecimalCheck(bool Valid, decimal Value, string? Problem = null, int BadNibbleIndex = -1);
