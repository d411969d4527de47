using MibeTo.SourceAnalysis.Sql;

namespace MibeTo.SourceAnalysis;

/// <summary>
/// Analiza una sentencia SQL aislada: verbo, tablas y columnas.
/// Es intencionadamente tolerante.
/// </summary>
public static class EmbeddedSqlParser
{
    private static readonly string[] Verbos =
    [
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "CALL", "DECLARE", "OPEN", "FETCH",
        "CLOSE", "COMMIT", "ROLLBACK", "SET", "VALUES", "CREATE", "DROP", "ALTER", "GRANT",
        "REVOKE", "LOCK", "PREPARE", "EXECUTE", "WHENEVER", "CONNECT", "DESCRIBE",
    ];

    private static readonly string[] AntesDeTabla = ["FROM", "JOIN", "UPDATE", "INTO", "TABLE"];

    private static readonly IReadOnlySet<string> PalabrasClave = new HashSet<string>(StringComparer.Ordinal)
    {
        "SELECT", "FROM", "WHERE", "GROUP", "ORDER", "BY", "HAVING", "INTO", "VALUES", "SET",
        "AND", "OR", "NOT", "NULL", "IS", "IN", "LIKE", "BETWEEN", "EXISTS", "JOIN", "INNER",
        "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "ON", "AS", "DISTINCT", "ALL", "UNION",
        "FETCH", "FIRST", "ROWS", "ONLY", "WITH", "FOR", "UPDATE", "READ", "CURSOR", "DECLARE",
        "OPEN", "CLOSE", "COMMIT", "ROLLBACK", "CALL", "INSERT", "DELETE", "MERGE", "USING",
        "WHEN", "MATCHED", "THEN", "ELSE", "END", "CASE", "ASC", "DESC", "OPTIMIZE", "ISOLATION",
        "SKIP", "LOCKED", "DATA", "TABLE", "COUNT", "SUM", "MIN", "MAX", "AVG", "COALESCE",
        "CAST", "CURRENT", "DATE", "TIME", "TIMESTAMP", "USER", "SESSION", "OF",
    };

    /// <summary>
    /// Indica si una sentencia lee o cambia datos o definiciones según su verbo.
    /// </summary>
    public static UsageKind UsoDelVerbo(string verb)
        => verb?.ToUpperInvariant() switch
        {
            "INSERT" or "CREATE" or "DROP" or "ALTER" or "DELETE" => UsageKind.Write,
            "UPDATE" or "MERGE" => UsageKind.ReadWrite,
            "SELECT" or "VALUES" or "OPEN" or "FETCH" or "DECLARE" => UsageKind.Read,
            _ => UsageKind.Unknown,
        };

    /// <summary>
    /// Variables que entran o salen con <c>:</c> dentro de la sentencia, sin
    /// repetidas.
    /// </summary>
    public static IReadOnlyList<string> VariablesAnfitrionas(string text)
    {
        // Unlike the COBOL scan, names may hold $ . @ # _ but no hyphen. A trailing period is
        // dropped, so :REC.FLD. gives REC.FLD. The first spelling of each name is kept.
        List<string> resultado = [];
        HashSet<string> vistas = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < text.Length - 1; i++)
        {
            if (text[i] != ':' || !char.IsLetter(text[i + 1]))
            {
                continue;
            }

            int inicio = i + 1;
            int fin = inicio;
            while (fin < text.Length && (char.IsLetterOrDigit(text[fin]) || text[fin] is '$' or '.' or '@' or '#' or '_'))
            {
                fin++;
            }

            string nombre = text[inicio..fin].TrimEnd('.');
            if (nombre.Length > 0 && vistas.Add(nombre))
            {
                resultado.Add(nombre);
            }
            i = fin - 1;
        }

        return resultado;
    }

    public static SqlStatement Parse(string text, int startLine, int endLine)
    {
        // Text that normalizes to nothing returns null.
        string normalizada = Normalizar(text);
        if (normalizada.Length == 0)
        {
            return null!;
        }

        string[] palabras = normalizada.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (palabras.Length == 0)
        {
            return null!;
        }

        // Only the first word is matched. An unlisted verb leaves verbo null; tables are still
        // scanned, and no columns are collected.
        string verbo = Verbos.FirstOrDefault(v => v.Equals(palabras[0], StringComparison.OrdinalIgnoreCase));
        IReadOnlyList<string> tablas = Tablas(palabras, verbo);
        IReadOnlyList<string> columnas = Columnas(normalizada, verbo);

        return new SqlStatement(startLine, endLine, verbo, tablas, columnas, normalizada);
    }

    /// <summary>
    /// Deja un solo espacio entre palabras y separa paréntesis y comas para poder
    /// recorrerlas por tokens. Cada literal se sustituye por <c>''</c>.
    /// </summary>
    private static string Normalizar(string text)
    {
        // Each quote toggles string mode. A literal becomes '' and its content is dropped, so a
        // doubled quote starts another literal: 'IT''S' becomes ''''. Double quotes are not
        // treated as strings.
        System.Text.StringBuilder sb = new(text.Length);
        bool enCadena = false;
        bool separar = false;
        foreach (char c in text)
        {
            if (c == '\'')
            {
                if (!enCadena)
                {
                    sb.Append("''");
                }
                enCadena = !enCadena;
                continue;
            }

            if (enCadena)
            {
                continue;
            }

            if (char.IsWhiteSpace(c))
            {
                // A run of blanks becomes one space; leading blanks add none.
                separar = sb.Length > 0;
                continue;
            }

            if (separar)
            {
                sb.Append(' ');
                separar = false;
            }

            if (c is '(' or ')' or ',')
            {
                // Padding ( ) and , lets Split isolate them. The extra spaces vanish with
                // RemoveEmptyEntries.
                sb.Append(' ').Append(c).Append(' ');
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString().Trim();
    }

    private static IReadOnlyList<string> Tablas(string[] palabras, string verbo)
    {
        // Collects names after FROM, JOIN, UPDATE, INTO or TABLE. Each run ends at a keyword or at
        // a name not followed by a comma.
        List<string> tablas = [];
        HashSet<string> vistas = new(StringComparer.OrdinalIgnoreCase);
        // For these verbs INTO introduces host variables, not a table; for INSERT it names the
        // table.
        bool tablaTrasInto = verbo is "SELECT" or "FETCH" or "DECLARE" or "OPEN";

        for (int i = 0; i < palabras.Length - 1; i++)
        {
            string clave = palabras[i].ToUpperInvariant();
            if (!AntesDeTabla.Contains(clave) || (clave == "INTO" && tablaTrasInto))
            {
                continue;
            }

            for (int j = i + 1; j < palabras.Length; j++)
            {
                string candidata = palabras[j].Trim(',', '(', ')');
                if (candidata is "," or "(" or ")" or "")
                {
                    continue;
                }
                if (EsPalabraClave(candidata))
                {
                    break;
                }

                if (EsNombreDeTabla(candidata) && vistas.Add(Simplificar(candidata)))
                {
                    tablas.Add(Simplificar(candidata));
                }

                // Entre la tabla y la coma puede ir su alias, con o sin AS.
                int coma = j + 1 < palabras.Length && palabras[j + 1].Equals("AS", StringComparison.OrdinalIgnoreCase) ? j + 2 : j + 1;
                // FROM A X , B AS Y WHERE yields A and B. FOR UPDATE OF stops at OF.
                if (coma < palabras.Length && EsNombreDeTabla(palabras[coma]) && !EsPalabraClave(palabras[coma]))
                {
                    coma++;
                }
                if (coma < palabras.Length && palabras[coma] == ",")
                {
                    j = coma;
                    continue;
                }
                break;
            }
        }
        return tablas;
    }

    private static IReadOnlyList<string> Columnas(string sentencia, string verbo)
    {
        // SELECT takes the select list, UPDATE the left sides of SET up to WHERE, and INSERT the
        // first parenthesised list. Host variables, *, keywords and non-identifiers are dropped,
        // and A.COL becomes COL.
        List<string> columnas = [];
        HashSet<string> vistas = new(StringComparer.OrdinalIgnoreCase);

        void Anadir(string trozo)
        {
            foreach (string parte in trozo.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string limpia = parte.Trim('(', ')');
                if (limpia is "*" or "" || limpia.StartsWith(':') || EsPalabraClave(limpia) || !SourceText.IsIdentifier(limpia))
                {
                    continue;
                }
                string simple = Simplificar(limpia);
                if (vistas.Add(simple))
                {
                    columnas.Add(simple);
                }
            }
        }

        switch (verbo?.ToUpperInvariant())
        {
            case "SELECT":
                Anadir(Entre(sentencia, "SELECT", "FROM"));
                break;
            case "UPDATE":
                Anadir(Asignaciones(Entre(sentencia, "SET", "WHERE")));
                break;
            case "INSERT":
                Anadir(Entre(sentencia, "(", ")"));
                break;
        }
        return columnas;
    }

    private static string Asignaciones(string trozo)
    {
        // Splits on commas and keeps the left of each '=': A = :X , B = B + 1 gives A B.
        List<string> izquierdas = [];
        foreach (string parte in trozo.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            int igual = parte.IndexOf('=', StringComparison.Ordinal);
            izquierdas.Add(igual > 0 ? parte[..igual].Trim() : parte.Trim());
        }
        return string.Join(' ', izquierdas);
    }

    private static string Entre(string texto, string desde, string hasta)
    {
        // If desde is missing the result is empty. If hasta is missing the slice runs to the end
        // of the text.
        int inicio = BuscarPalabra(texto, desde, 0);
        if (inicio < 0)
        {
            return string.Empty;
        }
        inicio += desde.Length;
        int fin = BuscarPalabra(texto, hasta, inicio);
        return fin < 0 ? texto[inicio..] : texto[inicio..fin];
    }

    private static int BuscarPalabra(string texto, string palabra, int desde)
    {
        // A match counts only when neither neighbour is a name character, so FROM does not match
        // FROMDATE.
        int i = texto.IndexOf(palabra, desde, StringComparison.OrdinalIgnoreCase);
        while (i >= 0
               && ((i > 0 && EsDeNombre(texto[i - 1]))
                   || (i + palabra.Length < texto.Length && EsDeNombre(texto[i + palabra.Length]))))
        {
            i = texto.IndexOf(palabra, i + 1, StringComparison.OrdinalIgnoreCase);
        }
        return i;
    }

    private static bool EsDeNombre(char c)
        => char.IsLetterOrDigit(c) || c is '_' or '$' or '#' or '@' or '.' or '-';

    /// <summary>Acepta nombres que empiezan por letra, comillas o <c>#</c>, <c>$</c>, <c>@</c>; nunca variables con <c>:</c>.</summary>
    private static bool EsNombreDeTabla(string candidata)
        => candidata.Length > 0
           && (char.IsLetter(candidata[0]) || candidata[0] is '"' or '#' or '$' or '@')
           && !candidata.StartsWith(':');

    /// <summary>Nos quedamos con el nombre de la tabla, sin esquema y sin comillas.</summary>
    private static string Simplificar(string nombre)
    {
        // Drops outer double quotes and everything up to the last '.' or '/': MYLIB.ORDERS and
        // MYLIB/ORDERS both give ORDERS.
        string resultado = nombre.Trim('"');
        int punto = resultado.LastIndexOf('.');
        if (punto >= 0)
        {
            resultado = resultado[(punto + 1)..];
        }
        int barra = resultado.LastIndexOf('/');
        if (barra >= 0)
        {
            resultado = resultado[(barra + 1)..];
        }
        return resultado.ToUpperInvariant();
    }

    private static bool EsPalabraClave(string palabra)
        => PalabrasClave.Contains(palabra.ToUpperInvariant());
}
