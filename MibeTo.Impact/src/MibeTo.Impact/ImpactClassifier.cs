using System.Text.RegularExpressions;

using MibeTo.Impact.Model;

namespace MibeTo.Impact;

/// <summary>
/// Classifies one DDL statement of a change by the damage it does to the record format,
/// without running it.
/// </summary>
/// <remarks>
/// <para>
/// This is the fast, offline first classification, the one the change preview needs
/// immediately. It recognises the statements a redesign is made of and judges each by
/// what it does to the record: adding, renaming or retyping a column changes the format;
/// removing one, or a conversion that cannot hold the old values, loses data.
/// </para>
/// <para>
/// What this cannot judge is the row count: classifying without touching the data
/// does not say how many records change.
/// </para>
/// </remarks>
public static partial class ImpactClassifier
{
    /// <summary>
    /// Classifies one statement. A statement that cannot be recognised is reported as
    /// "doesn't affect the format", unless it is an <c>ALTER TABLE</c>, which is assumed
    /// to change it.
    /// </summary>
    /// <param name="sql">The statement; a trailing <c>-- DESDE</c> marker is allowed.</param>
    /// <exception cref="ArgumentException"><paramref name="sql"/> is null, empty or white space.</exception>
    public static ImpactChange Classify(string sql)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);

        // Every pattern below is uppercase-only and has no IgnoreCase, so it must run on this
        // collapsed, uppercased text and not on `sql`. `limpio` keeps the original casing for what
        // is returned.
        var texto = Normalizar(sql);
        var limpio = SinMarcador(sql);

        // Labels, comments, indexes and constraints change the catalog, not what the records contain.
        if (EsSoloMetadatos(texto))
        {
            return new ImpactChange
            {
                Sql = limpio,
                Severity = ImpactSeverity.None,
                Description = "Solo cambia el texto del catálogo: no afecta al formato de registro."
            };
        }

        // REMOVING a column is the one that cannot be undone: its data goes.
        var borrar = DropColumn().Match(texto);
        // The checks run in this order: drop, rename, add, alter. A statement that matches more
        // than one takes the first match.
        if (borrar.Success)
        {
            var columna = borrar.Groups["col"].Value;
            return new ImpactChange
            {
                Sql = limpio,
                Severity = ImpactSeverity.Destructive,
                Columns = [columna],
                BreakingColumns = [columna],
                Description = $"Quita la columna {columna}: se pierden sus datos y cambia el formato."
            };
        }

        // A rename keeps the data but moves the name: SQL that names the column breaks.
        var renombrar = RenameColumn().Match(texto);
        if (renombrar.Success)
        {
            var antes = renombrar.Groups["col"].Value;
            var despues = renombrar.Groups["nuevo"].Value;
            return new ImpactChange
            {
                Sql = limpio,
                Severity = ImpactSeverity.FormatChange,
                Columns = [antes, despues],
                BreakingColumns = [antes],
                Description = $"Renombra {antes} a {despues}: cambia el formato, y el SQL que " +
                              $"nombre {antes} deja de compilar."
            };
        }

        // An ADDED column: the record gets another field, so every program doing NATIVE
        // I/O fails with CPF4131 until it is recompiled.
        var anadir = AddColumn().Match(texto);
        // An added column is only recognised when one of the listed type keywords follows its
        // name. Any other ADD falls through to the generic ALTER TABLE branch below.
        if (anadir.Success)
        {
            var columna = anadir.Groups["col"].Value;
            return new ImpactChange
            {
                Sql = limpio,
                Severity = ImpactSeverity.FormatChange,
                Columns = [columna],
                Description = $"Añade la columna {columna}: cambia el formato de registro, " +
                              "así que los programas de I/O nativo fallarán con CPF4131 hasta " +
                              "recompilarse."
            };
        }

        // A retype or a resize changes the format. Whether the data survives depends on the
        // conversion, so one that does not fit makes the change Destructive.
        var alterar = AlterColumn().Match(texto);
        if (alterar.Success)
        {
            return ClasificarAlteracion(limpio, alterar.Groups["col"].Value, texto);
        }

        // An ALTER TABLE the patterns above did not recognise still changes the format;
        // saying so is safer than saying nothing.
        if (texto.Contains("ALTER TABLE", StringComparison.Ordinal))
        {
            return new ImpactChange
            {
                Sql = limpio,
                Severity = ImpactSeverity.FormatChange,
                Description = "No se reconoció la forma exacta de este ALTER TABLE, así que se " +
                              "da por supuesto que cambia el formato. Si puede simularse, la " +
                              "huella lo confirmará."
            };
        }

        // Reached by any statement that matched nothing above, whatever it does.
        return new ImpactChange
        {
            Sql = limpio,
            Severity = ImpactSeverity.None,
            Description = "No afecta al formato de registro."
        };
    }

    /// <summary>Classifies every statement of a change, in order.</summary>
    /// <param name="statements">The statements of the change.</param>
    /// <exception cref="ArgumentNullException"><paramref name="statements"/> is <c>null</c>.</exception>
    public static List<ImpactChange> ClassifyAll(IEnumerable<string> statements)
    {
        ArgumentNullException.ThrowIfNull(statements);

        // Blank entries are dropped rather than passed to Classify, where they would throw. The
        // result can therefore be shorter than the input, and indexes do not line up.
        return statements
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(Classify)
            .ToList();
    }

    /// <summary>
    /// Classifies a retype or a resize. A conversion that cannot hold the value loses data:
    /// <c>CHAR(60)</c> back to <c>CHAR(10)</c>, <c>DECIMAL(12,2)</c> to <c>DECIMAL(8,2)</c>,
    /// packed <c>DECIMAL</c> to <c>CHAR</c>.
    /// </summary>
    private static ImpactChange ClasificarAlteracion(string limpio, string columna, string texto)
    {
        var destructivo = false;
        var descripcion = $"Cambia el tipo o la longitud de la columna: cambia el formato " +
                          "de registro.";

        // The new DDL names the final type; the DESDE marker carries the one it had,
        // which is the only way to see a conversion that loses something.
        var nuevo = SetDataType().Match(texto);
        if (nuevo.Success)
        {
            var tipoNuevo = nuevo.Groups["tipo"].Value;
            var lenNuevo = Entero(nuevo.Groups["len"].Value);
            var decNuevo = Entero(nuevo.Groups["dec"].Value);

            // The marker is read from the normalized text, so it must be on the same statement.
            // Without it the result can never be Destructive.
            var previo = PreviousType().Match(texto);
            if (previo.Success)
            {
                var tipoViejo = previo.Groups["tipo"].Value;
                var lenViejo = Entero(previo.Groups["len"].Value);
                var decViejo = Entero(previo.Groups["dec"].Value);
                // Sin decimales escritos, la escala es 0.
                var escalaNueva = Math.Max(decNuevo, 0);
                var escalaVieja = Math.Max(decViejo, 0);

                // Only the type name is compared, so any change of name counts as destructive,
                // widenings included, such as SMALLINT to INTEGER or CHAR to VARCHAR.
                if (!string.Equals(tipoViejo, tipoNuevo, StringComparison.OrdinalIgnoreCase))
                {
                    destructivo = true;
                    descripcion = $"Cambia {columna} de {tipoViejo} a {tipoNuevo}: la " +
                                  $"conversión puede perder datos.";
                }
                else if (lenNuevo > 0 && lenViejo > 0 && lenNuevo < lenViejo)
                {
                    destructivo = true;
                    descripcion = $"Acorta {columna} de {lenViejo} a {lenNuevo}: lo que no " +
                                  $"quepa se trunca.";
                }
                else if (decViejo > escalaNueva)
                {
                    destructivo = true;
                    descripcion = $"Reduce los decimales de {columna} de {decViejo} a " +
                                  $"{escalaNueva}: se pierde precisión.";
                }
                else if (lenNuevo > 0 && lenViejo > 0 && lenNuevo - escalaNueva < lenViejo - escalaVieja)
                {
                    destructivo = true;
                    descripcion = $"Reduce los dígitos enteros de {columna} de " +
                                  $"{lenViejo - escalaVieja} a {lenNuevo - escalaNueva}: lo que no quepa se trunca.";
                }
            }
            else
            {
                descripcion = $"Cambia el tipo de {columna} a {tipoNuevo}. No se conoce el " +
                              "tipo anterior, así que compruebe si la conversión pierde datos.";
            }
        }
        else if (texto.Contains("SET NOT NULL", StringComparison.Ordinal))
        {
            descripcion = $"Hace {columna} obligatoria: cambia el formato, y falla si hay " +
                          "registros con valor nulo.";
        }

        return new ImpactChange
        {
            Sql = limpio,
            Severity = destructivo ? ImpactSeverity.Destructive : ImpactSeverity.FormatChange,
            Columns = [columna],
            BreakingColumns = destructivo ? [columna] : [],
            Description = descripcion
        };
    }

    /// <summary>
    /// StartsWith works on the normalized text, so leading blanks and casing do not matter.
    /// </summary>
    private static bool EsSoloMetadatos(string texto) =>
        texto.StartsWith("LABEL ON", StringComparison.Ordinal)
        || texto.StartsWith("COMMENT ON", StringComparison.Ordinal)
        || texto.StartsWith("CREATE INDEX", StringComparison.Ordinal)
        || texto.StartsWith("CREATE UNIQUE INDEX", StringComparison.Ordinal)
        || texto.StartsWith("DROP INDEX", StringComparison.Ordinal)
        || (texto.Contains("ADD CONSTRAINT", StringComparison.Ordinal)
            && !texto.Contains("ADD COLUMN", StringComparison.Ordinal))
        || texto.Contains("DROP CONSTRAINT", StringComparison.Ordinal);

    /// <summary>
    /// Collapses every whitespace run, line breaks included, to one space. Quoted identifiers and
    /// literals are uppercased too.
    /// </summary>
    private static string Normalizar(string sql) =>
        WhiteSpace().Replace(sql.Trim(), " ").ToUpperInvariant();

    /// <summary>
    /// Removes the <c>-- DESDE</c> comment that closes a line, so the statement is
    /// returned without it.
    /// </summary>
    private static string SinMarcador(string sql) =>
        PreviousTypeMarker().Replace(sql, string.Empty).TrimEnd();

    /// <summary>
    /// Returns -1 for an empty or unmatched group, so "not written" can be told apart from an
    /// explicit 0.
    /// </summary>
    private static int Entero(string valor) =>
        int.TryParse(valor, out var resultado) ? resultado : -1;

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhiteSpace();

    /// <summary>
    /// The identifier class is uppercase-only and only works on the normalized text.
    /// </summary>
    [GeneratedRegex(@"DROP\s+COLUMN\s+""?(?<col>[A-Z0-9_@#$]+)""?")]
    private static partial Regex DropColumn();

    [GeneratedRegex(@"RENAME\s+COLUMN\s+""?(?<col>[A-Z0-9_@#$]+)""?\s+TO\s+""?(?<nuevo>[A-Z0-9_@#$]+)""?")]
    private static partial Regex RenameColumn();

    [GeneratedRegex(@"ADD\s+(?:COLUMN\s+)?""?(?<col>[A-Z0-9_@#$]+)""?\s+" +
                    @"(?:CHAR|VARCHAR|GRAPHIC|VARGRAPHIC|DECIMAL|NUMERIC|INTEGER|INT|SMALLINT|BIGINT|" +
                    @"DATE|TIME|TIMESTAMP|BINARY|VARBINARY|BLOB|CLOB|REAL|DOUBLE|DECFLOAT|BOOLEAN|ROWID|XML)")]
    private static partial Regex AddColumn();

    [GeneratedRegex(@"ALTER\s+(?:COLUMN\s+)?""?(?<col>[A-Z0-9_@#$]+)""?\s+SET")]
    private static partial Regex AlterColumn();

    [GeneratedRegex(@"SET\s+DATA\s+TYPE\s+(?<tipo>[A-Z]+)\s*(?:\(\s*(?<len>\d+)\s*(?:,\s*(?<dec>\d+)\s*)?\))?")]
    private static partial Regex SetDataType();

    [GeneratedRegex(@"--\s*DESDE\s+(?<tipo>[A-Z]+)\s*(?:\(\s*(?<len>\d+)\s*(?:,\s*(?<dec>\d+)\s*)?\))?")]
    private static partial Regex PreviousType();

    [GeneratedRegex(@"\s*--\s*DESDE\s+[A-Za-z]+\s*(?:\(\s*\d+\s*(?:,\s*\d+\s*)?\))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex PreviousTypeMarker();
}
