/*
 * Builds DB2 index DDL from an IndexDefinition. Generate puts the CREATE INDEX text from
 * BuildCreateIndex into a new DdlScript, then appends optional LABEL ON INDEX and COMMENT ON INDEX
 * statements, all rated Safe. Each method that gets no options falls back to a fresh default
 * options object. Every object name goes through SqlFormatting.QualifiedName, so library
 * qualification follows the options. BuildDropIndex returns a standalone statement that callers
 * place into a script themselves.
 */
using System;
using MibeTo.Core.Model;
using MibeTo.Core.Naming;

namespace MibeTo.DdlGenerator;

/// <summary>Genera las sentencias DDL de índices secundarios (<c>CREATE INDEX</c>, <c>LABEL ON INDEX</c>, <c>COMMENT ON INDEX</c>).</summary>
public sealed class IndexDdlGenerator
{
    public DdlScript Generate(IndexDefinition index, DdlGeneratorOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(index);

        var opts = options ?? DdlGeneratorOptions.Default;
        var script = new DdlScript();

        // The CREATE statement is added first so that, when the script runs in order, the label
        // and comment that follow target an index that already exists.
        script.Add(BuildCreateIndex(index, opts), DdlStatementKind.CreateIndex, DdlRisk.Safe,
            $"Crea el índice {index.Name} sobre {index.TableName}.", targetObject: index.Name);

        // Null or whitespace text skips the label even when IncludeLabels is on; this check is
        // what the null-forgiving access below relies on.
        if (opts.IncludeLabels && !string.IsNullOrWhiteSpace(index.Text))
        {
            script.Add(
                $"LABEL ON INDEX {SqlFormatting.QualifiedName(index.Library, index.Name, opts)} " +
                $"IS {SqlFormatting.QuoteText(index.Text!, 50)}",
                DdlStatementKind.Label, DdlRisk.Safe,
                "Asigna el texto descriptivo del índice.", targetObject: index.Name);
        }

        // The comment follows the same rule as the label: it is skipped when the comment is blank,
        // and the check guards the null-forgiving access.
        if (opts.IncludeComments && !string.IsNullOrWhiteSpace(index.Comment))
        {
            script.Add(
                $"COMMENT ON INDEX {SqlFormatting.QualifiedName(index.Library, index.Name, opts)} " +
                $"IS {SqlFormatting.QuoteText(index.Comment!, 0)}",
                DdlStatementKind.CommentOn, DdlRisk.Safe,
                "Asigna el comentario del índice.", targetObject: index.Name);
        }

        return script;
    }

    /// <summary>Construye la sentencia <c>CREATE [UNIQUE|UNIQUE WHERE NOT NULL] INDEX …</c>, o <c>CREATE ENCODED VECTOR INDEX …</c>.</summary>
    public string BuildCreateIndex(IndexDefinition index, DdlGeneratorOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(index);

        var opts = options ?? DdlGeneratorOptions.Default;
        var clause = new System.Text.StringBuilder("CREATE ");
        // An encoded vector index never gets a UNIQUE keyword, because Uniqueness is ignored in
        // this branch. In the switch below, any uniqueness value other than the two listed appends
        // nothing, which gives a plain CREATE INDEX.
        if (index.IsEncodedVector)
        {
            clause.Append("ENCODED VECTOR ");
        }
        else
        {
            switch (index.Uniqueness)
            {
                case IndexUniqueness.Unique: clause.Append("UNIQUE "); break;
                case IndexUniqueness.UniqueNotNull: clause.Append("UNIQUE WHERE NOT NULL "); break;
            }
        }
        clause.Append("INDEX ").Append(SqlFormatting.QualifiedName(index.Library, index.Name, opts));

        if (opts.IncludeSystemNames && index.NeedsForSystemNameClause)
            clause.Append(" FOR SYSTEM NAME ").Append(Db2Identifier.Quote(index.SystemName!));

        // The table reference starts a new line indented by opts.Indent. With the defaults, the
        // text after the index name continues as a newline, four spaces, then "ON table
        // (columns)".
        clause.Append(opts.NewLine).Append(opts.Indent).Append("ON ")
              .Append(SqlFormatting.QualifiedName(index.TableLibrary, index.TableName, opts))
              .Append(' ').Append(SqlFormatting.RenderKeyColumns(index.Columns));

        // INCLUDE columns are emitted only for encoded vector indexes. The names are joined as
        // given, with no identifier quoting.
        if (index.IsEncodedVector && index.IncludeColumns.Count > 0)
        {
            clause.Append(opts.NewLine).Append(opts.Indent)
                  .Append("INCLUDE (").Append(string.Join(", ", index.IncludeColumns)).Append(')');
        }

        // The filter is trimmed and placed on its own indented line; a blank WhereClause adds
        // nothing.
        if (!string.IsNullOrWhiteSpace(index.WhereClause))
            clause.Append(opts.NewLine).Append(opts.Indent).Append("WHERE ").Append(index.WhereClause!.Trim());

        return clause.ToString();
    }

    /// <summary>Construye la sentencia <c>DROP INDEX …</c>.</summary>
    public static DdlStatement BuildDropIndex(IndexDefinition index, DdlGeneratorOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(index);

        var opts = options ?? DdlGeneratorOptions.Default;
        // Dropping is rated Safe because only the index is removed, and the statement carries no
        // warnings.
        return new DdlStatement(
            $"DROP INDEX {SqlFormatting.QualifiedName(index.Library, index.Name, opts)}",
            DdlStatementKind.DropIndex,
            DdlRisk.Safe,
            "Elimina el índice " + index.Name + ". No se pierden datos de la tabla.")
        {
            TargetObject = index.Name,
        };
    }
}
