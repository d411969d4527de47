using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using MibeTo.Compare.DataComparison;

namespace MibeTo.Reports;

/// <summary>Informe PDF de una comparación de <b>datos</b> de un archivo físico.</summary>
/// <remarks>
/// <para>
/// Se maqueta con MigraDoc + PDFsharp y la tipografía que registra<br/>
/// <see cref="DravonixFontResolver"/>.<br/>
/// </para>
/// <para>
/// <b>Quién lo ve.</b> El que encarga la comparación. Es el documento que<br/>
/// acredita un traspaso <i>con resultado certificado</i>: dice de qué archivo y<br/>
/// miembro se trata, mediante qué llave, con qué modo y con qué filtro, y<br/>
/// recoge los registros que no casan campo por campo. Por eso muestra los<br/>
/// valores <b>a cada lado</b> —el ORIGEN y el DESTINO del viaje—, no un<br/>
/// «antes y después» abstracto: en el traspaso el «antes» es lo que ha viajado y<br/>
/// el «después» lo que había.
/// </para>
/// <para>
/// <b>Cuántas filas lleva.</b> Las diferencias completas pueden contarse por<br/>
/// centenares de miles y un PDF no es para eso, así que solo se vuelcan las que<br/>
/// recibe —que son hasta el tope configurado—, y el documento <b>lo avisa</b> en<br/>
/// cada bloque: un informe que oculta registros sin decirlo deja de ser fiable,<br/>
/// y en una comparación de datos «fiable» es justo la cuestión.<br/>
/// </para>
/// </remarks>
public sealed class DataComparisonPdfReport
{
    // ─── Guardado ─────────────────────────────────────────────────

    /// <summary>Genera el PDF y lo escribe en <paramref name="path"/>.</summary>
    /// <param name="result">Resultado a documentar.</param>
    /// <param name="path">Ruta de salida del PDF.</param>
    /// <param name="rows">
    /// Filas a volcar —las que el comparador ha conservado, acotadas por el tope<br/>
    /// configurado—. <see langword="null"/> vuelca la muestra que ya trae<br/>
    /// <paramref name="result"/>.
    /// </param>
    public void Save(
        DataComparisonResult   result,
        string                 path,
        IReadOnlyList<DataDifferenceRow>? rows = null)
    {
        ArgumentNullException.ThrowIfNull (result);
        ArgumentException   .ThrowIfNullOrWhiteSpace (path);

        // unicode: true makes PDFsharp embed text as Unicode, so accented Spanish labels and the
        // arrow in the cover render correctly.
        var renderer = new PdfDocumentRenderer (unicode: true)
        {
            Document = Build (result, rows ?? result.Sample)
        };

        // The layout has to be rendered before PdfDocument holds any pages, so RenderDocument must
        // precede Save.
        renderer.RenderDocument();
        renderer.PdfDocument.Save (path);
    }

    /// <summary>Nombre de informe propuesto para este análisis.</summary>
    public static string SuggestedName(DataComparisonResult result)
    {
        ArgumentNullException.ThrowIfNull (result);
        // This passes the name straight through from the result. It only adds the null check.
        return result.SuggestedReportName;
    }

    // ─── Construcción ─────────────────────────────────────────────

    // Paleta del informe: tinta oscura, acento verde.
    private static readonly Color Tinta         = new (22, 32, 46);
    private static readonly Color Tenue         = new (83, 98, 122);
    private static readonly Color Marca         = new (30, 158, 87);
    /// <summary>
    /// SoloOrigen and SoloDestino serve both as counter backgrounds in the summary and as the
    /// source and target text colors in the detail, so a change here recolors both.
    /// </summary>
    private static readonly Color Diferente     = new (138, 90, 0);
    private static readonly Color SoloOrigen    = new (23, 85, 143);
    private static readonly Color SoloDestino   = new (179, 38, 30);
    private static readonly Color FondoDiferente= new (255, 251, 240);
    private static readonly Color FondoOrigen   = new (243, 247, 252);
    private static readonly Color FondoDestino  = new (255, 245, 244);
    private static readonly Color FondoSuave    = new (242, 245, 249);

    private static Document Build(
        DataComparisonResult                   r,
        IReadOnlyList<DataDifferenceRow>       filas)
    {
        // The font resolver is registered before the document exists, so any layout step finds the
        // fonts already in place.
        DravonixFontResolver.Register();

        var document = new Document
        {
            Info =
            {
                Title   = $"Datos de {r.Request.FileName}: {r.Request.SourceLibrary} y {r.Request.TargetLibrary}",
                Author  = "MibeTo",
                Subject = "Comparación de datos de un archivo físico"
            }
        };

        var normal = document.Styles["Normal"]!;
        normal.Font.Name  = "Arial";
        normal.Font.Size  = 9;
        normal.Font.Color = Tinta;

        var section = document.AddSection();
        // A4 is 21 cm wide, and with 1.7 cm margins on each side that leaves 17.6 cm. Every table
        // in this report adds its column widths up to that figure, so a change to a margin has to
        // be matched in all of them.
        section.PageSetup.PageFormat    = PageFormat.A4;
        // The 2.9 cm top margin leaves room for the two-line header table and the rule beneath it,
        // which sit inside that margin on every page.
        section.PageSetup.TopMargin     = Unit.FromCentimeter(2.9);
        section.PageSetup.BottomMargin  = Unit.FromCentimeter(1.6);
        section.PageSetup.LeftMargin    = Unit.FromCentimeter(1.7);
        section.PageSetup.RightMargin   = Unit.FromCentimeter(1.7);

        // Header and footer go into the section's repeating areas. Every later call appends to the
        // body, so the order of these calls is the order of the pages.
        Encabezado         (section, r);
        Pie                (section);
        Portada            (section, r);
        Parametros         (section, r);
        Resumen            (section, r);
        PorCampo           (section, r);
        Tiempos            (section, r);
        Avisos             (section, r);
        Detalle (section, r, filas);

        return document;
    }

    // ─── Encabezado y pie ─────────────────────────────────────────

    private static void Encabezado(Section section, DataComparisonResult r)
    {
        var head = section.Headers.Primary.AddTable();
        // 11 + 6.6 = 17.6 cm, the full usable width.
        head.AddColumn (Unit.FromCentimeter (11));
        head.AddColumn (Unit.FromCentimeter (6.6));
        var fila = head.AddRow();
        fila.VerticalAlignment = VerticalAlignment.Center;

        var marca = fila.Cells[0].AddParagraph();
        marca.AddFormattedText ("MIBETO",
            new Font { Size = 11, Bold = true, Color = Tinta });
        marca.AddLineBreak();
        marca.AddFormattedText ("Comparación de datos de archivo físico",
            new Font { Size = 8, Color = Tenue });

        var fecha = fila.Cells[1].AddParagraph();
        fecha.Format.Alignment = ParagraphAlignment.Right;
        // ToLocalTime shows the comparison time in the machine's zone, not in the zone it was
        // stored in.
        fecha.AddFormattedText (r.ComparedAt.ToLocalTime().ToString ("dd/MM/yyyy HH:mm"),
            new Font { Size = 8, Color = Tenue });
        fecha.AddLineBreak();
        // Blank system or user names are dropped before joining, so no separator is left dangling.
        // When both are blank, the line is empty.
        fecha.AddFormattedText (string.Join (" · ", new[] { r.SystemName, r.UserName }
            .Where (s => !string.IsNullOrWhiteSpace (s))),
            new Font { Size = 8, Color = Tenue });

        // Filete bajo la cabecera.
        var filete = section.Headers.Primary.AddParagraph();
        filete.Format.Borders.Bottom = new Border { Width = 1.5, Color = Marca };
        filete.Format.SpaceAfter     = Unit.FromMillimeter (4);
    }

    private static void Pie(Section section)
    {
        var foot = section.Footers.Primary.AddTable();
        // 12 + 5.6 = 17.6 cm, matching the header.
        foot.AddColumn (Unit.FromCentimeter (12));
        foot.AddColumn (Unit.FromCentimeter (5.6));
        var fila = foot.AddRow();

        var izq = fila.Cells[0].AddParagraph
            ("MibeTo · Dravonix Software Consulting");
        izq.Format.Font.Size  = 7;
        izq.Format.Font.Color = Tenue;

        var der = fila.Cells[1].AddParagraph();
        der.Format.Alignment         = ParagraphAlignment.Right;
        der.Format.Font.Size         = 7;
        der.Format.Font.Color        = Tenue;
        der.AddText ("Página ");
        // The page and page-count fields are filled in at render time, giving text like "Página 3
        // de 12".
        der.AddPageField();
        der.AddText (" de ");
        der.AddNumPagesField();
    }

    // ─── Portada ──────────────────────────────────────────────────

    /// <summary>El cruce, en grande, que es en lo primero en que reparan.</summary>
    private static void Portada(Section section, DataComparisonResult r)
    {
        var cruce = section.AddTable();
        cruce.Format.SpaceAfter    = Unit.FromMillimeter (4);
        cruce.TopPadding           = Unit.FromMillimeter (1.5);
        cruce.BottomPadding        = Unit.FromMillimeter (1.5);
        cruce.LeftPadding          = Unit.FromMillimeter (2);
        cruce.RightPadding         = Unit.FromMillimeter (2);
        cruce.Shading.Color        = FondoSuave;

        // 8 + 1.6 + 8 = 17.6 cm. The two sides get equal width so the qualified names line up
        // either side of the arrow.
        cruce.AddColumn (Unit.FromCentimeter (8));
        cruce.AddColumn (Unit.FromCentimeter (1.6));
        cruce.AddColumn (Unit.FromCentimeter (8));

        var fila = cruce.AddRow();
        fila.Shading.Color = FondoSuave;

        Lado(fila.Cells[0], "ORIGEN", r.Request.SourceQualified);

        var flecha = fila.Cells[1].AddParagraph ("→");
        flecha.Format.Alignment      = ParagraphAlignment.Center;
        flecha.Format.Font.Size      = 14;
        flecha.Format.Font.Color     = Tenue;

        Lado(fila.Cells[2], "DESTINO", r.Request.TargetQualified);

        static void Lado(Cell celda, string etiqueta, string valor)
        {
            var e = celda.AddParagraph (etiqueta);
            e.Format.Font.Size  = 7;
            e.Format.Font.Color = Tenue;

            var v = celda.AddParagraph (valor);
            v.Format.Font.Size = 12;
            v.Format.Font.Bold = true;
            v.Format.Font.Name = "Consolas";
        }
    }

    // ─── Parámetros ───────────────────────────────────────────────

    /// <summary>
    /// Con qué se ha comparado. Conviene escribirlo junto al resultado: una<br/>
    /// comparación por llave natural y otra por posición justifican conclusiones<br/>
    /// distintas sobre los mismos archivos, y un informe que omite esto deja la<br/>
    /// acreditación coja justo en el dato que la ampara.
    /// </summary>
    private static void Parametros(Section section, DataComparisonResult r)
    {
        Titulo (section, "CON QUÉ SE COMPARÓ");

        var tabla = section.AddTable();
        tabla.Format.SpaceAfter = Unit.FromMillimeter (4);
        tabla.TopPadding        = Unit.FromMillimeter (0.8);
        tabla.BottomPadding     = Unit.FromMillimeter (0.8);
        tabla.LeftPadding       = Unit.FromMillimeter (2);
        tabla.RightPadding      = Unit.FromMillimeter (2);

        tabla.AddColumn (Unit.FromCentimeter (4.2));
        tabla.AddColumn (Unit.FromCentimeter (13.4));

        Dato (tabla, "Archivo",              r.Request.FileName);
        Dato (tabla, "Miembro",              r.Request.Member);
        Dato (tabla, "Llave usada",          r.KeyText);
        Dato (tabla, "Modo de comparación",  r.ModeText);
        // A null filter is shown as "ninguno", so the row is never left blank.
        Dato (tabla, "Filtro aplicado",      r.Request.WhereFilter ?? "ninguno");
        Dato (tabla, "Espacios finales",     r.Request.IgnoreTrailingBlanks
            ? "ignorados" : "comparados");
        // An empty field list shows a dash rather than an empty cell.
        Dato (tabla, "Campos comparados",    r.ComparedFields.Count == 0
            ? "—" : string.Join (", ", r.ComparedFields));

        // The excluded-fields row only appears when something was left out.
        if (r.ExcludedFields.Count > 0)
        {
            Dato (tabla, "Campos NO comparados",
                string.Join (" · ", r.ExcludedFields
                    .Select (c => c.Field + " (" + c.FullText + ")")));
        }

        void Dato(Table tabla, string etiqueta, string valor)
        {
            var fila = tabla.AddRow();
            var e = fila.Cells[0].AddParagraph (etiqueta);
            e.Format.Font.Size  = 8;
            e.Format.Font.Color = Tenue;

            var v = fila.Cells[1].AddParagraph (valor);
            v.Format.Font.Size = 8;
            v.Format.Font.Name = "Consolas";
        }
    }

    // ─── Resumen ──────────────────────────────────────────────────

    /// <summary>
    /// Los seis contadores, a la vista. Si los datos son iguales se dice antes,<br/>
    /// en un recuadro aparte.
    /// </summary>
    private static void Resumen(Section section, DataComparisonResult r)
    {
        Titulo (section, "RESUMEN");

        // The "identical" stamp is printed in addition to the counter table, never instead of it.
        if (r.AreIdentical)
        {
            var sello = section.AddParagraph();
            sello.Format.Borders.Width    = 1;
            sello.Format.Borders.Color    = Marca;
            sello.Format.Shading.Color    = new Color (242, 251, 246);
            sello.Format.SpaceAfter       = Unit.FromMillimeter (5);
            sello.Format.LeftIndent       = Unit.FromMillimeter (2);
            sello.AddFormattedText ("Los datos de los dos archivos son iguales.",
                new Font { Size = 11, Bold = true, Color = Marca });
        }

        var cuadro = section.AddTable();
        cuadro.Format.SpaceAfter = Unit.FromMillimeter (4);
        // Six columns of 2.93 cm come to 17.58 cm, just inside the 17.6 cm usable width.
        for (var i = 0; i < 6; i++)
        {
            cuadro.AddColumn (Unit.FromCentimeter (2.93));
        }

        var col = cuadro.AddRow();
        col.Height             = Unit.FromMillimeter (14);
        col.VerticalAlignment  = VerticalAlignment.Center;

        Contador(col.Cells[0], r.SourceRecords,    "EN EL ORIGEN",   FondoSuave,
                 Tinta);
        Contador(col.Cells[1], r.TargetRecords,    "EN EL DESTINO",  FondoSuave,
                 Tinta);
        Contador(col.Cells[2], r.EqualCount,       "IGUALES",        Marca,
                 Colors.White);
        Contador(col.Cells[3], r.DifferentCount,   "DIFERENTES",     Diferente,
                 Colors.White);
        Contador(col.Cells[4], r.OnlyInSourceCount,"SOLO EN ORIGEN", SoloOrigen,
                 Colors.White);
        Contador(col.Cells[5], r.OnlyInTargetCount,"SOLO EN DESTINO",SoloDestino,
                 Colors.White);

        static void Contador(
            Cell celda, long cantidad, string etiqueta,
            Color fondo, Color texto)
        {
            celda.Shading.Color   = fondo;
            var cifra             = celda.AddParagraph (
                DataComparisonResult.Formatear (cantidad));
            cifra.Format.Alignment  = ParagraphAlignment.Center;
            cifra.Format.Font.Size  = 15;
            cifra.Format.Font.Bold  = true;
            cifra.Format.Font.Color = texto;

            var nombre             = celda.AddParagraph (etiqueta);
            nombre.Format.Alignment  = ParagraphAlignment.Center;
            nombre.Format.Font.Size  = 6.5;
            nombre.Format.Font.Color = texto;
        }
    }

    // ─── Por campo ────────────────────────────────────────────────

    /// <summary>
    /// En qué campos están las diferencias. Es la respuesta a «¿qué distingue un<br/>
    /// registro de otro?» sin leer un solo detalle, y sobre todo es la forma de<br/>
    /// localizar el <b>error sistemático</b>: si un campo aparece divergente en<br/>
    /// la casi totalidad de los registros, no es un registro traspapelado, es una<br/>
    /// mala alineación de campos, y eso se ve en esta tabla al instante.
    /// </summary>
    private static void PorCampo(Section section, DataComparisonResult r)
    {
        // Without per-field data the whole section is left out, title included.
        if (r.ByField.Count == 0)
        {
            return;
        }

        Titulo (section, "EN QUÉ CAMPOS ESTÁN LAS DIFERENCIAS");

        var tabla = section.AddTable();
        tabla.Format.SpaceAfter    = Unit.FromMillimeter (4);
        tabla.TopPadding           = Unit.FromMillimeter (1);
        tabla.BottomPadding        = Unit.FromMillimeter (1);
        tabla.LeftPadding          = Unit.FromMillimeter (2);
        tabla.RightPadding         = Unit.FromMillimeter (2);

        tabla.AddColumn (Unit.FromCentimeter (5));
        tabla.AddColumn (Unit.FromCentimeter (4));
        tabla.AddColumn (Unit.FromCentimeter (8.6));

        Cabecera (tabla, "Campo", "Registros", "Sobre el total de diferentes");

        // Sorted by count, descending, so a field that diverges in nearly every record, the
        // systematic-misalignment case, lands at the top.
        foreach (var campo in r.ByField.OrderByDescending (c => c.Count))
        {
            var fila = tabla.AddRow();
            fila.Shading.Color      = FondoDiferente;
            fila.VerticalAlignment  = VerticalAlignment.Center;

            Texto (fila.Cells[0], campo.Field, mono: true);
            Texto (fila.Cells[1], campo.CountText, color: Diferente, negrita: true);

            // This guard keeps a zero counter from reaching the division, where double arithmetic
            // would print infinity or NaN rather than throw. Example: a field differing in 950 of
            // 1,000 differing records shows 95.0 % (the separator follows the current culture).
            var sobre = r.DifferentCount == 0
                ? "—"
                : (campo.Count * 100.0 / r.DifferentCount).ToString ("N1")
                  + " %";
            Texto (fila.Cells[2], sobre);
        }
    }

    // ─── Tiempos ──────────────────────────────────────────────────

    private static void Tiempos(Section section, DataComparisonResult r)
    {
        // Without stage timings the section is left out, title included.
        if (r.Stages.Count == 0)
        {
            return;
        }

        Titulo (section, "TIEMPO DE CADA ETAPA");

        var tabla = section.AddTable();
        tabla.Format.SpaceAfter = Unit.FromMillimeter (4);
        tabla.TopPadding        = Unit.FromMillimeter (0.8);
        tabla.BottomPadding     = Unit.FromMillimeter (0.8);
        tabla.LeftPadding       = Unit.FromMillimeter (2);
        tabla.RightPadding      = Unit.FromMillimeter (2);

        tabla.AddColumn (Unit.FromCentimeter (10));
        tabla.AddColumn (Unit.FromCentimeter (7.6));

        foreach (var etapa in r.Stages)
        {
            var fila = tabla.AddRow();
            Texto (fila.Cells[0], etapa.Name);
            Texto (fila.Cells[1], etapa.ElapsedText, mono: true);
        }

        var total = tabla.AddRow();
        total.Shading.Color = FondoSuave;
        Texto (total.Cells[0], "TOTAL", negrita: true);
        // The total row builds a throwaway StageTiming with an empty name only to reuse its
        // ElapsedText, so the total is formatted exactly like the stage rows above it.
        Texto (total.Cells[1], new StageTiming ("", r.TotalElapsed).ElapsedText,
            mono: true, negrita: true);
    }

    // ─── Avisos ───────────────────────────────────────────────────

    private static void Avisos(Section section, DataComparisonResult r)
    {
        if (r.Warnings.Count == 0)
        {
            return;
        }

        Titulo (section, "AVISOS");

        foreach (var aviso in r.Warnings)
        {
            var parrafo = section.AddParagraph();
            parrafo.Format.SpaceAfter = Unit.FromMillimeter (1.5);
            parrafo.Format.LeftIndent = Unit.FromMillimeter (3);
            parrafo.AddFormattedText ("• ",
                new Font { Size = 8, Color = Diferente, Bold = true });
            parrafo.AddFormattedText (aviso, new Font { Size = 8, Color = Tinta });
        }

        // An empty paragraph only adds space between the last warning and the next section.
        section.AddParagraph().Format.SpaceAfter = Unit.FromMillimeter (2);
    }

    // ─── Detalle ──────────────────────────────────────────────────

    /// <summary>
    /// Los registros que no casan, partidos por tipo: llave, campo y los dos<br/>
    /// lados. Siempre los dos lados, también en las filas que existen solo en<br/>
    /// uno de ellos, donde el otro aparece vacío en vez de no aparecer: así el<br/>
    /// bloque se lee igual para todos los tipos.
    /// </summary>
    private static void Detalle(
        Section                          section,
        DataComparisonResult             r,
        IReadOnlyList<DataDifferenceRow> filas)
    {
        // Each block gets its total from the result counters, not from the rows passed in. That
        // keeps the truncation check in Bloque honest when only a sample was received.
        Bloque (section, "DETALLE — REGISTROS DIFERENTES",
            filas.Where (f => f.Kind == DataDifferenceKind.Different).ToList(),
            total: r.DifferentCount,
            tope:  r.Request.MaxPdfDifferences,
            fondo: FondoDiferente,
            cabeceras: new[] { "Llave del registro", "Campo", "Valor en el ORIGEN",
                               "Valor en el DESTINO" });

        Bloque (section, "DETALLE — SOLO EN EL ORIGEN",
            filas.Where (f => f.Kind == DataDifferenceKind.OnlyInSource).ToList(),
            total: r.OnlyInSourceCount,
            tope:  r.Request.MaxPdfDifferences,
            fondo: FondoOrigen,
            cabeceras: new[] { "Llave del registro", "Campo", "Valor en el ORIGEN",
                               "" });

        Bloque (section, "DETALLE — SOLO EN EL DESTINO",
            filas.Where (f => f.Kind == DataDifferenceKind.OnlyInTarget).ToList(),
            total: r.OnlyInTargetCount,
            tope:  r.Request.MaxPdfDifferences,
            fondo: FondoDestino,
            cabeceras: new[] { "Llave del registro", "Campo", "",
                               "Valor en el DESTINO" });
    }

    /// <summary>
    /// Un bloque del detalle. Empieza siempre con título y dice cuántos registros<br/>
    /// son y cuántos se muestran: cuando el tope entra, el lector tiene que saber<br/>
    /// que no está viendo todo, y dónde está el resto (en el CSV).
    /// </summary>
    private static void Bloque(
        Section                          section,
        string                           titulo,
        IReadOnlyList<DataDifferenceRow> filas,
        long                             total,
        int                              tope,
        Color                            fondo,
        string[]                         cabeceras)
    {
        if (total == 0)
        {
            // Sin registros de este tipo no hay bloque que imprimir: una sección
            // vacía sería ruido y pregunta qué hace ahí.
            return;
        }

        Titulo (section, titulo);

        // The notice compares the rows received against the result's full counter, not against the
        // cap. With 500 rows and 12,340 records of the kind it reads "Se muestran 500 de 12.340".
        // When every record arrived, no notice is printed.
        if (filas.Count < total)
        {
            var aviso = section.AddParagraph();
            aviso.Format.SpaceAfter = Unit.FromMillimeter (2);
            aviso.AddFormattedText (
                $"Se muestran {DataComparisonResult.Formatear (filas.Count)} de "
                + $"{DataComparisonResult.Formatear (total)} " +
                 "(tope configurado: "
                + $"{DataComparisonResult.Formatear (tope)}). "
                + "El detalle completo está en la exportación a CSV.",
                new Font { Size = 8, Italic = true, Color = Diferente });
        }

        var tabla = section.AddTable();
        tabla.Format.SpaceAfter = Unit.FromMillimeter (4);
        tabla.TopPadding        = Unit.FromMillimeter (0.8);
        tabla.BottomPadding     = Unit.FromMillimeter (0.8);
        tabla.LeftPadding       = Unit.FromMillimeter (2);
        tabla.RightPadding      = Unit.FromMillimeter (2);

        // 5.6 + 3 + 4.5 + 4.5 = 17.6 cm. Both value columns are the same width so source and
        // target sit side by side on equal terms.
        tabla.AddColumn (Unit.FromCentimeter (5.6));
        tabla.AddColumn (Unit.FromCentimeter (3));
        tabla.AddColumn (Unit.FromCentimeter (4.5));
        tabla.AddColumn (Unit.FromCentimeter (4.5));

        // The header array goes in as is. It must hold no more entries than the table's four
        // columns, because Cabecera indexes cells by position.
        Cabecera (tabla, cabeceras);

        foreach (var fila in filas)
        {
            var primera = true;
            // Each record expands into one table line per field cell. A record whose Flatten
            // yields nothing adds no line at all, and so its key never appears.
            foreach (var celda in fila.Flatten())
            {
                var linea = tabla.AddRow();
                linea.Shading.Color     = fondo;
                linea.VerticalAlignment = VerticalAlignment.Center;

                // La llave solo en la primera línea de cada registro: repetirla
                // en las siguientes emborronaría que son de un mismo registro.
                Texto (linea.Cells[0], primera ? fila.KeyText : string.Empty,
                    mono: true);
                Texto (linea.Cells[1], celda.FieldName, mono: true);
                Texto (linea.Cells[2], celda.SourceText, mono: true,
                    color: SoloOrigen);
                Texto (linea.Cells[3], celda.TargetText, mono: true,
                    color: SoloDestino);

                primera = false;
            }
        }
    }

    /// <summary>Fila de cabecera de una tabla.</summary>
    private static void Cabecera(Table tabla, params string[] titulos)
    {
        var fila = tabla.AddRow();
        // HeadingFormat repeats this row at the top of every page the table spills onto.
        fila.HeadingFormat      = true;
        fila.Shading.Color      = Tinta;
        fila.VerticalAlignment  = VerticalAlignment.Center;

        // Cells are taken by position, so more titles than columns throws.
        for (var i = 0; i < titulos.Length; i++)
        {
            var p = fila.Cells[i].AddParagraph (titulos[i]);
            p.Format.Font.Size  = 7.5;
            p.Format.Font.Bold  = true;
            p.Format.Font.Color = Colors.White;
        }
    }

    /// <summary>
    /// Una celda de datos. <paramref name="color"/> distingue el lado del viaje<br/>
    /// en el detalle (el ORIGEN en azul, el DESTINO en rojo): dos valores casi<br/>
    /// iguales en dos columnas contiguas se confunden si no lo son.
    /// </summary>
    private static void Texto(
        Cell   celda,
        string valor,
        bool   mono       = false,
        Color? color      = null,
        bool   negrita    = false)
    {
        var parrafo = celda.AddParagraph (valor);
        parrafo.Format.Font.Size = 7.5;
        // Bold is always set explicitly, so a normal cell never inherits bold from elsewhere.
        parrafo.Format.Font.Bold = negrita;

        if (mono)
        {
            parrafo.Format.Font.Name = "Consolas";
        }
        // Without a color the text keeps the Normal style's Tinta.
        if (color is { } c)
        {
            parrafo.Format.Font.Color = c;
        }
    }

    /// <summary>Título de sección.</summary>
    private static void Titulo(Section section, string texto)
    {
        var parrafo = section.AddParagraph (texto);
        parrafo.Format.Font.Size   = 9;
        parrafo.Format.Font.Bold   = true;
        parrafo.Format.SpaceBefore = Unit.FromMillimeter (4);
        parrafo.Format.SpaceAfter  = Unit.FromMillimeter (2);
        // KeepWithNext stops a title from ending a page on its own, apart from the table or
        // paragraph it introduces.
        parrafo.Format.KeepWithNext = true;
    }
}
