using System.Text;
using MibeTo.Core.Model;
using MibeTo.Impact.Model;

namespace MibeTo.Impact;

/// <summary>
/// Lógico de sustitución generado a partir del formato actual de la tabla: mismo formato
/// de registro y, en los casos posibles, mismos campos en el mismo orden.
/// </summary>
public sealed record SubstituteLogical(
    string OriginalName,
    string RenamedPhysical,
    string Format,
    string LevelId,
    IReadOnlyList<string> Fields,
    string Dds,
    IReadOnlyList<AffectedProgram> ProtectedPrograms)
{
    /// <summary>Programas rescatados sin fuente: los que se salvan sustituyendo el formato.</summary>
    public IReadOnlyList<AffectedProgram> RescuedWithoutSource => [.. ProtectedPrograms
        .Where(p => p.Action == ProgramAction.CannotRecompile)];
}

/// <summary>
/// Construye el lógico de sustitución y su DDS.
/// </summary>
public static class SubstituteLogicalBuilder
{
    /// <summary>Sufijo del lógico auxiliar que conserva el nombre antiguo.</summary>
    public const string RenameSuffix = "T";

    /// <summary>
    /// Construye el lógico de sustitución para el análisis indicado. Devuelve
    /// <see langword="null"/> si no hay formato o no se conocen los campos.
    /// </summary>
    public static SubstituteLogical? Build(ImpactAnalysis analysis,
        IReadOnlyList<PhysicalFieldMetadata> fields, string? substituteName = null)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        ArgumentNullException.ThrowIfNull(fields);

        RecordFormatInfo? format = analysis.Format;
        // Without a format or any fields no DDS can be written, so the result is null rather than
        // an empty logical.
        if (format is null || fields.Count == 0)
        {
            return null;
        }

        // With no substitute name the logical takes the table's own name, so programs keep opening
        // the same file.
        string logical = substituteName ?? analysis.Request.Table;
        string renamed = NombreRenombrado(analysis.Request.Table);

        // Ordinal order keeps the fields in their original sequence, which the DDS header says the
        // format relies on.
        var lista = fields.OrderBy(f => f.Ordinal).Select(f => f.Name).ToList();
        // Only programs marked Recompile or CannotRecompile that access the file natively are
        // protected; SQL-only users are left out.
        var protegidos = analysis.Programs.Where(p =>
            p.Action is ProgramAction.Recompile or ProgramAction.CannotRecompile)
            .Where(p => p.Reference.Access.HasFlag(FileAccessKind.Native))
            .ToList();

        return new SubstituteLogical(logical, renamed, format.Format, format.LevelId, lista,
            Dds(logical, renamed, format.Format, lista), protegidos);
    }

    /// <summary>Nombre con el que quedará el lógico original tras el REN.</summary>
    public static string NombreRenombrado(string table)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        // Trimmed and upper-cased before measuring; for example, " cliente" becomes "CLIENTET".
        string valor = table.Trim().ToUpperInvariant();

        // El resultado cabe en 10 caracteres: se recorta por el fondo y se rellena con el
        // sufijo hasta que difiera del nombre original.
        if (valor.Length < 10)
        {
            return valor + RenameSuffix;
        }

        // For 10 or more characters, "ABCDEFGHIJK" gives "ABCDEFGHIT". The loop runs only when
        // that equals the input, e.g. "ABCDEFGHIT", which then becomes "ABCDEFGHTT".
        int corte = 10 - RenameSuffix.Length;
        string resultado = valor[..corte] + RenameSuffix;
        while (resultado == valor && corte > 0)
        {
            corte--;
            resultado = valor[..corte].PadRight(10, RenameSuffix[0]);
        }

        return resultado;
    }

    /// <summary>
    /// DDS del lógico de sustitución. Los nombres cortos se rellenan hasta 10 posiciones.
    /// </summary>
    private static string Dds(string logicalName, string physicalName, string format,
        IReadOnlyList<string> fields)
    {
        var texto = new StringBuilder();
        texto.AppendLine("     A*  Lógico sustituto generado por MibeTo");
        texto.AppendLine($"     A*  Conserva el formato {format} con los campos y el orden originales,");
        texto.AppendLine("     A*  para que la huella sea la misma y los programas de I/O nativo");
        texto.AppendLine("     A*  sigan funcionando sin recompilarse.");
        texto.AppendLine("     A*");
        texto.AppendLine($"     A*  Los programas abren {logicalName}; los datos están en {physicalName}.");
        texto.AppendLine("     A*");
        texto.AppendLine("     A*  AVISO: los programas que ESCRIBEN a través de este lógico no");
        texto.AppendLine("     A*  conocen las columnas nuevas del físico, así que esos registros");
        texto.AppendLine("     A*  quedarán con el valor por omisión de esas columnas.");
        // The record line pads the format name to 10 columns and points PFILE at the renamed
        // physical that holds the data.
        texto.AppendLine("     A          R " + Rellenar(format, 10) + "                    PFILE(" + physicalName + ")");
        foreach (string campo in fields)
        {
            texto.AppendLine("     A            " + Rellenar(campo, 10));
        }

        return texto.ToString();
    }

    /// <summary>
    /// Text at or over the width is returned whole, not cut.
    /// </summary>
    private static string Rellenar(string texto, int ancho)
        => texto.Length >= ancho ? texto : texto.PadRight(ancho);
}
