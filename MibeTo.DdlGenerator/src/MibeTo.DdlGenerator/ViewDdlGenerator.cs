/*
 * Builds DB2 view DDL from a ViewDefinition. Generate places the CREATE VIEW text from
 * BuildCreateView first in a new DdlScript, then adds optional label and comment statements, which
 * name the view with the TABLE keyword. All of these statements are rated Safe. BuildDropView
 * stands apart and returns a statement with a dependency warning attached.
 */
using System;
using System.Text;
using MibeTo.Core.Model;
using MibeTo.Core.Naming;

namespace MibeTo.DdlGenerator;

/// <summary>Genera las sentencias DDL de vistas (<c>CREATE VIEW</c>, <c>LABEL ON TABLE</c>, <c>COMMENT ON TABLE</c>).</summary>
public sealed class ViewDdlGenerator
{
    public DdlScript Generate(ViewDefinition view, DdlGeneratorOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(view);

        var opts = options ?? DdlGeneratorOptions.Default;
        var script = new DdlScript();

        script.Add(BuildCreateView(view, opts), DdlStatementKind.CreateView, DdlRisk.Safe,
            "Crea la vista " + view.Name + ".", targetObject: view.Name);

        // Label and comment are each skipped when their text is null or whitespace; these checks
        // make the null-forgiving accesses below hold.
        if (opts.IncludeLabels && !string.IsNullOrWhiteSpace(view.Text))
        {
            script.Add(
                $"LABEL ON TABLE {SqlFormatting.QualifiedName(view.Library, view.Name, opts)} " +
                $"IS {SqlFormatting.QuoteText(view.Text!, 50)}",
                DdlStatementKind.Label, DdlRisk.Safe,
                "Asigna el texto descriptivo de la vista.", targetObject: view.Name);
        }

        if (opts.IncludeComments && !string.IsNullOrWhiteSpace(view.Comment))
        {
            script.Add(
                $"COMMENT ON TABLE {SqlFormatting.QualifiedName(view.Library, view.Name, opts)} " +
                $"IS {SqlFormatting.QuoteText(view.Comment!, 0)}",
                DdlStatementKind.CommentOn, DdlRisk.Safe,
                "Asigna el comentario de la vista.", targetObject: view.Name);
        }

        return script;
    }

    /// <summary>Construye la sentencia <c>CREATE VIEW … AS …</c>, añadiendo <c>WITH … CHECK OPTION</c> si aplica.</summary>
    public string BuildCreateView(ViewDefinition view, DdlGeneratorOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(view);

        var opts = options ?? DdlGeneratorOptions.Default;
        var sb = new StringBuilder("CREATE VIEW ");
        sb.Append(SqlFormatting.QualifiedName(view.Library, view.Name, opts));

        // The clause is added only when the system name is non-blank and differs ignoring case.
        // For example, SystemName CUSTV with Name custv adds nothing, while CUSTV with
        // CUSTOMER_VIEW adds FOR SYSTEM NAME.
        if (opts.IncludeSystemNames && !string.IsNullOrWhiteSpace(view.SystemName) &&
            !string.Equals(view.SystemName, view.Name, StringComparison.OrdinalIgnoreCase))
        {
            sb.Append(" FOR SYSTEM NAME ").Append(Db2Identifier.Quote(view.SystemName!));
        }

        // An empty ColumnNames list leaves out the parenthesised column list altogether.
        if (view.ColumnNames.Count > 0)
            sb.Append(' ').Append(SqlFormatting.RenderColumnNames(view.ColumnNames));

        // AS stands alone on its own line between the header and the SELECT, which is only trimmed
        // and otherwise copied as given.
        sb.Append(opts.NewLine).Append("AS").Append(opts.NewLine);
        sb.Append(view.SelectStatement.Trim());

        // CheckOption is trimmed and placed between WITH and CHECK OPTION, so " CASCADED " gives
        // WITH CASCADED CHECK OPTION; a blank value means no clause.
        if (!string.IsNullOrWhiteSpace(view.CheckOption))
        {
            sb.Append(opts.NewLine).Append("WITH ").Append(view.CheckOption!.Trim()).Append(" CHECK OPTION");
        }

        return sb.ToString();
    }

    /// <summary>Construye la sentencia <c>DROP VIEW …</c> con el aviso de dependencias.</summary>
    public static DdlStatement BuildDropView(ViewDefinition view, DdlGeneratorOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(view);

        var opts = options ?? DdlGeneratorOptions.Default;
        // The risk stays Safe; the concern about dependent views and programs is carried only in
        // the description and Warnings, which DdlScript.AllWarnings gathers across the script.
        return new DdlStatement(
            $"DROP VIEW {SqlFormatting.QualifiedName(view.Library, view.Name, opts)}",
            DdlStatementKind.DropView,
            DdlRisk.Safe,
            "Elimina la vista " + view.Name + ". Las vistas que dependan de ella también se eliminarán.")
        {
            TargetObject = view.Name,
            Warnings = ["Si otras vistas o programas dependen de esta vista, dejarán de funcionar."],
        };
    }
}
