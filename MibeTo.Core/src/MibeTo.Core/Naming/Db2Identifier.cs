using System.Globalization;
using System.Text;

namespace MibeTo.Core.Naming;

/// <summary>
/// Reglas de nomenclatura de IBM i.
///
/// Un tipo documentado e invariante: ningún diálogo inventa sus propias reglas.
/// Distingue de forma explícita entre el nombre de sistema (máx. 10)
/// y el nombre SQL (máx. 128).
/// </summary>
/// <remarks>
/// <para>Fuentes: IBM i Db2 for i «Naming rules», «Naming conventions»
/// y «SQL naming rules».</para>
/// </remarks>
public static class Db2Identifier
{
    /// <summary>Máximo del nombre de sistema: 10 caracteres.</summary>
    public const int MaxSystemNameLength = 10;

    /// <summary>Máximo del nombre SQL: 128 caracteres.</summary>
    public const int MaxSqlNameLength = 128;

    /// <summary>Máximo del nombre de sistema de una columna.</summary>
    public const int MaxSystemColumnNameLength = 10;

    /// <summary>Caracteres nacionales extra que IBM i admite en posiciones internas.</summary>
    private const string NationalCharacters = "@#$";

    /// <summary>Primer carácter válido: letra o nacional.</summary>
    public static bool IsValidFirstChar(char c) => char.IsLetter(c) || NationalCharacters.Contains(c);

    /// <summary>Carácter válido en el cuerpo del nombre.</summary>
    public static bool IsValidBodyChar(char c) => char.IsLetterOrDigit(c) || c == '_' || NationalCharacters.Contains(c);

    /// <summary>Nombre de sistema válido (Library, objeto, miembro).</summary>
    public static bool IsValidSystemName(string name, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(name)) { error = "El nombre de sistema no puede estar vacío."; return false; }

        // Leading and trailing blanks are accepted and not counted. The length test, the character
        // tests and the error messages all use the trimmed text.
        var trimmed = name.Trim();
        if (trimmed.Length > MaxSystemNameLength)
        {
            error = $"El nombre de sistema '{trimmed}' tiene {trimmed.Length} caracteres; el máximo es {MaxSystemNameLength}.";
            return false;
        }
        // Whitespace-only input has already returned, so trimmed is never empty here and index 0
        // exists.
        if (!IsValidFirstChar(trimmed[0]))
        {
            error = $"El nombre de sistema '{trimmed}' debe empezar con una letra o con @, # o $.";
            return false;
        }
        // The loop starts at 1 because the first character has its own stricter rule. Positions in
        // the message are 1-based, so the third character is reported as position 3.
        for (var i = 1; i < trimmed.Length; i++)
        {
            if (!IsValidBodyChar(trimmed[i]))
            {
                error = $"El nombre de sistema '{trimmed}' contiene el carácter no permitido '{trimmed[i]}' en la posición {i + 1}. " +
                        "Solo se admiten letras, dígitos, guion bajo y @, # o $.";
                return false;
            }
        }
        // Case is checked last, so a name with both a bad character and lower case reports the
        // character. Lower case is rejected here, not folded to upper case.
        if (trimmed.Any(char.IsLower))
        {
            error = $"El nombre de sistema '{trimmed}' debe escribirse en mayúsculas.";
            return false;
        }
        return true;
    }

    /// <summary>Nombre SQL válido (tabla, vista, alias, columna, función, procedimiento).</summary>
    public static bool IsValidSqlName(string name, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(name)) { error = "El nombre SQL no puede estar vacío."; return false; }

        var trimmed = name.Trim();
        if (trimmed.Length > MaxSqlNameLength)
        {
            error = $"El nombre SQL '{trimmed}' tiene {trimmed.Length} caracteres; el máximo es {MaxSqlNameLength}.";
            return false;
        }
        if (!IsValidFirstChar(trimmed[0]))
        {
            error = $"El nombre SQL '{trimmed}' debe empezar con una letra o con @, # o $. " +
                    "Si necesita otros caracteres use un nombre delimitado entre comillas dobles.";
            return false;
        }
        // This checks the first character again, which does no harm because every valid first
        // character is also a valid body character. Unlike system names, lower case is not
        // rejected here.
        foreach (var c in trimmed)
        {
            if (!IsValidBodyChar(c))
            {
                error = $"El nombre SQL '{trimmed}' contiene el carácter no permitido '{c}'. " +
                        "Si necesita otros caracteres use un nombre delimitado entre comillas dobles.";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// ¿Puede aparecer tal cual en SQL sin convertirse en palabra reservada ni necesitar comillas?
    /// </summary>
    public static bool IsOrdinaryIdentifier(string name)
    {
        // The name is used as given, without trimming. Quote trims before calling this.
        if (string.IsNullOrWhiteSpace(name) || name.Length > MaxSqlNameLength) return false;
        if (!IsValidFirstChar(name[0])) return false;
        if (!name.All(IsValidBodyChar)) return false;
        if (name.Any(char.IsLower)) return false;
        return !SqlReservedWords.IsReserved(name);
    }

    /// <summary>
    /// Entrecomilla un identificador cuando hace falta: minúsculas, caracteres
    /// fuera del repertorio normal o palabras reservadas. Entrecomillar en mayúsculas
    /// un nombre que ya era válido daría un resultado idéntico, pero sin necesidad.
    /// </summary>
    public static string Quote(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("El identificador no puede estar vacío.", nameof(name));
        var trimmed = name.Trim();
        // Inside the quotes, embedded double quotes are doubled, so my"tab becomes "my""tab".
        return IsOrdinaryIdentifier(trimmed)
            ? trimmed
            : "\"" + trimmed.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>Calificador de un objeto: Library.Table (si hay Library).</summary>
    public static string QualifyAndQuote(string? library, string name) =>
        string.IsNullOrWhiteSpace(library)
            ? Quote(name)
            : Quote(library) + "." + Quote(name);

    /// <summary>
    /// Literal de cadena SQL con las comillas simples ya duplicadas (defensa contra
    /// inyección: nunca lo hagas a mano). La cadena vacía es un <c>DEFAULT ''</c>
    /// perfectamente válido y no debe degradarse a <c>NULL</c>.
    /// </summary>
    public static string QuoteLiteral(string? value) =>
        value is null ? "NULL" : "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Normaliza un nombre de sistema: mayúsculas, sin acentos y con sustituciones
    /// conservadoras (espacio, guion y punto → _). IBM i no permite espacios ni guiones en
    /// un nombre de sistema, y traducirlos a guion bajo evita el chasco habitual de
    /// empezar a escribir «CUENTA-CORRIENTE» en la caja. De cada letra con marca se
    /// conserva la letra base.
    /// </summary>
    public static string NormalizeToSystemCharset(string? name)
    {
        // Null or blank input gives an empty string, which IsValidSystemName still rejects.
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;

        // Se descomponen las letras acentuadas y se desecha solo la marca, así un
        // «Compañía» pegado arriba baja como «COMPANIA».
        var decomposed = name.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var raw in decomposed)
        {
            // FormD has split accented letters into base plus mark. Skipping the mark keeps the
            // base letter, so ñ becomes N.
            if (CharUnicodeInfo.GetUnicodeCategory(raw) == UnicodeCategory.NonSpacingMark) continue;
            var c = char.ToUpperInvariant(raw);
            // Any other character that is neither valid nor a separator is dropped without notice.
            if (IsValidBodyChar(c)) sb.Append(c);
            else if (c is ' ' or '-' or '.') sb.Append('_');
        }
        // Recomposes whatever is still decomposed after the marks were removed.
        var normalized = sb.ToString().Normalize(NormalizationForm.FormC);
        // For example, "1 año" becomes "1_ANO" and then "X1_ANO". The result is not cut to
        // MaxSystemNameLength. When every character was dropped it stays empty and gets no prefix.
        if (normalized.Length > 0 && !IsValidFirstChar(normalized[0])) normalized = "X" + normalized;
        return normalized;
    }
}
