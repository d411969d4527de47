/*
 * Builds an execution plan from an impact analysis without running anything: a list of
 * human-readable steps plus a DdlScript of SQL and CL commands for the operator. Build follows a
 * fixed order: a data backup, an optional substitute logical, the table changes, and then the
 * recompiles supplied by RecompilePlanner. One counter numbers the main steps. The script's
 * section numbers shift by one depending on whether the substitute is used. Programs that are
 * blocking, need review or are already broken become unnumbered steps, and a final verify step
 * closes the plan.
 */
using System.Text.RegularExpressions;
using MibeTo.DdlGenerator;
using MibeTo.Impact.Model;

namespace MibeTo.Impact;

/// <summary>
/// Construye el plan de ejecución a partir de un análisis. No toca el sistema: todo el
/// resultado son pasos y comandos que el operador tiene que ejecutar.
///
/// Orden, y por qué es ese:
///  1. Backup de la tabla (DDL vía GENERATE_SQL + copia de datos con CTAS), antes de cualquier cosa.
///  2. Lógico sustituto, si se ha pedido, para que los programas de I/O nativo sigan resueltos
///     con la huella actual mientras se cambia el físico.
///  3. El cambio de la tabla.
///  4. Por último, programas y SERVICIO, que son los que recompilan contra la tabla cambiada.
/// </summary>
public static class ImpactPlanBuilder
{
    /// <summary>
    /// The substitute logical is applied only when the options enable it and a substitute is
    /// passed. Otherwise the returned plan carries no substitute and the table changes go to the
    /// original name.
    /// </summary>
    public static ImpactPlan Build(ImpactAnalysis analysis, ImpactPlanOptions? options = null, SubstituteLogical? substitute = null)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        var opt = options ?? new ImpactPlanOptions();
        bool useSubstitute = opt.IncludeSubstitute && substitute is not null;

        var steps = new List<ImpactPlanStep>();
        DdlScript script = new();
        // Only the numbered steps advance this counter. Blocking, review and already-broken
        // entries get a null number, so they do not leave gaps.
        int paso = 1;
        string tableTarget = analysis.Request.QualifiedTable;

        // --- 1. Respaldo ---
        string tableSource = $"{analysis.Request.Library}.{analysis.Request.Table}";
        // The backup name is the table name plus BackupDate formatted as yyyyMMdd. Two plans built
        // with the same BackupDate therefore target the same backup table.
        string backupName = $"{analysis.Request.Table}_{opt.BackupDate:yyyyMMdd}";
        // The step text names at most the first three dependents. The script comment below notes
        // that their DDL is saved separately.
        steps.Add(new ImpactPlanStep(paso++, "Respaldo",
            "DDL de " + tableTarget + (analysis.Dependents.Count > 0
                ? " y de " + string.Join(", ", analysis.Dependents.Take(3).Select(d => d.Name))
                : string.Empty) + " (GENERATE_SQL) y copia de datos", ImpactSeverity.None));
        script.AddComment("1. Respaldo");
        script.AddComment("El DDL de la tabla y sus dependientes se guarda aparte con QSYS2.GENERATE_SQL desde la propia aplicación. Esta copia es la de los DATOS.");
        // The CTAS copy reads from Library.Table, while the statement is attributed to
        // QualifiedTable for reporting.
        script.Add(
            "CREATE TABLE " + opt.BackupLibrary + "." + backupName + " AS " +
            "(SELECT * FROM " + tableSource + ") WITH DATA",
            DdlStatementKind.RunSql, DdlRisk.Safe,
            "Copia los datos de " + tableTarget + " antes de tocar nada.",
            tableTarget);

        // --- 2. Lógico sustituto ---
        if (useSubstitute && substitute is not null)
        {
            steps.Add(new ImpactPlanStep(paso++, "Lógico sustituto " + substitute.OriginalName,
                "Conserva la huella actual (" + substitute.LevelId + ") para " +
                Nombres(substitute.ProtectedPrograms), ImpactSeverity.None));
            script.AddComment("2. Lógico sustituto (huella " + substitute.LevelId + ")");
            script.AddComment("Renombra el físico y crea un lógico con el nombre, el formato y el orden de campos originales. Los programas de I/O nativo siguen abriendo el nombre de siempre y no se recompilan.");
            // The rename must run before CRTLF, because the logical is created under the original
            // name and that name must be free first.
            script.Add(
                "CL: RNMOBJ OBJ(" + analysis.Request.Library + "/" + analysis.Request.Table + ") " +
                "OBJTYPE(*FILE) NEWOBJ(" + substitute.RenamedPhysical + ")",
                DdlStatementKind.ControlCommand, DdlRisk.Warning,
                "Renombra el físico a " + substitute.RenamedPhysical + " para dejar libre el nombre original.",
                tableTarget,
                ["Los programas que abran el nombre original encontrarán el lógico sustituto, no el físico."]);
            // The logical is built from DDS in opt.DdsSourceFile within the same library. The
            // attached notes require the source to exist beforehand and the resulting format level
            // to be checked.
            script.Add(
                "CL: CRTLF FILE(" + analysis.Request.Library + "/" + substitute.OriginalName + ") " +
                "SRCFILE(" + analysis.Request.Library + "/" + opt.DdsSourceFile + ")",
                DdlStatementKind.ControlCommand, DdlRisk.Safe,
                "Crea el lógico " + substitute.OriginalName + " con la huella original.", tableTarget,
                ["El DDS tiene que estar en el archivo fuente ANTES de ejecutar esto.",
                 "Tras crearlo, compruebe con DSPFD que la huella es " + substitute.LevelId + ": si no coincide, cancele el plan, porque los programas fallarán igual."]);
            script.AddComment("VERIFICAR: DSPFD FILE(" + analysis.Request.Library + "/" + substitute.OriginalName + ") " +
                "TYPE(*RCDFMT) debe dar la huella " + substitute.LevelId);
        }

        // --- 3. El cambio de la tabla ---
        var dependientesDelCambio = analysis.Dependents
            .Where(d => d.FormatChanges || (d.SharesFormat && analysis.FormatChanges))
            .ToList();
        // The dependents counted for rebuilding are those whose own format changes, plus those
        // sharing the table's format when the table's format changes. The step takes the
        // analysis's maximum severity.
        steps.Add(new ImpactPlanStep(paso++, "Cambio de tabla", Reconstruccion(dependientesDelCambio), analysis.MaxSeverity));
        script.AddComment((useSubstitute ? "3." : "2.") + " Cambio de tabla");
        // With the substitute, each change's SQL has Library.Table rewritten to
        // Library.RenamedPhysical, case-insensitively. The match is skipped when it is touching a
        // word character, #, $ or @, so with LIB.CLI the text "lib.cli add" matches but "LIB.CLIX"
        // does not. A lambda performs the replacement so that a $ in the name is not read as a
        // substitution pattern.
        foreach (var change in analysis.Request.Changes)
        {
            // Con el lógico sustituto, el nombre original es ya el lógico: el cambio va al físico renombrado.
            string sql = useSubstitute ? Regex.Replace(change.Sql, @"(?<![\w#$@])" + Regex.Escape(tableSource) + @"(?![\w#$@])",
                _ => analysis.Request.Library + "." + substitute!.RenamedPhysical, RegexOptions.IgnoreCase) : change.Sql;
            // Only destructive changes get a note. It uses the change's description, or a generic
            // text when that is null.
            script.Add(sql, DdlStatementKind.AlterTable, Riesgo(change.Severity), change.Description, tableTarget,
                change.Severity == ImpactSeverity.Destructive ? [change.Description ?? "Cambio destructivo."] : []);
        }

        // --- 4. Programas y SERVICIO, al final ---
        var recompiles = RecompilePlanner.Plan(analysis.Programs);
        // When RecompilePlanner returns nothing, the recompile step and its script section are
        // omitted entirely.
        if (recompiles.Count > 0)
        {
            steps.Add(new ImpactPlanStep(paso++, $"Recompilar {recompiles.Count} programa(s)",
                Nombres(recompiles.Select(r => r.Program).ToList()), ImpactSeverity.FormatChange));
            script.AddComment((useSubstitute ? "4." : "3.") + " Recompilación");
            script.AddComment("Orden: módulos, programas y por último programas de servicio.");
            foreach (var r in recompiles)
            {
                // Commands starting with "--" are passed through as they are. Any other command
                // gets "CL: " before each line, splitting on Environment.NewLine.
                script.Add(r.Command.StartsWith("--", StringComparison.Ordinal) ? r.Command : "CL: " + r.Command.Replace(Environment.NewLine, Environment.NewLine + "CL: ", StringComparison.Ordinal),
                    DdlStatementKind.ControlCommand, DdlRisk.Safe,
                    "Recompila " + r.QualifiedName + ".", r.QualifiedName, r.Notes);
            }
        }

        // Programas que se quedan fuera de las recompilaciones.
        if (useSubstitute && substitute is not null && substitute.ProtectedPrograms.Count > 0)
        {
            // Protected programs keep opening the original name, now the logical, so the script
            // only records that they are excluded from recompiling.
            script.AddComment(Nombres(substitute.ProtectedPrograms) + " pasan a usar " + substitute.OriginalName + ": no se recompilan");
        }
        // Each program that must be recompiled but cannot be becomes an unnumbered destructive
        // step.
        foreach (var p in analysis.Programs.Where(p => p.Action == ProgramAction.CannotRecompile))
        {
            steps.Add(new ImpactPlanStep(null, "Bloqueante: " + p.Reference.Name,
                "Hay que recompilarlo y no se encontró el fuente. O se localiza, o se usa el lógico sustituto.",
                ImpactSeverity.Destructive));
        }
        foreach (var p in analysis.Programs.Where(p => p.Action == ProgramAction.Review))
        {
            steps.Add(new ImpactPlanStep(null, "Revisar antes: " + p.Reference.Name,
                p.UsedBreakingColumns.Count > 0
                    ? "Usa " + string.Join(", ", p.UsedBreakingColumns) + " con SQL y esas columnas cambian"
                    : "Usa SQL sobre columnas que cambian",
                ImpactSeverity.FormatChange));
        }
        foreach (var p in analysis.Programs.Where(p => p.Action == ProgramAction.AlreadyBroken))
        {
            steps.Add(new ImpactPlanStep(null, "Ya roto hoy: " + p.Reference.Name,
                "Su huella compilada no coincide con la actual: ya fallaba antes de este cambio.", ImpactSeverity.Destructive));
        }

        // The counter is used without incrementing because this is the last numbered step.
        steps.Add(new ImpactPlanStep(paso, "Verificar", "Reanalizar: ningún programa con la huella anterior", ImpactSeverity.None));
        script.AddComment("Al terminar, vuelva a analizar: ningún programa debe conservar la huella anterior.");

        // The substitute is returned only when it was actually applied.
        return new ImpactPlan(steps, script, useSubstitute ? substitute : null, recompiles);
    }

    /// <summary>
    /// Only FormatChange and Destructive raise the risk. Every other severity maps to Safe.
    /// </summary>
    private static DdlRisk Riesgo(ImpactSeverity severity) => severity switch
    {
        ImpactSeverity.FormatChange => DdlRisk.Warning,
        ImpactSeverity.Destructive => DdlRisk.Destructive,
        _ => DdlRisk.Safe,
    };

    /// <summary>
    /// Counts views separately from all other dependent kinds. Max is reached only after the empty
    /// check, so it always has input. For example, two views and one index with a largest
    /// RecordCount of 250000 yield "Se reconstruyen 2 vista(s) y 1 lógico(s)/índice(s)" plus the
    /// downtime warning.
    /// </summary>
    private static string Reconstruccion(List<DependentObject> dependents)
    {
        if (dependents.Count == 0) return "No hay dependientes que reconstruir";
        int vistas = dependents.Count(d => d.Kind == DependentKind.View);
        int otros = dependents.Count(d => d.Kind != DependentKind.View);
        long mayor = dependents.Max(d => d.RecordCount);
        var partes = new List<string>();
        if (vistas > 0) partes.Add(vistas + " vista(s)");
        if (otros > 0) partes.Add(otros + " lógico(s)/índice(s)");
        string texto = "Se reconstruyen " + string.Join(" y ", partes);
        // The warning appears only above 100,000 records. N0 formats the count with the current
        // culture's group separators.
        if (mayor > 100_000)
        {
            texto += $". Con {mayor:N0} registros la reconstrucción puede tardar varios minutos, " +
                     "y durante ese tiempo el archivo no está disponible";
        }
        return texto;
    }

    /// <summary>
    /// Names are de-duplicated with case-sensitive ordinal comparison while keeping first-seen
    /// order. An empty list gives "ninguno". Three names A, B and C give "A, B y C".
    /// </summary>
    private static string Nombres(IReadOnlyList<AffectedProgram> programas)
    {
        if (programas.Count == 0) return "ninguno";
        var nombres = programas.Select(p => p.Reference.Name).Distinct(StringComparer.Ordinal).ToList();
        return nombres.Count switch
        {
            1 => nombres[0],
            2 => nombres[0] + " y " + nombres[1],
            _ => string.Join(", ", nombres[..^1]) + " y " + nombres[^1],
        };
    }
}
