/*
 * Turns a PhysicalFileComparisonResult into a PDF, either written to a path or returned as bytes.
 * Both entry points call Build, which sets page and style defaults, then fills the repeating
 * header and footer and appends the body blocks in a fixed order: source/target banner, summary
 * counters, format level ID, file attributes, access path keys, differing fields and a severity
 * legend. Small helpers create tables, header rows and styled cells. They share the static
 * palette, and FondoDe, ColorDe and Nombre map each DifferenceSeverity to a row background, text
 * colour and label.
 */
using System.Globalization;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using MibeTo.Compare;

namespace MibeTo.Reports;

/// <summary>
/// Produce el PDF de la comparación de un archivo físico: la portada con los dos
/// archivos, el identificador de formato de registro, los atributos del archivo,
/// las llaves y, sobre todo, los campos que difieren comparados lado a lado.
/// </summary>
public sealed class PhysicalFileComparisonPdfReport
{
    public void Save(PhysicalFileComparisonResult result, string path)
    {
        // Both checks run before any rendering. The path check rejects null, empty and
        // whitespace-only strings alike.
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // A new document model and renderer are built on every call, so nothing carries over
        // between saves. unicode: true makes the renderer embed text as Unicode, which the
        // accented Spanish labels and the ↔, ≠ and — signs need.
        PdfDocumentRenderer renderer = new(unicode: true) { Document = Build(result) };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(path);
    }

    /// <summary>
    /// Same pipeline as Save, but the PDF is kept in memory and returned as a byte array, with no
    /// file written.
    /// </summary>
    public byte[] Render(PhysicalFileComparisonResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        PdfDocumentRenderer renderer = new(unicode: true) { Document = Build(result) };
        renderer.RenderDocument();

        using MemoryStream stream = new();
        // The second argument false keeps the MemoryStream open after saving, so ToArray can copy
        // the finished bytes before the using declaration disposes it.
        renderer.PdfDocument.Save(stream, false);
        return stream.ToArray();
    }

    // ── Documento ───────────────────────────────────────────────────────────

    private static readonly MigraDocCore.DocumentObjectModel.Color Tinta = new(22, 32, 46);
    /// <summary>
    /// Secondary text colour, used for labels, the header date line, the footer, hints and the
    /// fallback severity colour in ColorDe.
    /// </summary>
    private static readonly MigraDocCore.DocumentObjectModel.Color Tenue = new(83, 98, 122);
    private static readonly MigraDocCore.DocumentObjectModel.Color Borde = new(201, 211, 224);
    /// <summary>
    /// Accent used for the header rule, for "identical" and "level ID matches" boxes and for the
    /// "=" sign when keys have no differences.
    /// </summary>
    private static readonly MigraDocCore.DocumentObjectModel.Color Marca = new(30, 158, 87);
    /// <summary>
    /// The three strong severity colours below (Critico, Aviso, Informativo) are used for summary
    /// counter tiles and for severity text in the difference tables.
    /// </summary>
    private static readonly MigraDocCore.DocumentObjectModel.Color Critico = new(179, 38, 30);
    private static readonly MigraDocCore.DocumentObjectModel.Color Aviso = new(138, 90, 0);
    private static readonly MigraDocCore.DocumentObjectModel.Color Informativo = new(23, 85, 143);
    /// <summary>
    /// The pale Fondo* backgrounds shade whole difference rows through FondoDe, so the severity
    /// colour runs across the row without hiding the text.
    /// </summary>
    private static readonly MigraDocCore.DocumentObjectModel.Color FondoCritico = new(255, 245, 244);
    private static readonly MigraDocCore.DocumentObjectModel.Color FondoAviso = new(255, 251, 240);
    private static readonly MigraDocCore.DocumentObjectModel.Color FondoInformativo = new(243, 247, 252);
    private static readonly MigraDocCore.DocumentObjectModel.Color FondoSuave = new(242, 245, 249);

    private static MigraDocCore.DocumentObjectModel.Document Build(PhysicalFileComparisonResult r)
    {
        // Called on every Build and ahead of any paragraph being created, before the font names
        // set below are used.
        DravonixFontResolver.Register();

        MigraDocCore.DocumentObjectModel.Document document = new()
        {
            Info =
            {
                Title = "Comparación de " + r.SourceQualified + " y " + r.TargetQualified,
                Author = "MibeTo",
                Subject = "Comparación de archivo físico",
            },
        };

        // Changing the built-in Normal style sets the default font for every paragraph the helpers
        // add. Texto, for example, only overrides the colour when one is passed.
        MigraDocCore.DocumentObjectModel.Style style = document.Styles["Normal"];
        style.Font.Name = "Arial";
        style.Font.Size = 9;
        style.Font.Color = Tinta;

        Section section = document.AddSection();
        // A4 is 21 cm wide, so the 1.7 cm side margins leave 17.6 cm of text width. Every table's
        // column widths add up to that, e.g. 11.0 + 6.6 in the header.
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = Unit.FromCentimeter(2.9);
        section.PageSetup.BottomMargin = Unit.FromCentimeter(1.6);
        section.PageSetup.LeftMargin = Unit.FromCentimeter(1.7);
        section.PageSetup.RightMargin = Unit.FromCentimeter(1.7);

        // Header and footer go into the section's primary header and footer, which repeat on each
        // page. The calls after them append body content, so their order is the order the blocks
        // appear in the PDF.
        Encabezado(section, r);
        Pie(section);
        Portada(section, r);
        Resumen(section, r);
        NivelFormato(section, r);
        Atributos(section, r);
        Llaves(section, r);
        Campos(section, r);
        Leyenda(section);

        return document;
    }

    private static void Encabezado(Section seccion, PhysicalFileComparisonResult r)
    {
        Table tabla = seccion.Headers.Primary.AddTable();
        tabla.AddColumn(Unit.FromCentimeter(11.0));
        tabla.AddColumn(Unit.FromCentimeter(6.6));

        // A single row: product title on the left, and on the right the comparison time, system
        // and user.
        Row fila = tabla.AddRow();
        fila.VerticalAlignment = VerticalAlignment.Center;

        Paragraph titulo = fila.Cells[0].AddParagraph();
        titulo.AddFormattedText("MIBETO", new Font { Size = 11, Bold = true, Color = Tinta });
        titulo.AddLineBreak();
        titulo.AddFormattedText("Comparación de archivo físico", new Font { Size = 8, Color = Tenue });

        Paragraph fecha = fila.Cells[1].AddParagraph();
        fecha.Format.Alignment = ParagraphAlignment.Right;
        fecha.AddFormattedText(
            r.ComparedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
            new Font { Size = 8, Color = Tenue });
        fecha.AddLineBreak();
        fecha.AddFormattedText(r.SystemName + " · " + r.UserName, new Font { Size = 8, Color = Tenue });

        // An empty paragraph whose bottom border draws the accent rule under the header table;
        // SpaceAfter keeps body text clear of the rule.
        Paragraph filete = seccion.Headers.Primary.AddParagraph();
        filete.Format.Borders.Bottom = new Border { Width = Unit.FromPoint(1.5), Color = Marca };
        filete.Format.SpaceAfter = Unit.FromMillimeter(4);
    }

    private static void Pie(Section seccion)
    {
        Table tabla = seccion.Footers.Primary.AddTable();
        tabla.AddColumn(Unit.FromCentimeter(12.0));
        tabla.AddColumn(Unit.FromCentimeter(5.6));

        Row fila = tabla.AddRow();
        Paragraph marca = fila.Cells[0].AddParagraph("MibeTo · Dravonix Software Consulting");
        marca.Format.Font.Size = 7;
        marca.Format.Font.Color = Tenue;

        // The page fields are filled in at render time, producing text such as "Página 2 de 5".
        Paragraph pagina = fila.Cells[1].AddParagraph();
        pagina.Format.Alignment = ParagraphAlignment.Right;
        pagina.Format.Font.Size = 7;
        pagina.Format.Font.Color = Tenue;
        pagina.AddText("Página ");
        pagina.AddPageField();
        pagina.AddText(" de ");
        pagina.AddNumPagesField();
    }

    private static void Portada(Section seccion, PhysicalFileComparisonResult r)
    {
        // Three columns, 8.0 + 1.6 + 8.0 = 17.6 cm: source name, an arrow, target name.
        Table tabla = NuevaTabla(seccion, FondoSuave);
        tabla.AddColumn(Unit.FromCentimeter(8.0));
        tabla.AddColumn(Unit.FromCentimeter(1.6));
        tabla.AddColumn(Unit.FromCentimeter(8.0));

        Row fila = tabla.AddRow();
        fila.Shading.Color = FondoSuave;

        Celda(fila.Cells[0], "ORIGEN", r.SourceQualified);

        Paragraph centro = fila.Cells[1].AddParagraph("↔");
        centro.Format.Alignment = ParagraphAlignment.Center;
        centro.Format.Font.Size = 14;
        centro.Format.Font.Color = Tenue;

        Celda(fila.Cells[2], "DESTINO", r.TargetQualified);
    }

    private static void Resumen(Section seccion, PhysicalFileComparisonResult r)
    {
        Titulo(seccion, "RESUMEN");

        // When the files are identical, a single green box replaces the three counters and the
        // method returns early, so no counts are printed.
        if (r.AreIdentical)
        {
            Paragraph sin = seccion.AddParagraph();
            sin.Format.Borders.Width = 1;
            sin.Format.Borders.Color = Marca;
            sin.Format.Shading.Color = new MigraDocCore.DocumentObjectModel.Color(242, 251, 246);
            sin.Format.SpaceAfter = Unit.FromMillimeter(5);
            sin.Format.LeftIndent = Unit.FromMillimeter(2);
            sin.AddFormattedText("Los dos archivos son idénticos.", new Font { Size = 11, Bold = true, Color = Marca });
            return;
        }

        // Columns 1 and 3 are 0.3 cm spacers left unshaded, so the three 5.6 cm tiles appear
        // separate: 3 × 5.6 + 2 × 0.3 = 17.4 cm.
        Table tabla = NuevaTabla(seccion, MigraDocCore.DocumentObjectModel.Color.Empty);
        tabla.AddColumn(Unit.FromCentimeter(5.6));
        tabla.AddColumn(Unit.FromCentimeter(0.3));
        tabla.AddColumn(Unit.FromCentimeter(5.6));
        tabla.AddColumn(Unit.FromCentimeter(0.3));
        tabla.AddColumn(Unit.FromCentimeter(5.6));

        Row fila = tabla.AddRow();
        fila.Height = Unit.FromMillimeter(14);
        fila.VerticalAlignment = VerticalAlignment.Center;

        Contador(fila.Cells[0], r.CriticalCount, "CRÍTICAS", Critico);
        Contador(fila.Cells[2], r.WarningCount, "ADVERTENCIAS", Aviso);
        Contador(fila.Cells[4], r.InfoCount, "INFORMATIVAS", Informativo);
    }

    /// <summary>
    /// Fills one summary tile: the whole cell takes the severity colour, with the count in large
    /// white digits above a small white label.
    /// </summary>
    private static void Contador(Cell celda, int cantidad, string etiqueta, MigraDocCore.DocumentObjectModel.Color color)
    {
        celda.Shading.Color = color;

        // The invariant culture keeps the count as plain digits, e.g. 12 is written "12" under any
        // culture.
        Paragraph numero = celda.AddParagraph(cantidad.ToString(CultureInfo.InvariantCulture));
        numero.Format.Alignment = ParagraphAlignment.Center;
        numero.Format.Font.Size = 18;
        numero.Format.Font.Bold = true;
        numero.Format.Font.Color = MigraDocCore.DocumentObjectModel.Colors.White;

        Paragraph rotulo = celda.AddParagraph(etiqueta);
        rotulo.Format.Alignment = ParagraphAlignment.Center;
        rotulo.Format.Font.Size = 7;
        rotulo.Format.Font.Color = MigraDocCore.DocumentObjectModel.Colors.White;
    }

    /// <summary>
    /// This box is always printed, even when the files are identical. LevelIdMatches alone picks
    /// the green or red border, shading, text colour and explanatory sentence.
    /// </summary>
    private static void NivelFormato(Section seccion, PhysicalFileComparisonResult r)
    {
        bool igual = r.LevelIdMatches;
        MigraDocCore.DocumentObjectModel.Color color = igual ? Marca : Critico;

        Paragraph p = seccion.AddParagraph();
        p.Format.Borders.Width = 0.75;
        p.Format.Borders.Color = color;
        p.Format.Shading.Color = igual ? new MigraDocCore.DocumentObjectModel.Color(242, 251, 246) : FondoCritico;
        p.Format.SpaceBefore = Unit.FromMillimeter(4);
        p.Format.SpaceAfter = Unit.FromMillimeter(4);
        p.Format.LeftIndent = Unit.FromMillimeter(2);

        p.AddFormattedText("IDENTIFICADOR DE NIVEL DE FORMATO", new Font { Size = 7, Color = Tenue });
        p.AddLineBreak();
        // Shown upper-cased in a monospaced font; the same colour as the border signals match or
        // mismatch.
        p.AddFormattedText(r.LevelIdText.ToUpperInvariant(), new Font { Size = 10, Bold = true, Color = color, Name = "Consolas" });
        p.AddLineBreak();
        p.AddFormattedText(
            igual ? "El formato de registro coincide. La vía de acceso y los atributos del objeto no forman parte del Level ID y se comparan aparte."
                  : "Los programas compilados contra el formato del origen fallarán al abrir el archivo del destino (CPF4131).",
            new Font { Size = 7.5, Color = Tenue });
    }

    private static void Atributos(Section seccion, PhysicalFileComparisonResult r)
    {
        // Attribute entries whose Severity is the enum's default (zero) value are left out, so
        // only classified differences reach the table or stop the "coinciden" message.
        List<FileDifference> lista = r.FileDifferences.Where(d => d.Severity != default).ToList();

        Titulo(seccion, "ATRIBUTOS DEL ARCHIVO");

        if (lista.Count == 0)
        {
            Vacio(seccion, "Los atributos del archivo coinciden.");
            return;
        }

        Table tabla = TablaDiferencias(seccion);
        foreach (FileDifference d in lista)
        {
            FilaDiferencia(tabla, d.Property, d.SourceText, d.TargetText, d.Severity);
        }
    }

    /// <summary>
    /// The key comparison is always shown side by side. The difference table follows only when
    /// KeyDifferences has entries, and every entry is listed with no severity filter.
    /// </summary>
    private static void Llaves(Section seccion, PhysicalFileComparisonResult r)
    {
        Titulo(seccion, "VÍA DE ACCESO");

        Table tabla = NuevaTabla(seccion, MigraDocCore.DocumentObjectModel.Color.Empty);
        tabla.Borders.Width = 0.75;
        tabla.Borders.Color = Borde;
        tabla.AddColumn(Unit.FromCentimeter(8.0));
        tabla.AddColumn(Unit.FromCentimeter(1.6));
        tabla.AddColumn(Unit.FromCentimeter(8.0));

        Row fila = tabla.AddRow();

        Lado(fila.Cells[0], "ORIGEN", r.SourceKeyFields);

        // The sign depends only on whether KeyDifferences is empty, not on comparing the two key
        // lists shown beside it.
        Paragraph igual = fila.Cells[1].AddParagraph(r.KeyDifferences.Count == 0 ? "=" : "≠");
        igual.Format.Alignment = ParagraphAlignment.Center;
        igual.Format.Font.Size = 13;
        igual.Format.Font.Bold = true;
        igual.Format.Font.Color = r.KeyDifferences.Count == 0 ? Marca : Critico;

        Lado(fila.Cells[2], "DESTINO", r.TargetKeyFields);

        if (r.KeyDifferences.Count > 0)
        {
            Table diferencias = TablaDiferencias(seccion);
            foreach (FileDifference d in r.KeyDifferences)
            {
                FilaDiferencia(diferencias, d.Property, d.SourceText, d.TargetText, d.Severity);
            }
        }
    }

    private static void Lado(Cell celda, string etiqueta, List<string> llaves)
    {
        Paragraph e = celda.AddParagraph(etiqueta);
        e.Format.Font.Size = 7;
        e.Format.Font.Color = Tenue;

        // An empty list prints "Sin llave". Otherwise key names are joined in list order, e.g.
        // ["CLIENTE", "FECHA"] becomes "CLIENTE, FECHA".
        Paragraph v = celda.AddParagraph(llaves.Count == 0 ? "Sin llave" : string.Join(", ", llaves));
        v.Format.Font.Size = 10;
        v.Format.Font.Name = "Consolas";
    }

    private static void Campos(Section seccion, PhysicalFileComparisonResult r)
    {
        // Only differing fields are kept. They are sorted by the numeric severity value in
        // descending order, then by name with ordinal comparison, so for equal severity "A" (code
        // 65) comes before "b" (code 98).
        List<FieldComparison> campos = r.Fields
            .Where(f => f.IsDifferent)
            .OrderByDescending(f => f.Severity)
            .ThenBy(f => f.Name, StringComparer.Ordinal)
            .ToList();

        Titulo(seccion, "CAMPOS CON DIFERENCIAS");

        if (campos.Count == 0)
        {
            Vacio(seccion, "Todos los campos coinciden.");
            return;
        }

        Paragraph ayuda = seccion.AddParagraph("Emparejados por nombre. El número pequeño es la posición ordinal dentro del registro.");
        ayuda.Format.Font.Size = 7.5;
        ayuda.Format.Font.Color = Tenue;
        ayuda.Format.SpaceAfter = Unit.FromMillimeter(2);

        // Column widths 3.2 + 3.4 + 3.4 + 5.4 + 2.2 = 17.6 cm. The five headings passed to
        // Cabecera must match these five columns.
        Table tabla = NuevaTabla(seccion, MigraDocCore.DocumentObjectModel.Color.Empty);
        tabla.AddColumn(Unit.FromCentimeter(3.2));
        tabla.AddColumn(Unit.FromCentimeter(3.4));
        tabla.AddColumn(Unit.FromCentimeter(3.4));
        tabla.AddColumn(Unit.FromCentimeter(5.4));
        tabla.AddColumn(Unit.FromCentimeter(2.2));
        Cabecera(tabla, "Campo", "Origen", "Destino", "Qué cambia", "Gravedad");

        foreach (FieldComparison f in campos)
        {
            Row fila = tabla.AddRow();
            // The row background comes from FondoDe and the last cell's text colour from ColorDe,
            // so both follow the same severity. The label text comes from the result's
            // SeverityText, not from Nombre.
            fila.Shading.Color = FondoDe(f.Severity);
            fila.VerticalAlignment = VerticalAlignment.Center;

            Texto(fila.Cells[0], f.Name, mono: true);
            // Each side shows its own ordinal and definition. A side with no definition prints a
            // red "—" through Definicion.
            Definicion(fila.Cells[1], f.SourceOrdinal, f.SourceDefinition);
            Definicion(fila.Cells[2], f.TargetOrdinal, f.TargetDefinition);
            Texto(fila.Cells[3], f.DifferenceSummary);
            Texto(fila.Cells[4], f.SeverityText, color: ColorDe(f.Severity), negrita: true);
        }
    }

    /// <summary>
    /// A fixed legend placed last. It does not depend on the result and is printed even when the
    /// files are identical.
    /// </summary>
    private static void Leyenda(Section seccion)
    {
        Table tabla = NuevaTabla(seccion, FondoSuave);
        tabla.AddColumn(Unit.FromCentimeter(17.6));

        Row fila = tabla.AddRow();
        fila.Shading.Color = FondoSuave;

        Paragraph titulo = fila.Cells[0].AddParagraph("CÓMO SE CLASIFICAN");
        titulo.Format.Font.Size = 7.5;
        titulo.Format.Font.Bold = true;

        // All three lines are added to the same cell, stacking under the title as separate
        // paragraphs.
        Linea(fila.Cells[0], "Crítica", Critico, " — campo que falta, tipo, longitud, decimales, llave o Level ID distintos. Rompe la compilación o los datos.");
        Linea(fila.Cells[0], "Advertencia", Aviso, " — orden de campos, nulos, CCSID, valor por defecto. Puede cambiar el comportamiento.");
        Linea(fila.Cells[0], "Informativa", Informativo, " — TEXT, COLHDG, texto del objeto. No afecta a nada que se ejecute.");
    }

    // ── Construcción del PDF ────────────────────────────────────────────────

    private static Table NuevaTabla(Section seccion, MigraDocCore.DocumentObjectModel.Color fondo)
    {
        // Every body table gets the same padding and 4 mm of space after it. Passing Color.Empty
        // means "no shading", so the table keeps no background of its own.
        Table tabla = seccion.AddTable();
        tabla.Format.SpaceAfter = Unit.FromMillimeter(4);
        tabla.TopPadding = Unit.FromMillimeter(1.5);
        tabla.BottomPadding = Unit.FromMillimeter(1.5);
        tabla.LeftPadding = Unit.FromMillimeter(2);
        tabla.RightPadding = Unit.FromMillimeter(2);
        if (fondo != MigraDocCore.DocumentObjectModel.Color.Empty)
        {
            tabla.Shading.Color = fondo;
        }

        return tabla;
    }

    private static Table TablaDiferencias(Section seccion)
    {
        // Shared layout for attribute and key differences: 5.6 + 4.9 + 4.9 + 2.2 = 17.6 cm, with
        // four headings to match.
        Table tabla = NuevaTabla(seccion, MigraDocCore.DocumentObjectModel.Color.Empty);
        tabla.AddColumn(Unit.FromCentimeter(5.6));
        tabla.AddColumn(Unit.FromCentimeter(4.9));
        tabla.AddColumn(Unit.FromCentimeter(4.9));
        tabla.AddColumn(Unit.FromCentimeter(2.2));
        Cabecera(tabla, "Propiedad", "Origen", "Destino", "Gravedad");
        return tabla;
    }

    /// <summary>
    /// Columns must be added before this call, because a new row only has cells for the columns
    /// that already exist. Passing more titles than columns would index a cell that does not exist.
    /// </summary>
    private static void Cabecera(Table tabla, params string[] titulos)
    {
        Row fila = tabla.AddRow();
        // HeadingFormat repeats this row at the top of each page when the table breaks across
        // pages.
        fila.HeadingFormat = true;
        fila.Shading.Color = Tinta;
        fila.VerticalAlignment = VerticalAlignment.Center;

        for (int i = 0; i < titulos.Length; i++)
        {
            Paragraph p = fila.Cells[i].AddParagraph(titulos[i]);
            p.Format.Font.Size = 7.5;
            p.Format.Font.Bold = true;
            p.Format.Font.Color = MigraDocCore.DocumentObjectModel.Colors.White;
        }
    }

    /// <summary>
    /// One difference row. Its background, severity text colour and label all come from the three
    /// severity switches, so an unknown severity falls back to white, the secondary colour and "—".
    /// </summary>
    private static void FilaDiferencia(Table tabla, string propiedad, string origen, string destino, DifferenceSeverity gravedad)
    {
        Row fila = tabla.AddRow();
        fila.Shading.Color = FondoDe(gravedad);
        fila.VerticalAlignment = VerticalAlignment.Center;

        Texto(fila.Cells[0], propiedad);
        Texto(fila.Cells[1], origen);
        Texto(fila.Cells[2], destino);
        Texto(fila.Cells[3], Nombre(gravedad), color: ColorDe(gravedad), negrita: true);
    }

    /// <summary>
    /// Writes one side of a field definition. When an ordinal is present, it is printed in a
    /// smaller muted font before the definition, e.g. ordinal 3 with "CHAR(10)" reads "3 CHAR(10)".
    /// </summary>
    internal static void Definicion(Cell celda, int? ordinal, string? definicion)
    {
        Paragraph p = celda.AddParagraph();
        p.Format.Font.Size = 7.5;

        if (ordinal is int n)
        {
            p.AddFormattedText(n.ToString(CultureInfo.InvariantCulture) + " ", new Font { Size = 6.5, Color = Tenue });
        }

        // A null definition is printed as "—" in the critical colour.
        p.AddFormattedText(definicion ?? "—", new Font
        {
            Size = 7.5,
            Name = "Consolas",
            Color = definicion is null ? Critico : Tinta,
        });
    }

    /// <summary>
    /// Label above a large bold monospaced value, used for the ORIGEN and DESTINO names on the
    /// banner.
    /// </summary>
    private static void Celda(Cell celda, string etiqueta, string valor)
    {
        Paragraph e = celda.AddParagraph(etiqueta);
        e.Format.Font.Size = 7;
        e.Format.Font.Color = Tenue;

        Paragraph v = celda.AddParagraph(valor);
        v.Format.Font.Size = 12;
        v.Format.Font.Bold = true;
        v.Format.Font.Name = "Consolas";
    }

    private static void Texto(Cell celda, string valor, bool mono = false, MigraDocCore.DocumentObjectModel.Color? color = null, bool negrita = false)
    {
        // Bold is always set explicitly, so the default false clears any inherited bold. With no
        // colour given, the paragraph keeps the Normal style colour.
        Paragraph p = celda.AddParagraph(valor);
        p.Format.Font.Size = 7.5;
        p.Format.Font.Bold = negrita;

        if (mono)
        {
            p.Format.Font.Name = "Consolas";
        }

        if (color is MigraDocCore.DocumentObjectModel.Color c)
        {
            p.Format.Font.Color = c;
        }
    }

    private static void Linea(Cell celda, string etiqueta, MigraDocCore.DocumentObjectModel.Color color, string resto)
    {
        Paragraph p = celda.AddParagraph();
        p.Format.Font.Size = 7;
        p.AddFormattedText(etiqueta, new Font { Size = 7, Bold = true, Color = color });
        p.AddText(resto);
    }

    private static void Titulo(Section seccion, string texto)
    {
        // KeepWithNext keeps a section title on the same page as the paragraph or table that
        // follows it.
        Paragraph p = seccion.AddParagraph(texto);
        p.Format.Font.Size = 9;
        p.Format.Font.Bold = true;
        p.Format.SpaceBefore = Unit.FromMillimeter(4);
        p.Format.SpaceAfter = Unit.FromMillimeter(2);
        p.Format.KeepWithNext = true;
    }

    /// <summary>
    /// Muted one-line message used where a section has nothing to list.
    /// </summary>
    private static void Vacio(Section seccion, string texto)
    {
        Paragraph p = seccion.AddParagraph(texto);
        p.Format.Font.Size = 8;
        p.Format.Font.Color = Tenue;
        p.Format.SpaceAfter = Unit.FromMillimeter(4);
    }

    /// <summary>
    /// Each of the three severity switches maps the same three members, and any other value takes
    /// the final arm. That includes a default value that is not one of them.
    /// </summary>
    private static MigraDocCore.DocumentObjectModel.Color FondoDe(DifferenceSeverity gravedad) => gravedad switch
    {
        DifferenceSeverity.Critical => FondoCritico,
        DifferenceSeverity.Warning => FondoAviso,
        DifferenceSeverity.Info => FondoInformativo,
        _ => MigraDocCore.DocumentObjectModel.Colors.White,
    };

    private static MigraDocCore.DocumentObjectModel.Color ColorDe(DifferenceSeverity gravedad) => gravedad switch
    {
        DifferenceSeverity.Critical => Critico,
        DifferenceSeverity.Warning => Aviso,
        DifferenceSeverity.Info => Informativo,
        _ => Tenue,
    };

    private static string Nombre(DifferenceSeverity gravedad) => gravedad switch
    {
        DifferenceSeverity.Critical => "Crítica",
        DifferenceSeverity.Warning => "Advertencia",
        DifferenceSeverity.Info => "Informativa",
        _ => "—",
    };
}
