/*
 * Builds one HTML page describing the impact of a proposed table change, and optionally the plan
 * to carry it out. Build opens the document, has each private section writer append its part to a
 * single shared StringBuilder in a fixed order, and closes the document. Most sections return
 * without writing anything when their data is empty or null; the verdict and the counters are
 * always written, and the plan is written only when one is given. Free text is passed through E
 * before it is appended. Save writes Build's result to disk, and SuggestedName proposes a file
 * name for it.
 */
using System.Globalization;
using System.Text;
using MibeTo.Impact;
using MibeTo.Impact.Model;

namespace MibeTo.Reports;

/// <summary>
/// Genera el informe HTML del análisis de impacto.
/// </summary>
public sealed class ImpactHtmlReport
{
    /// <summary>
    /// Returns the whole page as a string. Only analysis is required; passing a null plan leaves
    /// out the plan section.
    /// </summary>
    public string Build(ImpactAnalysis analysis, ImpactPlan plan = null)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        // The 96 * 1024 = 98,304 characters are only an initial capacity, so the builder still
        // grows for larger reports.
        var sb = new StringBuilder(96 * 1024);
        HtmlWriter.WriteDocumentStart(sb, "Análisis de impacto de " + analysis.Request.QualifiedTable,
            "Análisis de impacto · " + analysis.Request.QualifiedTable, Subtitle(analysis));

        // The section order is the order on the page, so moving a call moves its section.
        Traffic(sb, analysis);
        Changes(sb, analysis);
        Fingerprint(sb, analysis);
        Counters(sb, analysis);
        Blockers(sb, analysis);
        Programs(sb, analysis);
        Dependents(sb, analysis);
        Queries(sb, analysis);
        Warnings(sb, analysis);

        if (plan != null)
        {
            Plan(sb, plan);
        }

        HtmlWriter.WriteDocumentEnd(sb);
        return sb.ToString();
    }

    /// <summary>
    /// There is no null check on analysis here because Build performs it before anything touches
    /// the disk.
    /// </summary>
    public void Save(ImpactAnalysis analysis, ImpactPlan plan, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var html = Build(analysis, plan);

        // For a bare file name such as "informe.html" the folder is empty, so no directory is
        // created and the file goes to the current working directory.
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // UTF8Encoding(false) writes the page without a byte-order mark. WriteAllText replaces any
        // existing file at path.
        File.WriteAllText(path, html, new UTF8Encoding(false));
    }

    /// <summary>
    /// The result has no extension, so the caller must add one. Library and Table are inserted as
    /// they are, with no adjustment for file-system rules. The timestamp is formatted with the
    /// invariant culture as year, month and day, an underscore, then hours and minutes.
    /// </summary>
    public static string SuggestedName(ImpactAnalysis analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        return $"impacto_{analysis.Request.Library}_{analysis.Request.Table}_" +
               analysis.RunAt.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture);
    }

    // ------------------------------------------------------------------
    // Cabecera y veredicto
    // ------------------------------------------------------------------

    private static string Subtitle(ImpactAnalysis analysis)
    {
        // The result contains markup, so each value is escaped on its own before it is joined.
        // System and user appear only when they are non-empty.
        var parts = new List<string>();

        if (analysis.SystemName is { Length: > 0 })
        {
            parts.Add("Sistema: <strong>" + E(analysis.SystemName) + "</strong>");
        }
        if (analysis.UserName is { Length: > 0 })
        {
            parts.Add("Usuario: " + E(analysis.UserName));
        }

        parts.Add("Bibliotecas analizadas: " + E(string.Join(", ", Libraries(analysis))));
        // The interpolation formats N0 with the current culture, while the run time on the next
        // line always uses es-ES formatting.
        parts.Add($"{analysis.ProgramsScanned:N0} programas revisados en {E(analysis.ElapsedText)}");
        parts.Add(analysis.RunAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("es-ES")));

        return string.Join(" &middot; ", parts);
    }

    /// <summary>
    /// Puts Request.Library first, then adds the other libraries, skipping any that match it
    /// case-insensitively. For example, Library "PROD" with Libraries ["prod", "TEST"] gives
    /// ["PROD", "TEST"]. Duplicates among the other entries are not removed.
    /// </summary>
    private static List<string> Libraries(ImpactAnalysis analysis)
    {
        var libraries = new List<string> { analysis.Request.Library };
        libraries.AddRange(analysis.Request.Libraries
            .Where(l => !l.Equals(analysis.Request.Library, StringComparison.OrdinalIgnoreCase)));
        return libraries;
    }

    private static void Traffic(StringBuilder sb, ImpactAnalysis analysis)
    {
        // Maps the level to a CSS badge class: Yellow gives "diferente", Red gives "destino", and
        // any other level gives "igual".
        string css = analysis.Level switch
        {
            ImpactLevel.Yellow => "diferente",
            ImpactLevel.Red => "destino",
            _ => "igual"
        };

        sb.Append("<section><h2>Veredicto</h2>")
          .Append("<p><span class=\"estado ").Append(css).Append("\">")
          .Append(E(analysis.LevelText)).Append("</span></p>")
          .Append("<p>").Append(E(analysis.Summary)).Append("</p>");

        // The reason paragraph appears only at the Red level, and its text comes from WhyRed.
        if (analysis.Level == ImpactLevel.Red)
        {
            sb.Append("<p><strong>Por qué requiere atención:</strong> ")
              .Append(E(WhyRed(analysis))).Append("</p>");
        }

        sb.Append("</section>" + "\n");
    }

    /// <summary>
    /// Collects up to three reasons, in a fixed order, and joins them with "; " plus a final
    /// period. With MissingSourceCount 2 and AlreadyBrokenCount 1, and no destructive change, the
    /// result is "2 programa(s) … fuente; 1 programa(s) … cambio.". When no condition holds, the
    /// result is just ".".
    /// </summary>
    private static string WhyRed(ImpactAnalysis analysis)
    {
        var motivos = new List<string>();

        if (analysis.MaxSeverity == ImpactSeverity.Destructive)
        {
            motivos.Add("hay cambios que pierden datos");
        }
        if (analysis.MissingSourceCount > 0)
        {
            motivos.Add($"{analysis.MissingSourceCount} programa(s) habría que recompilarlos y no se " +
                        "encuentra su fuente");
        }
        if (analysis.AlreadyBrokenCount > 0)
        {
            motivos.Add($"{analysis.AlreadyBrokenCount} programa(s) ya están rotos hoy, antes de este cambio");
        }

        return string.Join("; ", motivos) + ".";
    }

    // ------------------------------------------------------------------
    // Cambios, formato y contadores
    // ------------------------------------------------------------------

    private static void Changes(StringBuilder sb, ImpactAnalysis analysis)
    {
        // With no proposed changes, the table is left out entirely.
        if (analysis.Request.Changes.Count == 0)
        {
            return;
        }

        sb.Append("<section><h2>Cambios propuestos</h2><table><thead><tr>")
          .Append("<th>Gravedad</th><th>Sentencia</th><th>Qué significa</th>")
          .Append("</tr></thead><tbody>" + "\n");

        foreach (var change in analysis.Request.Changes)
        {
            // Uses the same severity-to-class mapping as the verdict badge, so a destructive
            // change looks the same as a Red verdict.
            string css = change.Severity switch
            {
                ImpactSeverity.Destructive => "destino",
                ImpactSeverity.FormatChange => "diferente",
                _ => "igual"
            };

            sb.Append("<tr><td><span class=\"estado ").Append(css).Append("\">")
              .Append(E(change.SeverityText)).Append("</span></td>")
              .Append("<td><code>").Append(E(change.Sql)).Append("</code></td>")
              .Append("<td>").Append(E(change.Description)).Append("</td></tr>" + "\n");
        }

        sb.Append("</tbody></table></section>" + "\n");
    }

    private static void Fingerprint(StringBuilder sb, ImpactAnalysis analysis)
    {
        var format = analysis.Format;
        // Without a record format there is no level id to show, so the whole section is skipped.
        if (format == null)
        {
            return;
        }

        sb.Append("<section><h2>Formato de registro</h2>")
          .Append("<p>Formato <strong>").Append(E(format.Format)).Append("</strong>: ")
          .Append("<code>").Append(E(format.LevelId)).Append("</code>");

        // The arrow and the new level id are shown only when the format changes. The "estimated"
        // note adds that the new id could not be fully simulated.
        if (analysis.FormatChanges)
        {
            sb.Append(" &rarr; <code>").Append(E(analysis.NewLevelId)).Append("</code>");
            if (analysis.LevelIdEstimated)
            {
                sb.Append(" <em>(estimada: no se pudo simular el cambio completo)</em>");
            }
        }

        // The closing sentence is chosen by FormatChanges alone, not by whether a new level id is
        // present.
        sb.Append("</p><p>")
          .Append(E(analysis.FormatChanges
              ? "Los programas compilados con la huella actual fallarán con CPF4131 (level check) hasta recompilarse."
              : "El formato no cambia: ningún programa necesita recompilarse por este cambio."))
          .Append("</p></section>" + "\n");
    }

    /// <summary>
    /// All six cards are always written, even when their value is zero. The second argument is the
    /// card's CSS class.
    /// </summary>
    private static void Counters(StringBuilder sb, ImpactAnalysis analysis)
    {
        sb.Append("<section><h2>Resumen</h2><div class=\"resumen\">" + "\n");

        Counter(sb, "ok", analysis.DependentCount, "Lógicos, vistas e índices");
        Counter(sb, "dif", analysis.RecompileCount, "Programas a recompilar");
        Counter(sb, "origen", analysis.ReviewCount, "Programas SQL a revisar");
        Counter(sb, "ok", analysis.QueryCount, "Consultas guardadas");
        Counter(sb, "sobra", analysis.AlreadyBrokenCount, "Ya rotos hoy");
        Counter(sb, "sobra", analysis.MissingSourceCount, "Sin fuente localizable");

        sb.Append("</div></section>" + "\n");
    }

    private static void Counter(StringBuilder sb, string css, int value, string label)
    {
        // The number is formatted with N0 in the machine's current culture, so group separators
        // can differ between machines.
        sb.Append("<div class=\"tarjeta ").Append(css).Append("\">")
          .Append("<div class=\"cifra\">").Append(value.ToString("N0", CultureInfo.CurrentCulture))
          .Append("</div><div class=\"etiqueta\">").Append(E(label)).Append("</div></div>" + "\n");
    }

    // ------------------------------------------------------------------
    // Bloqueantes y programas afectados
    // ------------------------------------------------------------------

    /// <summary>
    /// Lo que no se arregla recompilando. Se sitúa antes de la tabla de programas a propósito.
    /// </summary>
    private static void Blockers(StringBuilder sb, ImpactAnalysis analysis)
    {
        // Programs that cannot be recompiled and programs that are already broken are listed here.
        // They also appear in the "Programas afectados" table, which excludes only
        // ProgramAction.None.
        var sinFuente = analysis.Programs.Where(p => p.Action == ProgramAction.CannotRecompile).ToList();
        var yaRotos = analysis.Programs.Where(p => p.Action == ProgramAction.AlreadyBroken).ToList();

        // The section heading is written only when at least one of the two lists has entries.
        if (sinFuente.Count == 0 && yaRotos.Count == 0)
        {
            return;
        }

        sb.Append("<section><h2>Lo que no se arregla recompilando</h2>");

        if (sinFuente.Count > 0)
        {
            sb.Append("<h3>Sin fuente localizable</h3>")
              .Append("<p>Habría que recompilarlos y no se encuentra el fuente. O se localiza, ")
              .Append("o se usa la alternativa del lógico sustituto.</p><ul>");

            foreach (var program in sinFuente)
            {
                sb.Append("<li><code>").Append(E(program.QualifiedName)).Append("</code>")
                  .Append(" — abre ").Append(E(program.OpensText)).Append("</li>");
            }
            sb.Append("</ul>");
        }

        if (yaRotos.Count > 0)
        {
            sb.Append("<h3>Ya rotos hoy</h3>")
              .Append("<p>Su huella compilada no coincide con la actual: <strong>ya fallaban ")
              .Append("antes de este cambio</strong>.</p><ul>");

            foreach (var program in yaRotos)
            {
                // Shows the level id each program was compiled with, so the reader can compare it
                // with the current one in the format section.
                sb.Append("<li><code>").Append(E(program.QualifiedName)).Append("</code>")
                  .Append(" — compilado con ")
                  .Append("<code>").Append(E(program.Reference.CompiledLevelId)).Append("</code></li>");
            }
            sb.Append("</ul>");
        }

        sb.Append("</section>" + "\n");
    }

    private static void Programs(StringBuilder sb, ImpactAnalysis analysis)
    {
        // Keeps every program whose action is anything other than None, in the order the analysis
        // lists them.
        var concerned = analysis.Programs
            .Where(p => p.Action != ProgramAction.None)
            .ToList();

        if (concerned.Count == 0)
        {
            return;
        }

        sb.Append("<section><h2>Programas afectados</h2><table><thead><tr>")
          .Append("<th>Programa</th><th>Tipo</th><th>Abre</th><th>Compilado</th>")
          .Append("<th>Fuente</th><th>Acción</th><th>Por qué</th>")
          .Append("</tr></thead><tbody>" + "\n");

        foreach (var program in concerned)
        {
            sb.Append("<tr><td><code>").Append(E(program.QualifiedName)).Append("</code></td>")
              .Append("<td>").Append(E(program.Reference.SourceType)).Append("</td>")
              .Append("<td>").Append(E(program.OpensText)).Append("</td>")
              .Append("<td>").Append(program.Reference.CompiledAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("</td>")
              .Append("<td>").Append(E(program.Source.StateText)).Append("</td>")
              .Append("<td><strong>").Append(E(program.ActionText)).Append("</strong></td>")
              .Append("<td>").Append(E(program.Explanation)).Append("</td></tr>" + "\n");
        }

        sb.Append("</tbody></table></section>" + "\n");
    }

    // ------------------------------------------------------------------
    // Lógicos, vistas e índices
    // ------------------------------------------------------------------

    private static void Dependents(StringBuilder sb, ImpactAnalysis analysis)
    {
        // Logical files, views and indexes are listed only when the analysis found some.
        if (analysis.Dependents.Count == 0)
        {
            return;
        }

        sb.Append("<section><h2>Lógicos, vistas e índices</h2><table><thead><tr>")
          .Append("<th>Objeto</th><th>Clase</th><th>Formato</th><th>Huella</th>")
          .Append("<th>¿Hereda el formato?</th>")
          .Append("</tr></thead><tbody>" + "\n");

        foreach (var dependent in analysis.Dependents)
        {
            sb.Append("<tr><td><code>").Append(E(dependent.QualifiedName)).Append("</code></td>")
              .Append("<td>").Append(E(dependent.KindText)).Append("</td>")
              .Append("<td>").Append(E(dependent.Format)).Append("</td>")
              .Append("<td><code>").Append(E(dependent.LevelId)).Append("</code></td>")
              .Append("<td>").Append(dependent.SharesFormat ? "Sí, cambia con el físico" : "No").Append("</td>")
              .Append("</tr>" + "\n");
        }

        sb.Append("</tbody></table></section>" + "\n");
    }

    private static void Queries(StringBuilder sb, ImpactAnalysis analysis)
    {
        if (analysis.Queries.Count == 0)
        {
            return;
        }

        sb.Append("<section><h2>Consultas guardadas</h2>")
          .Append("<p>Query/400 no expone por SQL a qué archivos apunta cada <code>*QRYDFN</code>, ")
          .Append("así que estas hay que revisarlas a mano.</p><ul>");

        foreach (var query in analysis.Queries)
        {
            sb.Append("<li><code>").Append(E(query.QualifiedName)).Append("</code>");
            // The description is added after a dash only when the query has non-empty text.
            if (query.Text is { Length: > 0 })
            {
                sb.Append(" — ").Append(E(query.Text));
            }
            sb.Append("</li>");
        }

        sb.Append("</ul></section>" + "\n");
    }

    private static void Warnings(StringBuilder sb, ImpactAnalysis analysis)
    {
        if (analysis.Warnings.Count == 0)
        {
            return;
        }

        sb.Append("<section><h2>Avisos</h2><ul>");
        // Each warning is escaped and written as its own list item, in the order the analysis
        // collected them.
        foreach (string warning in analysis.Warnings)
        {
            sb.Append("<li>").Append(E(warning)).Append("</li>");
        }
        sb.Append("</ul></section>" + "\n");
    }

    // ------------------------------------------------------------------
    // Plan
    // ------------------------------------------------------------------

    private static void Plan(StringBuilder sb, ImpactPlan plan)
    {
        // Reads plan.Steps twice: first for the numbered steps, then for the unnumbered ones. The
        // <ol> numbers items by position in plan.Steps, so the step's own Number value is not
        // printed.
        sb.Append("<section><h2>Plan propuesto</h2><ol>");

        // Solo los pasos que llevan número. Los que no lo llevan son avisos y se listan aparte.
        foreach (var step in plan.Steps.Where(p => p.Number.HasValue))
        {
            sb.Append("<li><strong>").Append(E(step.Title)).Append("</strong><br>")
              .Append(E(step.Detail)).Append("</li>");
        }

        sb.Append("</ol>");

        // Unnumbered steps are shown under "Antes de ejecutar" only when there are any, after the
        // numbered list.
        var warnings = plan.Steps.Where(p => !p.Number.HasValue).ToList();
        if (warnings.Count > 0)
        {
            sb.Append("<h3>Antes de ejecutar</h3><ul>");
            foreach (var warning in warnings)
            {
                sb.Append("<li><strong>").Append(E(warning.Title)).Append("</strong> — ")
                  .Append(E(warning.Detail)).Append("</li>");
            }
            sb.Append("</ul>");
        }

        // The script text is escaped and placed inside a <pre> block, which keeps its line breaks
        // and indentation as generated.
        sb.Append("<h3>Script</h3><pre>").Append(E(plan.Script.ToScript(null))).Append("</pre>");

        var substitute = plan.Substitute;
        // The substitute logical file is optional. When present, the section shows its level id
        // and its DDS source, and tells the reader to confirm the level id with DSPFD.
        if (substitute != null)
        {
            sb.Append("<h3>Lógico sustituto ").Append(E(substitute.OriginalName)).Append("</h3>")
              .Append("<p>Conserva la huella <code>").Append(E(substitute.LevelId))
              .Append("</code>. <strong>Compruebe con DSPFD que coincide antes de darlo ")
              .Append("por bueno.</strong></p>")
              .Append("<pre>").Append(E(substitute.Dds)).Append("</pre>");
        }

        sb.Append("</section>" + "\n");
    }

    /// <summary>
    /// Every free-text value on the page goes through this helper, which delegates to
    /// HtmlWriter.Escape.
    /// </summary>
    private static string E(string text) => HtmlWriter.Escape(text);
}
