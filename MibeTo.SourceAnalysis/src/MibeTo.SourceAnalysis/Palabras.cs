namespace MibeTo.SourceAnalysis;

/// <summary>
/// Palabras clave de las especificaciones del fuente. Aquí se lee el prefijo
/// de una estructura y los nombres a los que remiten sus palabras clave.
/// </summary>
public static class Palabras
{
    /// <summary>
    /// PREFIX de una estructura: <c>PREFIX(OB)</c> o <c>PREFIX('DSCL':6)</c>.
    /// Sin prefijo declarado no hay prefijo.
    /// </summary>
    public static string? Prefijo(string keywords)
    {
        // Null when PREFIX is absent or has no parenthesis. Empty parentheses also give null,
        // through the length check below.
        string? valor = Valor(keywords, "PREFIX");
        // Keeps only the part before ':' without its quotes. PREFIX('DSCL':6) gives "DSCL" and
        // PREFIX(ob) gives "OB".
        return valor is { Length: > 0 }
            ? valor!.Split(':', StringSplitOptions.TrimEntries)[0]
                .Trim('\'', '"').ToUpperInvariant()
            : null;
    }

    /// <summary>Los caracteres que debe eliminar el prefijo: <c>PREFIX('DSCL':6)</c> → 6.</summary>
    public static int PrefijoRecorte(string keywords)
    {
        string? valor = Valor(keywords, "PREFIX");
        if (valor is not { Length: > 0 })
        {
            return 0;
        }
        var partes = valor.Split(':', StringSplitOptions.TrimEntries);
        // The trim count is the second part. PREFIX(OB) and a non-numeric count such as
        // PREFIX(X:A) both give 0.
        return partes.Length > 1 && int.TryParse(partes[1], out int n) ? n : 0;
    }

    /// <summary>
    /// Archivo externo: la palabra clave <c>EXTFILE()</c> o, si no está,
    /// <c>EXTDESC()</c>.
    /// </summary>
    public static string? ArchivoExterno(string keywords)
        => Nombre(Valor(keywords, "EXTFILE")) ?? Nombre(Valor(keywords, "EXTDESC"));

    /// <summary>
    /// Estructura externa de la que hereda esta entrada: <c>EXTNAME(DSCL006R)</c>
    /// o <c>LIKEREC(X : *ALL)</c>.
    /// </summary>
    public static string? DefinicionExterna(string keywords)
        => Nombre(Valor(keywords, "EXTNAME"))
           ?? Nombre(Valor(keywords, "LIKEREC"))
           ?? Nombre(Valor(keywords, "LIKEDS"))
           ?? Nombre(Valor(keywords, "LIKEFILE"));

    /// <summary>Nombres que usa la palabra clave para referirse a otra entrada de la D.</summary>
    public static IReadOnlyList<string> Referidos(string keywords)
    {
        List<string> resultado = [];
        foreach (string palabra in new[] { "LIKE", "LIKEDS", "LIKEREC", "LIKEFILE", "EXTNAME", "EXTPGM", "EXTPROC" })
        {
            string? nombre = Nombre(Valor(keywords, palabra));
            if (nombre is { Length: > 0 })
            {
                resultado.Add(nombre);
            }
        }
        return resultado;
    }

    /// <summary>
    /// Los nombres de <c>RENAME(CAMPO1:Nombre)</c> y <c>EXTFLD(Nombre)</c>.
    /// </summary>
    public static IReadOnlyList<string> Renombres(string keywords)
    {
        List<string> resultado = [];
        string? rename = Valor(keywords, "RENAME");
        if (rename is { Length: > 0 })
        {
            // Both sides of each pair are returned. RENAME(CAMPO1:Nombre) yields CAMPO1 and
            // NOMBRE, each upper-cased by Nombre.
            foreach (string par in rename.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string? nombre = Nombre(par);
                if (nombre is { Length: > 0 })
                {
                    resultado.Add(nombre);
                }
            }
        }

        string? extfld = Nombre(Valor(keywords, "EXTFLD"));
        if (extfld is { Length: > 0 })
        {
            resultado.Add(extfld);
        }

        return resultado;
    }

    /// <summary>
    /// Los argumentos de una palabra clave con valor y entre paréntesis. El
    /// valor puede ir separado por espacios (<c>WORK LIKE (...)</c>), y si falta
    /// el paréntesis de cierre se toma hasta el final.
    /// </summary>
    public static string? Valor(string keywords, string palabra)
    {
        if (keywords.Length == 0)
        {
            return null;
        }

        // El inicio debe ser un límite de palabra: sin él, X_LIKE(campo)
        // se tomaría por LIKE().
        bool EsParteDeNombre(char c) => char.IsLetterOrDigit(c) || c is '#' or '$' or '@' or '_';

        // The search resumes past every rejected hit. Searching "LIKEDS(X)" for LIKE finds index
        // 0, but the next character is 'D' and not '(', so the search continues from 4 and finally
        // returns null.
        int de = 0;
        while (true)
        {
            int donde = keywords.IndexOf(palabra, de, StringComparison.OrdinalIgnoreCase);
            if (donde < 0)
            {
                return null;
            }

            bool inicio = donde == 0 || !EsParteDeNombre(keywords[donde - 1]);
            int tras = donde + palabra.Length;
            while (tras < keywords.Length && char.IsWhiteSpace(keywords[tras]))
            {
                tras++;
            }
            if (inicio && tras < keywords.Length && keywords[tras] == '(')
            {
                // The counter begins at the '(' found at tras, so the first pass sets it to 1.
                // LIKE(A(1)) returns "A(1)" and does not stop at the inner ')'.
                int anidados = 0;
                for (int i = tras; i < keywords.Length; i++)
                {
                    if (keywords[i] == '(')
                    {
                        anidados++;
                    }
                    else if (keywords[i] == ')' && --anidados == 0)
                    {
                        return keywords[(tras + 1)..i].Trim();
                    }
                }
                // Without a closing parenthesis the value runs to the end of the text. "LIKE(ABC"
                // gives "ABC".
                return keywords[(tras + 1)..].Trim();
            }
            de = donde + palabra.Length;
        }
    }

    /// <summary>
    /// El nombre de archivo que hay en un argumento de esta palabra clave.
    /// EXTNAME admite <c>'Biblioteca/Tabla' : REC</c>; la parte tras los
    /// dos puntos es el formato y la biblioteca se descarta. Un valor especial
    /// no es un nombre: en <c>EXTPROC(*CL:'QCMDEXC')</c> el nombre es el literal
    /// que le sigue, y <c>EXTPROC(*DCLCASE)</c> no nombra nada.
    /// </summary>
    private static string? Nombre(string? valor)
    {
        if (valor is not { Length: > 0 })
        {
            return null;
        }
        // Only the first ':' part is a name. In EXTNAME('Lib/Tabla' : REC) the format REC is
        // dropped.
        string[] partes = valor.Split(':');
        string codigo = partes[0].Trim();
        // A special value such as *CL is replaced by the next part. *DCLCASE has no next part, so
        // it becomes empty and then null.
        if (codigo.StartsWith('*'))
        {
            codigo = partes.Length > 1 ? partes[1].Trim() : string.Empty;
        }
        codigo = codigo.Trim('\'', '"');
        // Only the text after the last '/' is kept. 'Lib/Tabla' gives TABLA.
        int barra = codigo.LastIndexOf('/');
        if (barra >= 0)
        {
            codigo = codigo[(barra + 1)..];
        }
        return codigo.Length == 0 ? null : codigo.ToUpperInvariant();
    }
}
