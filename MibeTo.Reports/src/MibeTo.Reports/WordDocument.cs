/*
 * Writes a data dictionary to a Word file by building the OpenXml body element by element. For
 * each table, Write emits a heading, a summary line and a field grid, then calls AppendRules for
 * the index, constraint and trigger grids, and ends with the programs that use the table. Titulo,
 * Parrafo, Fila and Rejilla are the only element builders, so they alone fix font sizes, colours
 * and borders. Sizes are OpenXml half-points, so "18" means 9 pt.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MibeTo.AppAnalysis.Documentation;
using MibeTo.AppAnalysis.Model;
using Body = DocumentFormat.OpenXml.Wordprocessing.Body;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using TableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;

namespace MibeTo.Reports;

/// <summary>
/// The dictionary as a Word document with DocumentFormat.OpenXml.
/// </summary>
public static class WordDocument
{
    public static void Write(DataDictionary dictionary, string path)
    {
        // A null dictionary, or a null, empty or whitespace path, throws before any file is
        // created.
        ArgumentNullException.ThrowIfNull(dictionary);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Dates and row counts follow the current culture, so the same dictionary renders
        // differently on machines with different locales.
        var culture = CultureInfo.CurrentCulture;

        // The using declaration disposes the package when Write returns, which closes the file.
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        main.Document = new Document();
        var body = main.Document.AppendChild(new Body());

        body.AppendChild(Titulo("Diccionario de datos — " + dictionary.Snapshot.Library, 1));
        // The {0:f} specifier gives the culture's full date with short time.
        body.AppendChild(Parrafo(string.Format(culture,
            "Datos al {0:f} · {1} archivos · IBM i {2}",
            dictionary.Snapshot.AsOf, dictionary.Tables.Count, dictionary.Snapshot.Release),
            cursiva: true));

        // The warning appears only when at least one relation is inferred, and it shows inferred
        // relations against all relations.
        if (dictionary.InferredRelations > 0)
        {
            body.AppendChild(Parrafo(string.Format(culture,
                "Aviso: {0} de {1} relaciones están DEDUCIDAS por coincidencia de nombre y tipo de campo. No son llaves foráneas declaradas y no deben tratarse como tales.",
                dictionary.InferredRelations, dictionary.Relations.Count), cursiva: true));
        }

        foreach (var table in dictionary.Tables)
        {
            body.AppendChild(Titulo(table.File.Name, 2));
            // The N0 format adds group separators with no decimals, so 12345 rows prints as
            // "12,345" under en-US. The key part is left out when KeyText is empty.
            body.AppendChild(Parrafo(
                table.File.Text + " · " + table.File.Attribute + " · "
                + table.File.Rows.ToString("N0", culture) + " registros"
                + (table.KeyText.Length > 0 ? " · Llave: " + table.KeyText : string.Empty),
                cursiva: true));

            // Single borders on all outer and inner edges, at size 4 in eighths of a point (half a
            // point), the same as Rejilla builds.
            var grilla = new Table(
                new TableProperties(new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4 },
                    new BottomBorder { Val = BorderValues.Single, Size = 4 },
                    new LeftBorder { Val = BorderValues.Single, Size = 4 },
                    new RightBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })));

            grilla.AppendChild(Fila(new[] { "Campo", "Tipo", "Long.", "Dec.", "Encabezado", "Texto" }, negrita: true));

            foreach (var field in table.Fields)
            {
                // Null type, heading and text become empty cells and a null scale leaves its cell
                // blank, so every row keeps six cells aligned with the header. Key fields get a
                // marker after the name.
                grilla.AppendChild(Fila(new[]
                {
                    field.Field.Name + (field.IsKey ? " (llave)" : string.Empty),
                    field.Field.DataType ?? string.Empty,
                    field.Field.Length.ToString(culture),
                    field.Field.Scale?.ToString(culture) ?? string.Empty,
                    field.Field.Heading ?? string.Empty,
                    field.Field.Text ?? string.Empty,
                }));
            }

            body.AppendChild(grilla);
            AppendRules(body, table);

            // Each program is listed with its access text in parentheses, joined by commas.
            if (table.Programs.Count > 0)
            {
                body.AppendChild(Parrafo(
                    "Lo usan: " + string.Join(", ",
                        table.Programs.Select(p => p.Program + " (" + p.AccessText + ")")),
                    cursiva: true));
            }
        }

        body.AppendChild(Parrafo("Generado por MibeTo — Dravonix Software Consulting.", cursiva: true));
        // Saving writes the document part; the package itself is finalized on disposal.
        main.Document.Save();
    }

    /// <summary>
    /// Adds up to three grids: indexes, then constraints, then triggers. A section, heading
    /// included, is skipped when its list is empty. Kind, detail, timing and enabled text all come
    /// from DictionaryRuleText.
    /// </summary>
    private static void AppendRules(Body body, DictionaryTable table)
    {
        if (table.Indexes.Count > 0)
        {
            body.AppendChild(Titulo("Índices", 3));
            var grilla = Rejilla(new[] { "Índice", "Columnas", "Unicidad" });
            foreach (IndexInfo index in table.Indexes)
            {
                // Null columns or uniqueness become empty cells.
                grilla.AppendChild(Fila(new[] { index.Name, index.Columns ?? string.Empty, index.Uniqueness ?? string.Empty }));
            }

            body.AppendChild(grilla);
        }

        if (table.Constraints.Count > 0)
        {
            body.AppendChild(Titulo("Restricciones", 3));
            var grilla = Rejilla(new[] { "Restricción", "Clase", "Qué impone", "Activa" });
            foreach (ConstraintInfo constraint in table.Constraints)
            {
                grilla.AppendChild(Fila(new[]
                {
                    constraint.Name,
                    DictionaryRuleText.Clase(constraint.Kind),
                    DictionaryRuleText.Detalle(constraint),
                    DictionaryRuleText.SiNo(constraint.Enabled),
                }));
            }

            body.AppendChild(grilla);
        }

        if (table.Triggers.Count > 0)
        {
            body.AppendChild(Titulo("Disparadores", 3));
            var grilla = Rejilla(new[] { "Disparador", "Cuándo", "Programa", "Activo" });
            foreach (TriggerInfo trigger in table.Triggers)
            {
                grilla.AppendChild(Fila(new[]
                {
                    trigger.Name,
                    DictionaryRuleText.Cuando(trigger),
                    trigger.Program ?? string.Empty,
                    DictionaryRuleText.SiNo(trigger.Enabled),
                }));
            }

            body.AppendChild(grilla);
        }
    }

    /// <summary>
    /// Creates a bordered table whose first row is the given headers in bold. Callers append the
    /// data rows.
    /// </summary>
    private static Table Rejilla(IReadOnlyList<string> encabezados)
    {
        var grilla = new Table(
            new TableProperties(new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4 },
                new BottomBorder { Val = BorderValues.Single, Size = 4 },
                new LeftBorder { Val = BorderValues.Single, Size = 4 },
                new RightBorder { Val = BorderValues.Single, Size = 4 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })));
        grilla.AppendChild(Fila(encabezados, negrita: true));
        return grilla;
    }

    /// <summary>
    /// Level 1 gives 32 half-points (16 pt), level 2 gives 26 and any other level gives 21. Levels
    /// below 3 get one colour and the rest another. The style id is "Heading" plus the level, so
    /// level 2 yields "Heading2".
    /// </summary>
    private static Paragraph Titulo(string texto, int nivel) =>
        new(
            new ParagraphProperties(new ParagraphStyleId { Val = "Heading" + nivel.ToString(CultureInfo.InvariantCulture) }),
            new Run(
                new RunProperties(
                    new Bold(),
                    new FontSize { Val = nivel == 1 ? "32" : (nivel == 2 ? "26" : "21") },
                    new Color { Val = nivel < 3 ? "1B3A5C" : "45788C" }),
                new Text(texto) { Space = SpaceProcessingModeValues.Preserve }));

    /// <summary>
    /// Body text is 9 pt. Italic paragraphs also turn grey, which the summary, notice and footer
    /// lines use.
    /// </summary>
    private static Paragraph Parrafo(string texto, bool cursiva = false)
    {
        var propiedades = new RunProperties(new FontSize { Val = "18" });
        if (cursiva)
        {
            propiedades.AppendChild(new Italic());
            propiedades.AppendChild(new Color { Val = "666666" });
        }

        // Preserve keeps leading and trailing spaces in the text, which Word would otherwise
        // collapse.
        return new Paragraph(new Run(propiedades, new Text(texto) { Space = SpaceProcessingModeValues.Preserve }));
    }

    /// <summary>
    /// Adds one cell per string in order, each holding a single 8 pt run, bold only for header
    /// rows. An empty list yields a row with no cells.
    /// </summary>
    private static TableRow Fila(IReadOnlyList<string> celdas, bool negrita = false)
    {
        var fila = new TableRow();
        foreach (string texto in celdas)
        {
            var propiedades = new RunProperties(new FontSize { Val = "16" });
            if (negrita)
            {
                propiedades.AppendChild(new Bold());
            }

            fila.AppendChild(new TableCell(new Paragraph(
                new Run(propiedades, new Text(texto) { Space = SpaceProcessingModeValues.Preserve }))));
        }

        return fila;
    }
}
