/*
 * Builds a MigraDocCore document from a LibraryComparisonResult and renders it to a PDF file. Save
 * calls Build, which registers the font resolver, sets the Normal style and A4 page setup, then
 * adds the repeated header and footer. It then appends four blocks to one section in a fixed
 * order: cover, summary, list of objects with differences, and per-object detail. Small helpers
 * keep the table, title and cell formatting the same across blocks, and FondoDe and ColorDe map
 * each ComparisonStatus to the palette below. SuggestedName works on its own and does not touch
 * the document.
 */
using System.Globalization;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using MibeTo.Compare;

namespace MibeTo.Reports;

/// <summary>
/// Genera un PDF con el resultado de una comparación de bibliotecas: portada con
/// ORIGEN y DESTINO, el resumen (iguales / diferentes / solo en una), la lista de
/// objetos con diferencias y el detalle de cada uno.
/// </summary>
public sealed class LibraryComparisonPdfReport
{
    // ----- Paleta -----
    private static readonly Color Tinta = new(0x16, 0x20, 0x2E);
    private static readonly Color Tenue = new(0x53, 0x62, 0x7A);
    private static readonly Color Marca = new(0x1E, 0x9E, 0x57);

    /// <summary>
    /// Strong status colours. Contador uses them to fill the counter cells and ColorDe uses them
    /// for the status text in the object list.
    /// </summary>
    private static readonly Color Diferente = new(0x8A, 0x5A, 0x00);
    private static readonly Color SoloOrigen = new(0x17, 0x55, 0x8F);
    private static readonly Color SoloDestino = new(0xB3, 0x26, 0x1E);

    /// <summary>
    /// Light row backgrounds chosen by FondoDe. FondoDiferente also shades every row of the detail
    /// tables.
    /// </summary>
    private static readonly Color FondoDiferente = new(0xFF, 0xFB, 0xF0);
    private static readonly Color FondoOrigen = new(0xF3, 0xF7, 0xFC);
    private static readonly Color FondoDestino = new(0xFF, 0xF5, 0xF4);
    private static readonly Color FondoSuave = new(0xF2, 0xF5, 0xF9);

    /// <summary>
    /// systemName and userName are optional. When both are blank, the second line of the right
    /// header cell stays empty.
    /// </summary>
    public void Save(LibraryComparisonResult result, string path,
        string systemName = "", string userName = "")
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Unicode mode is enabled so the accented labels, the arrow, the em dash and the middle
        // dot render correctly.
        PdfDocumentRenderer renderer = new(unicode: true) { Document = Build(result, systemName, userName) };
        // The document has to be rendered before PdfDocument is saved, because the pages only
        // exist after rendering.
        renderer.RenderDocument();
        renderer.PdfDocument.Save(path);
    }

    /// <summary>
    /// Sugiere el nombre del archivo: COMPARA_&lt;ORIGEN&gt;_vs_&lt;DESTINO&gt;_aaaaMMdd_HHmm.
    /// Invariante para que el nombre no dependa de la cultura.
    /// </summary>
    public static string SuggestedName(LibraryComparisonResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Source and target names are inserted as given. For example, PROD and TEST give
        // COMPARA_PROD_vs_TEST_ followed by the local date and time digits.
        return $"COMPARA_{result.Source.Name}_vs_{result.Target.Name}_" +
               result.ComparedAt.ToLocalTime().ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture);
    }

    // ------------------------------------------------------------------
    // Construcción del documento
    // ------------------------------------------------------------------

    private static Document Build(LibraryComparisonResult r, string sistema, string usuario)
    {
        // The resolver is registered before any text is laid out, so that GetFont can supply the
        // Arial and Consolas faces. If this resolver is already installed, the call changes
        // nothing.
        DravonixFontResolver.Register();

        Document documento = new()
        {
            Info =
            {
                Title = "Comparación de " + r.Source.Name + " y " + r.Target.Name,
                Author = "MibeTo",
                Subject = "Comparación de bibliotecas"
            }
        };

        Style normal = documento.Styles["Normal"];
        // Sans is the family the resolver falls back to for any name other than Mono. Every
        // paragraph without its own font therefore uses the Arial keys.
        normal.Font.Name = DravonixFontResolver.Sans;
        normal.Font.Size = 9;
        normal.Font.Color = Tinta;

        Section seccion = documento.AddSection();
        seccion.PageSetup.PageFormat = PageFormat.A4;
        seccion.PageSetup.TopMargin = Unit.FromCentimeter(2.9);
        seccion.PageSetup.BottomMargin = Unit.FromCentimeter(1.6);
        // A4 is 21 cm wide, and 21 minus 2 × 1.7 leaves 17.6 cm. Every table in this class has
        // column widths that add up to exactly that value, so a margin change requires resizing
        // all of them.
        seccion.PageSetup.LeftMargin = Unit.FromCentimeter(1.7);
        seccion.PageSetup.RightMargin = Unit.FromCentimeter(1.7);

        // The header and footer go into Primary, so they repeat on every page. The body blocks
        // appear in the order they are called below.
        CrearEncabezado(seccion, r, sistema, usuario);
        CrearPie(seccion);

        Portada(seccion, r);
        ResumenEquivalencia(seccion, r);
        ListaObjetos(seccion, r);
        Detalle(seccion, r);

        return documento;
    }

    private static void CrearEncabezado(Section seccion, LibraryComparisonResult r,
        string sistema, string usuario)
    {
        Table tabla = seccion.Headers.Primary.AddTable();
        // 11 + 6.6 = 17.6 cm, the full usable width.
        tabla.AddColumn(Unit.FromCentimeter(11));
        tabla.AddColumn(Unit.FromCentimeter(6.6));

        Row fila = tabla.AddRow();
        fila.VerticalAlignment = VerticalAlignment.Center;

        Paragraph izquierda = fila.Cells[0].AddParagraph();
        izquierda.AddFormattedText("MIBETO",
            new MigraDocCore.DocumentObjectModel.Font { Size = 11, Bold = true, Color = Tinta });
        izquierda.AddLineBreak();
        izquierda.AddFormattedText("Comparación de bibliotecas",
            new MigraDocCore.DocumentObjectModel.Font { Size = 8, Color = Tenue });

        Paragraph derecha = fila.Cells[1].AddParagraph();
        derecha.Format.Alignment = ParagraphAlignment.Right;
        // The header date uses the current culture, while the file name uses the invariant
        // culture.
        derecha.AddFormattedText(r.ComparedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm",
                CultureInfo.CurrentCulture),
            new MigraDocCore.DocumentObjectModel.Font { Size = 8, Color = Tenue });
        derecha.AddLineBreak();
        // Blank parts are dropped before joining. System "S1" with a blank user gives "S1", and
        // both present gives "S1 · user".
        derecha.AddFormattedText(
            string.Join(" · ", new[] { sistema, usuario }.Where(s => !string.IsNullOrWhiteSpace(s))),
            new MigraDocCore.DocumentObjectModel.Font { Size = 8, Color = Tenue });

        // A separate empty paragraph after the header table carries the green bottom border that
        // separates the header from the body.
        Paragraph linea = seccion.Headers.Primary.AddParagraph();
        linea.Format.Borders.Bottom = new Border { Width = 1.5, Color = Marca };
        linea.Format.SpaceAfter = Unit.FromMillimeter(4);
    }

    private static void CrearPie(Section seccion)
    {
        Table tabla = seccion.Footers.Primary.AddTable();
        // 12 + 5.6 = 17.6 cm.
        tabla.AddColumn(Unit.FromCentimeter(12));
        tabla.AddColumn(Unit.FromCentimeter(5.6));

        Row fila = tabla.AddRow();

        Paragraph izq = fila.Cells[0].AddParagraph("MibeTo · Dravonix Software Consulting");
        izq.Format.Font.Size = 7;
        izq.Format.Font.Color = Tenue;

        Paragraph der = fila.Cells[1].AddParagraph();
        der.Format.Alignment = ParagraphAlignment.Right;
        der.Format.Font.Size = 7;
        der.Format.Font.Color = Tenue;
        der.AddText("Página ");
        // The page and page-count fields are filled at render time and produce text such as
        // "Página 2 de 5".
        der.AddPageField();
        der.AddText(" de ");
        der.AddNumPagesField();
    }

    // ------------------------------------------------------------------
    // Secciones
    // ------------------------------------------------------------------

    private static void Portada(Section seccion, LibraryComparisonResult r)
    {
        Table tabla = seccion.AddTable();
        tabla.Format.SpaceAfter = Unit.FromMillimeter(4);
        tabla.TopPadding = Unit.FromMillimeter(1.5);
        tabla.BottomPadding = Unit.FromMillimeter(1.5);
        tabla.LeftPadding = Unit.FromMillimeter(2);
        tabla.RightPadding = Unit.FromMillimeter(2);
        tabla.Shading.Color = FondoSuave;
        tabla.AddColumn(Unit.FromCentimeter(8));
        tabla.AddColumn(Unit.FromCentimeter(1.6));
        // 8 + 1.6 + 8 = 17.6 cm. The narrow middle column holds the arrow between ORIGEN and
        // DESTINO.
        tabla.AddColumn(Unit.FromCentimeter(8));

        Row fila = tabla.AddRow();
        fila.Shading.Color = FondoSuave;

        Lado(fila.Cells[0], "ORIGEN", r.Source.Name);

        Paragraph flecha = fila.Cells[1].AddParagraph("→");
        flecha.Format.Alignment = ParagraphAlignment.Center;
        flecha.Format.Font.Size = 14;
        flecha.Format.Font.Color = Tenue;

        Lado(fila.Cells[2], "DESTINO", r.Target.Name);
    }

    /// <summary>
    /// Writes a small grey label and, beneath it, the value in bold monospace.
    /// </summary>
    private static void Lado(Cell celda, string etiqueta, string valor)
    {
        Paragraph e = celda.AddParagraph(etiqueta);
        e.Format.Font.Size = 7;
        e.Format.Font.Color = Tenue;

        Paragraph v = celda.AddParagraph(valor);
        v.Format.Font.Size = 12;
        v.Format.Font.Bold = true;
        v.Format.Font.Name = DravonixFontResolver.Mono;
    }

    private static void ResumenEquivalencia(Section seccion, LibraryComparisonResult r)
    {
        Titulo(seccion, "RESUMEN");

        // When the libraries are identical, a green box replaces the counter row and the method
        // returns early, so no counts are shown in that case.
        if (r.AreIdentical)
        {
            Paragraph igual = seccion.AddParagraph();
            igual.Format.Borders.Width = 1;
            igual.Format.Borders.Color = Marca;
            igual.Format.Shading.Color = new Color(0xF2, 0xFB, 0xF6);
            igual.Format.SpaceAfter = Unit.FromMillimeter(5);
            igual.Format.LeftIndent = Unit.FromMillimeter(2);
            igual.AddFormattedText("Las dos bibliotecas son equivalentes.",
                new MigraDocCore.DocumentObjectModel.Font { Size = 11, Bold = true, Color = Marca });
            return;
        }

        Table tabla = seccion.AddTable();
        tabla.Format.SpaceAfter = Unit.FromMillimeter(4);
        // There are seven columns. Even indexes hold counters of 4.2 cm, except the last at 4.1
        // cm, and odd indexes are 0.3 cm gaps. The total is 3 × 4.2 + 4.1 + 3 × 0.3 = 17.6 cm.
        for (int i = 0; i < 7; i++)
            tabla.AddColumn(i % 2 == 0 ? Unit.FromCentimeter(i == 6 ? 4.1 : 4.2) : Unit.FromCentimeter(0.3));

        Row fila = tabla.AddRow();
        fila.Height = Unit.FromMillimeter(14);
        fila.VerticalAlignment = VerticalAlignment.Center;

        // Only cells 0, 2, 4 and 6 get counters. The gap cells stay empty and unshaded.
        Contador(fila.Cells[0], r.DifferentCount, "DIFERENTES", Diferente);
        Contador(fila.Cells[2], r.OnlyInSourceCount, "SOLO EN ORIGEN", SoloOrigen);
        Contador(fila.Cells[4], r.OnlyInTargetCount, "SOLO EN DESTINO", SoloDestino);
        Contador(fila.Cells[6], r.EqualCount, "IGUALES", Marca);
    }

    private static void Contador(Cell celda, int cantidad, string etiqueta, Color color)
    {
        // The whole cell is filled with the status colour, which is why the number and label are
        // white.
        celda.Shading.Color = color;

        Paragraph numero = celda.AddParagraph(cantidad.ToString(CultureInfo.InvariantCulture));
        numero.Format.Alignment = ParagraphAlignment.Center;
        numero.Format.Font.Size = 18;
        numero.Format.Font.Bold = true;
        numero.Format.Font.Color = Colors.White;

        Paragraph txt = celda.AddParagraph(etiqueta);
        txt.Format.Alignment = ParagraphAlignment.Center;
        txt.Format.Font.Size = 7;
        txt.Format.Font.Color = Colors.White;
    }

    private static void ListaObjetos(Section seccion, LibraryComparisonResult r)
    {
        // Rows are sorted by type text, then by name. Both sorts are ordinal, so uppercase letters
        // come before lowercase ones.
        List<ComparisonItem> conCambios = r.Differences
            .OrderBy(i => i.ObjectTypeText, StringComparer.Ordinal)
            .ThenBy(i => i.Name, StringComparer.Ordinal)
            .ToList();

        Titulo(seccion, "OBJETOS CON DIFERENCIAS");

        // The section title is still printed, followed by a grey notice instead of an empty table.
        if (conCambios.Count == 0)
        {
            Vacio(seccion, "No hay objetos con diferencias.");
            return;
        }

        Table tabla = seccion.AddTable();
        tabla.Format.SpaceAfter = Unit.FromMillimeter(4);
        tabla.TopPadding = Unit.FromMillimeter(1);
        tabla.BottomPadding = Unit.FromMillimeter(1);
        tabla.LeftPadding = Unit.FromMillimeter(2);
        tabla.RightPadding = Unit.FromMillimeter(2);
        tabla.AddColumn(Unit.FromCentimeter(4));
        tabla.AddColumn(Unit.FromCentimeter(6.4));
        tabla.AddColumn(Unit.FromCentimeter(4.8));
        // 4 + 6.4 + 4.8 + 2.4 = 17.6 cm.
        tabla.AddColumn(Unit.FromCentimeter(2.4));

        Cabecera(tabla, "Tipo", "Nombre", "Estado", "Difs.");

        foreach (ComparisonItem item in conCambios)
        {
            Row fila = tabla.AddRow();
            // Objects whose status is not one of the three difference states get a white row.
            fila.Shading.Color = FondoDe(item.Status);
            fila.VerticalAlignment = VerticalAlignment.Center;

            Texto(fila.Cells[0], item.ObjectTypeText);
            Texto(fila.Cells[1], item.Name, mono: true);
            Texto(fila.Cells[2], item.StatusText, color: ColorDe(item.Status), negrita: true);
            Texto(fila.Cells[3], item.DifferenceCount.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void Detalle(Section seccion, LibraryComparisonResult r)
    {
        // This block draws from Items, not Differences. It keeps only objects that have property
        // differences and sorts them by name alone, so its order can differ from the list above.
        List<ComparisonItem> conDifs = r.Items
            .Where(i => i.Differences.Count > 0)
            .OrderBy(i => i.Name, StringComparer.Ordinal)
            .ToList();

        // When no object has property differences, the whole block is skipped, including its
        // title.
        if (conDifs.Count == 0) return;

        Titulo(seccion, "DETALLE POR OBJETO");

        foreach (ComparisonItem item in conDifs)
        {
            Paragraph nombre = seccion.AddParagraph();
            nombre.Format.SpaceBefore = Unit.FromMillimeter(3);
            nombre.Format.SpaceAfter = Unit.FromMillimeter(1);
            // KeepWithNext keeps the object heading on the same page as the first part of its
            // table.
            nombre.Format.KeepWithNext = true;
            nombre.AddFormattedText(item.ObjectTypeText + " · " + item.Name,
                new MigraDocCore.DocumentObjectModel.Font { Size = 9, Bold = true, Color = Tinta });

            Table tabla = seccion.AddTable();
            tabla.Format.SpaceAfter = Unit.FromMillimeter(2);
            tabla.TopPadding = Unit.FromMillimeter(1);
            tabla.BottomPadding = Unit.FromMillimeter(1);
            tabla.LeftPadding = Unit.FromMillimeter(2);
            tabla.RightPadding = Unit.FromMillimeter(2);
            tabla.AddColumn(Unit.FromCentimeter(4));
            tabla.AddColumn(Unit.FromCentimeter(4.2));
            tabla.AddColumn(Unit.FromCentimeter(4.7));
            // 4 + 4.2 + 4.7 + 4.7 = 17.6 cm.
            tabla.AddColumn(Unit.FromCentimeter(4.7));

            Cabecera(tabla, "Elemento", "Propiedad", "Origen", "Destino");

            foreach (PropertyDifference dif in item.Differences)
            {
                Row fila = tabla.AddRow();
                fila.Shading.Color = FondoDiferente;
                fila.VerticalAlignment = VerticalAlignment.Center;

                // A null scope or value is shown as an em dash, so the cell is never left blank.
                Texto(fila.Cells[0], dif.Scope ?? "—");
                Texto(fila.Cells[1], dif.Property);
                Texto(fila.Cells[2], dif.SourceValue ?? "—");
                Texto(fila.Cells[3], dif.TargetValue ?? "—");
            }
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static void Cabecera(Table tabla, params string[] titulos)
    {
        Row fila = tabla.AddRow();
        // HeadingFormat makes the row repeat at the top of each page when a table continues onto
        // the next page.
        fila.HeadingFormat = true;
        fila.Shading.Color = Tinta;
        fila.VerticalAlignment = VerticalAlignment.Center;

        // One cell is filled per title, so a table needs at least as many columns as the titles
        // passed. Every caller passes four titles for four columns.
        for (int i = 0; i < titulos.Length; i++)
        {
            Paragraph p = fila.Cells[i].AddParagraph(titulos[i]);
            p.Format.Font.Size = 7.5;
            p.Format.Font.Bold = true;
            p.Format.Font.Color = Colors.White;
        }
    }

    private static void Texto(Cell celda, string valor, bool mono = false,
        Color? color = null, bool negrita = false)
    {
        Paragraph p = celda.AddParagraph(valor);
        p.Format.Font.Size = 7.5;
        p.Format.Font.Bold = negrita;
        // Only the monospace and colour options override the Normal style. Otherwise the font and
        // colour are inherited.
        if (mono) p.Format.Font.Name = DravonixFontResolver.Mono;
        if (color.HasValue) p.Format.Font.Color = color.Value;
    }

    private static void Titulo(Section seccion, string texto)
    {
        Paragraph p = seccion.AddParagraph(texto);
        p.Format.Font.Size = 9;
        p.Format.Font.Bold = true;
        p.Format.SpaceBefore = Unit.FromMillimeter(4);
        p.Format.SpaceAfter = Unit.FromMillimeter(2);
        // KeepWithNext prevents a section title from being left alone at the bottom of a page.
        p.Format.KeepWithNext = true;
    }

    private static void Vacio(Section seccion, string texto)
    {
        Paragraph p = seccion.AddParagraph(texto);
        p.Format.Font.Size = 8;
        p.Format.Font.Color = Tenue;
        p.Format.SpaceAfter = Unit.FromMillimeter(4);
    }

    /// <summary>
    /// Returns the row background for a status, falling back to white for any other status.
    /// </summary>
    private static Color FondoDe(ComparisonStatus estado) => estado switch
    {
        ComparisonStatus.Different => FondoDiferente,
        ComparisonStatus.OnlyInSource => FondoOrigen,
        ComparisonStatus.OnlyInTarget => FondoDestino,
        _ => Colors.White
    };

    /// <summary>
    /// Returns the text colour for a status. Any other status, including equal, falls back to the
    /// green brand colour.
    /// </summary>
    private static Color ColorDe(ComparisonStatus estado) => estado switch
    {
        ComparisonStatus.Different => Diferente,
        ComparisonStatus.OnlyInSource => SoloOrigen,
        ComparisonStatus.OnlyInTarget => SoloDestino,
        _ => Marca
    };
}
