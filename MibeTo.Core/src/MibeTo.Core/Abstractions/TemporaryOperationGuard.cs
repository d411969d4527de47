namespace MibeTo.Core.Abstractions;

/// <summary>
/// Qué sentencias pueden ir por los caminos que escapan de las
/// protecciones de una conexión normal, y con qué condiciones.
///
/// Dos cosas pueden ir por uno de esos caminos:
///
/// 1. DDL sobre QTEMP, la biblioteca de trabajo de la sesión.
/// 2. Mandatos CL de solo lectura (DSP*), que solo pueden escribir
///    su salida en QTEMP.
///
/// Una comprobación del llamador como `if (!IsReadOnly) ExecuteCommand`
/// dejaría pasar una sentencia DDL sobre el CATÁLOGO REAL, que es justo
/// lo que una conexión en solo lectura promete no hacer.
/// Aquí la decisión la toma la conexión, no quien la llama.
/// </summary>
public static class TemporaryOperationGuard
{
    /// <summary>Biblioteca de trabajo de una sesión; no existe ninguna otra.</summary>
    public const string TempLibrary = "QTEMP";

    /// <summary>
    /// ObjectIndex is the position, in the output of Palabras, of the word that names the object.
    /// For example, "CREATE TABLE QTEMP.T(A INT)" gives CREATE, TABLE, QTEMP.T, "(", A, INT), so
    /// the name is at 2. The value 4 does not index anything: EnsureTemporaryStatement takes 4 as
    /// the sign to skip the QTEMP check, so no other verb may use it.
    /// </summary>
    private static readonly (string Verb, int ObjectIndex)[] SqlVerbs =
    [
        ("DECLARE GLOBAL TEMPORARY TABLE", 4),
        ("CREATE ALIAS", 2),
        ("CREATE TABLE", 2),
        ("DROP ALIAS", 2),
        ("DROP TABLE", 2)
    ];

    /// <summary>Mandatos que pueden ir por la vía de solo lectura.</summary>
    private static readonly string[] ClVerbs =
    [
        "DSPFD", "DSPDBR", "DSPPGMREF", "DSPOBJD", "DSPFFD",
        "DSPPGM", "DSPSRVPGM", "DSPMOD", "DSPDTAARA", "DSPLIB",
        "DSPJRN", "DLTF"
    ];

    /// <summary>
    /// Mandatos que solo se admiten sobre QTEMP. DLTF sobre el catálogo
    /// real destruiría el objeto: es el único mandato de los admitidos
    /// que modifica, y el más grave de todos.
    /// </summary>
    private static readonly string[] SoloQtemp = ["DLTF"];

    /// <summary>
    /// Comprueba que una sentencia SQL ejecutada temporalmente solo
    /// toca un objeto QTEMP calificado y no lanza varios enunciados.
    /// </summary>
    public static string EnsureTemporaryStatement(string sql)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);

        // This runs before any parsing, so "CREATE TABLE QTEMP.T (A INT); DROP TABLE LIB.X" is
        // rejected as a whole. Otherwise only the first statement would be checked.
        RechazarVariosEnunciados(sql, "La sentencia temporal");

        var palabras = Palabras(sql);
        foreach (var (verbo, indiceObjeto) in SqlVerbs)
        {
            if (!EmpiezaPor(palabras, verbo))
            {
                continue;
            }

            // DECLARE GLOBAL TEMPORARY TABLE crea siempre en QTEMP: su
            // sintaxis no admite otra biblioteca y no lleva nombre
            // calificado que comprobar.
            if (indiceObjeto == 4)
            {
                return verbo;
            }

            // For example, "DROP TABLE" with nothing after it has two words and no index 2.
            if (palabras.Count <= indiceObjeto)
            {
                throw Rechazo($"«{verbo}» sin nombre de objeto.");
            }

            var objeto = palabras[indiceObjeto];
            // The name must be written qualified. A bare "T" is rejected even when the session
            // would place it in QTEMP, because EsDeQtemp needs a library before the separator.
            if (!EsDeQtemp(objeto))
            {
                throw Rechazo(
                    $"«{verbo} {objeto}» no apunta a QTEMP. Esta ruta solo admite objetos " +
                    $"escritos como QTEMP.NOMBRE; para cualquier otro objeto use la ruta " +
                    $"normal, que pasa por la confirmación de cambios.");
            }

            return verbo;
        }

        // None of the verbs matched. A form like "CREATE OR REPLACE TABLE" also ends here, because
        // the match is word by word.
        throw Rechazo(
            $"«{PrimerasPalabras(palabras, 3)}» no es una sentencia temporal. " +
            $"Esta ruta solo admite: {string.Join(", ", SqlVerbs.Select(v => v.Verb))}, " +
            $"y siempre sobre QTEMP.");
    }

    /// <summary>
    /// Comprueba que un mandato CL es de solo lectura y que, si escribe
    /// en algún sitio, escribe en QTEMP.
    /// </summary>
    /// <remarks>
    /// CRTPF y CPYF quedan fuera adrede: crean archivos en bibliotecas
    /// del usuario. Quien quiera un archivo temporal lo crea con
    /// DECLARE GLOBAL TEMPORARY TABLE o con CREATE TABLE QTEMP.
    /// </remarks>
    public static string EnsureReadOnlyCommand(string command)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);

        // Verbo has already dropped any library and upper-cased the name, so "qsys/dspfd" is
        // compared as "DSPFD" with an ordinal comparison.
        var verbo = Verbo(command);

        if (!ClVerbs.Contains(verbo, StringComparer.Ordinal))
        {
            throw Rechazo(
                $"El mandato «{verbo}» no está en la lista de mandatos de solo lectura. " +
                $"Admitidos: {string.Join(" ", ClVerbs)}.");
        }

        // Un OUTFILE fuera de QTEMP crea o REEMPLAZA un archivo en la
        // biblioteca del usuario: un mandato que se anuncia de solo
        // lectura no puede escribir ahí.
        var outfile = Parametro(command, "OUTFILE");
        // Only the first blank-separated token of the value is checked. For example, "OUTFILE(
        // QTEMP/SALIDA )" gives "QTEMP/SALIDA".
        if (outfile is not null)
        {
            if (!EsDeQtemp(outfile, '/'))
            {
                throw Rechazo(
                    $"«{verbo}» escribiría el outfile en «{outfile}». Esta ruta exige " +
                    $"OUTFILE(QTEMP/NOMBRE): un outfile en cualquier otra biblioteca crearía " +
                    $"o reemplazaría un archivo del usuario.");
            }
        }
        else if (command.Contains("OUTPUT(*OUTFILE)", StringComparison.OrdinalIgnoreCase))
        {
            // OUTPUT(*OUTFILE) sin OUTFILE(QTEMP/...) no dice dónde
            // escribiría el outfile.
            throw Rechazo(
                $"«{verbo}» pide OUTPUT(*OUTFILE) sin decir OUTFILE(QTEMP/NOMBRE).");
        }

        // Los mandatos que solo existen sobre QTEMP no pueden apuntar a
        // otra biblioteca: DLTF de una tabla real sería borrarla.
        if (SoloQtemp.Contains(verbo, StringComparer.Ordinal))
        {
            // FILE is searched on its own. Parametro skips the FILE inside OUTFILE because a
            // letter comes before it. A missing FILE is rejected.
            var file = Parametro(command, "FILE");
            if (file is null || !EsDeQtemp(file, '/'))
            {
                throw Rechazo(
                    $"«{verbo}» solo se admite sobre QTEMP, y este apunta a " +
                    $"«{file ?? "ninguna biblioteca"}».");
            }
        }

        return verbo;
    }

    /// <summary>Si un nombre calificado apunta a QTEMP.</summary>
    public static bool EsDeQtemp(string name, char separator = '.')
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var slash = name.IndexOf(separator);
        // slash > 0 rejects both a bare name and one that starts with the separator. Quotes are
        // trimmed, so "QTEMP".T and qtemp.t both count.
        return slash > 0
            && name[..slash].Trim().Trim('"')
                .Equals(TempLibrary, StringComparison.OrdinalIgnoreCase);
    }

    private static string Verbo(string command)
    {
        var trimmed = command.TrimStart();
        // The verb ends at the first blank or "(", so "DSPFD FILE(X)" and "DSPFD(" both give
        // DSPFD.
        var space = trimmed.IndexOfAny([' ', '(', '\t', '\r', '\n']);
        var name = (space < 0 ? trimmed : trimmed[..space]).Trim();

        // QSYS/CRTLIB y CRTLIB son el mismo mandato.
        var bar = name.LastIndexOf('/');
        if (bar >= 0)
        {
            name = name[(bar + 1)..];
        }

        return name.ToUpperInvariant();
    }

    private static string? Parametro(string command, string nombre)
    {
        var desde = 0;
        while (true)
        {
            var indice = command.IndexOf(nombre, desde, StringComparison.OrdinalIgnoreCase);
            if (indice < 0)
            {
                return null;
            }
            // The search moves past every hit, including skipped ones, so the loop always ends.
            desde = indice + nombre.Length;

            // Que el anterior no sea parte de otro nombre más largo
            // (OUTRCDBLOCKSIZE, PREFIXOUTFILE...).
            if (indice > 0 && (char.IsLetterOrDigit(command[indice - 1])
                || command[indice - 1] == '_'))
            {
                continue;
            }

            // The keyword only counts if a "(" follows it, possibly after blanks. Otherwise it is
            // a word inside some other value, and the search goes on.
            var resto = command[desde..].TrimStart();
            if (resto.Length == 0 || resto[0] != '(')
            {
                continue;
            }

            // The value ends at the first ")". With no ")" the parameter is treated as absent.
            var fin = resto.IndexOf(')');
            if (fin < 0)
            {
                return null;
            }
            var valor = resto[1..fin].Trim();
            var espacio = valor.IndexOf(' ');
            return espacio < 0 ? valor : valor[..espacio];
        }
    }

    /// <summary>
    /// Semicolons are only allowed inside a string literal or a quoted name. A quote of one kind
    /// inside the other kind does not toggle. A doubled '' toggles twice and leaves the state as it
    /// was, so 'a;b' and 'it''s;' pass.
    /// </summary>
    private static void RechazarVariosEnunciados(string sql, string queEs)
    {
        var enTexto = false;
        var enComillas = false;
        foreach (var caracter in sql)
        {
            switch (caracter)
            {
                case '\'':
                    if (!enComillas)
                    {
                        enTexto = !enTexto;
                    }
                    break;
                case '"':
                    if (!enTexto)
                    {
                        enComillas = !enComillas;
                    }
                    break;
                case ';' when !enTexto && !enComillas:
                    throw Rechazo(
                        queEs + " lleva un punto y coma fuera de un literal. Esta ruta admite un solo enunciado.");
            }
        }
    }

    /// <summary>
    /// Divide una sentencia en sus palabras, respetando los nombres
    /// entre comillas y los paréntesis sin espacio delante: sin esto
    /// «CREATE TABLE QTEMP.T(COL INT)» se leería como palabras
    /// «QTEMP.T(COL» y «INT)».
    /// </summary>
    private static List<string> Palabras(string sql)
    {
        // The quote characters stay in the word so that EsDeQtemp can trim them. Only "(" becomes
        // a word of its own; ")" and "," stay attached.
        var palabras = new List<string>();
        var actual = new System.Text.StringBuilder();
        var enComillas = false;

        foreach (var caracter in sql)
        {
            if (caracter == '"')
            {
                enComillas = !enComillas;
                actual.Append(caracter);
            }
            else if (!enComillas && char.IsWhiteSpace(caracter))
            {
                if (actual.Length > 0)
                {
                    palabras.Add(actual.ToString());
                    actual.Clear();
                }
            }
            else if (!enComillas && caracter == '(')
            {
                if (actual.Length > 0)
                {
                    palabras.Add(actual.ToString());
                    actual.Clear();
                }
                palabras.Add("(");
            }
            else
            {
                actual.Append(caracter);
            }
        }

        if (actual.Length > 0)
        {
            palabras.Add(actual.ToString());
        }

        return palabras;
    }

    private static bool EmpiezaPor(List<string> palabras, string verbo)
    {
        // The comparison ignores case and extra blanks between words, because Palabras has already
        // split on any run of whitespace.
        var partes = verbo.Split(' ');
        if (palabras.Count < partes.Length)
        {
            return false;
        }

        for (var i = 0; i < partes.Length; i++)
        {
            if (!palabras[i].Equals(partes[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    private static string PrimerasPalabras(List<string> palabras, int cuantas) =>
        string.Join(' ', palabras.Take(cuantas));

    /// <summary>
    /// Every rejection from this class is a Db2Exception with the same opening text, so the caller
    /// can tell it apart from a server error.
    /// </summary>
    private static Db2Exception Rechazo(string mensaje) =>
        new("Operación temporal rechazada. " + mensaje);
}
