/*
 * Builds one DB2 CREATE SEQUENCE statement as a single string from a sequence definition and
 * generator options. Clauses are appended in a fixed order, and optional values are either left
 * out or written in their NO form.
 */
using MibeTo.Core.Model;
using MibeTo.DdlGenerator;
using System.Text;

namespace MibeTo.Compare;

internal static class SequenceDdl
{
    public static string BuildCreateSequence(SequenceDefinition sequence, DdlGeneratorOptions opt)
    {
        var sql = new StringBuilder("CREATE SEQUENCE ");
        sql.Append(SqlFormatting.QualifiedName(sequence.Library, sequence.Name, opt));

        // The FOR SYSTEM NAME clause is added only when the options ask for it and the system name
        // is non-blank and differs from the SQL name, ignoring case.
        if (opt.IncludeSystemNames
            && !string.IsNullOrWhiteSpace(sequence.SystemName)
            && !string.Equals(sequence.SystemName, sequence.Name, StringComparison.OrdinalIgnoreCase))
        {
            sql.Append(" FOR SYSTEM NAME ")
                .Append(Core.Naming.Db2Identifier.Quote(sequence.SystemName));
        }

        sql.Append(" AS ").Append(Db2Types.Get(sequence.DataType).SqlName);

        // Precision is written only for types that support a scale, and the scale is always 0. For
        // example, a precision of 15 produces "(15, 0)".
        if (sequence.Precision is { } precision && Db2Types.Get(sequence.DataType).SupportsScale)
            sql.Append('(').Append(precision).Append(", 0)");

        if (sequence.Start is { } start)
            sql.Append(" START WITH ").Append(start);

        if (sequence.Increment is { } increment)
            sql.Append(" INCREMENT BY ").Append(increment);

        // A missing minimum or maximum is written as an explicit NO MINVALUE or NO MAXVALUE.
        sql.Append(sequence.MinValue is { } minValue
            ? $" MINVALUE {minValue}"
            : " NO MINVALUE");

        sql.Append(sequence.MaxValue is { } maxValue
            ? $" MAXVALUE {maxValue}"
            : " NO MAXVALUE");

        sql.Append(sequence.Cycle ? " CYCLE" : " NO CYCLE");

        // A null cache leaves the clause out. A cache of zero or less produces NO CACHE.
        if (sequence.Cache is { } cache)
        {
            sql.Append(cache > 0
                ? $" CACHE {cache}"
                : " NO CACHE");
        }

        sql.Append(sequence.Order ? " ORDER" : " NO ORDER");

        return sql.ToString();
    }
}
