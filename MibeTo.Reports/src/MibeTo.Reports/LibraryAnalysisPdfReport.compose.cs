/*
 * Builds the QuestPDF document for a library analysis from the dashboard, the report options and
 * an optional snapshot comparison, using chart images that WriteAsync has already drawn as PNGs
 * keyed by ChartId. Componer defines two page templates that share the same page setup (Pagina)
 * and footer (Pie): a cover page, and a body page whose single column flows over as many sheets as
 * the content needs. The body adds the summary, one section per chart, the changes and the
 * annexes, each only when its option is on. Shared helpers (Titulo, Encabezado, Celda, Omitidas)
 * give every table the same look and the same row cap. All visible text goes through _opciones.T,
 * and numbers and dates are formatted with _cultura.
 */
using MibeTo.AppAnalysis.Dashboard;
using MibeTo.AppAnalysis.Model;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MibeTo.Reports;

public sealed partial class LibraryAnalysisPdfReport
{
    // ------------------------------------------------------------------
    // 2. COMPOSICIÓN
    // ------------------------------------------------------------------

    private Document Componer(IReadOnlyDictionary<ChartId, byte[]> imagenes) =>
        Document.Create(documento =>
        {
            // The first page template holds only the cover, so the body always starts on a fresh
            // sheet.
            documento.Page(pagina =>
            {
                Pagina(pagina);
                pagina.Content().Element(c => Portada(c));
                // Pie is attached to both templates so the footer and its page counter repeat on
                // every sheet, the cover included.
                pagina.Footer().Element(Pie);
            });

            // This second template's content is one long column that QuestPDF splits across as
            // many physical pages as it needs; every section after the cover flows from here.
            documento.Page(pagina =>
            {
                Pagina(pagina);
                // A chart whose id has no entry in imagenes is still shown, just without an image
                // (see Seccion).
                pagina.Content().Element(c => Cuerpo(c, imagenes));
                pagina.Footer().Element(Pie);
            });
        });

    private void Pagina(PageDescriptor pagina)
    {
        // Any value other than A4 falls back to Letter, so a new ReportPageSize member would print
        // as Letter unless it is handled here.
        pagina.Size(_opciones.PageSize == ReportPageSize.A4 ? PageSizes.A4 : PageSizes.Letter);
        pagina.Margin(1.8f, Unit.Centimetre);
        // This is the default style for all text on the page; the FontSize and FontColor calls
        // further down override only what they set.
        pagina.DefaultTextStyle(t => t.FontFamily(Tipografia).FontSize(9).FontColor("#222222"));
    }

    private void Portada(IContainer contenedor)
    {
        contenedor.Column(columna =>
        {
            // Zero spacing: the vertical gaps on the cover come from each item's own PaddingTop.
            columna.Spacing(0);

            // The fixed 3 cm slot keeps the title at the same height whether the logo is an image
            // or the text fallback.
            columna.Item().Height(3, Unit.Centimetre).AlignLeft().Element(Logotipo);

            columna.Item().PaddingTop(1.5f, Unit.Centimetre).Text(_opciones.T("Inf.Titulo"))
                .FontSize(26).Bold().FontColor("#1B3A5C");

            // Subtitle from Donde: "area · library" when an area is known, otherwise just the
            // library.
            columna.Item().PaddingTop(4).Text(Donde())
                .FontSize(16).FontColor("#45788C");

            columna.Item().PaddingTop(1.2f, Unit.Centimetre).Element(c => c
                .Border(1).BorderColor("#DDDDDD").Padding(14).Column(datos =>
                {
                    datos.Spacing(6);

                    // Shows "User · IBM i Release" when the release is non-empty; otherwise only
                    // the user, or an em dash when the user is null as well.
                    Dato(datos, "Inf.Sistema", _tablero.Snapshot.Release is { Length: > 0 } v
                        ? $"{_tablero.Snapshot.User} · IBM i {v}"
                        : _tablero.Snapshot.User ?? "—");

                    Dato(datos, "Inf.Biblioteca", _tablero.Snapshot.Library);

                    // El área la manda el tablero, no las opciones: si el
                    // informe se generó sobre datos filtrados, lo dice aunque
                    // nadie se acordara de ponerlo en las opciones.
                    if (Area() is { Length: > 0 } area)
                    {
                        Dato(datos, "Inf.Area", area);
                    }

                    // Pattern "f" (full date, short time) comes from the report culture, so the
                    // wording and order follow _cultura and not the machine's settings.
                    Dato(datos, "Inf.FechaFoto", _tablero.Snapshot.AsOf.ToString("f", _cultura));
                    // Unlike the line above, which gives the moment the data was captured, this is
                    // when this PDF was generated.
                    Dato(datos, "Inf.Generado", _opciones.GeneratedAt.ToString("f", _cultura));

                    // Optional lines are left out when null or empty, so the box grows only with
                    // what was actually provided.
                    if (_opciones.UserName is { Length: > 0 } usuario)
                    {
                        Dato(datos, "Inf.GeneradoPor", usuario);
                    }

                    if (_opciones.ProductVersion is { Length: > 0 } version)
                    {
                        Dato(datos, "Inf.Version", $"MibeTo {version}");
                    }
                }));

            // This notice passes the dashboard's own Area and ObjectsOutsideArea as text arguments
            // 0 and 1, so it appears only when the dashboard itself is filtered, not when only
            // AreaName is set.
            if (_tablero.IsFiltered)
            {
                columna.Item().PaddingTop(10).Background("#E8EEF5").Padding(10)
                    .Text(_opciones.T("Inf.FiltradoPorArea", [_tablero.Area, _tablero.ObjectsOutsideArea]))
                    .FontSize(9).FontColor("#1B3A5C");
            }

            // Warns when parts of the analysis were not run. Partes turns each set flag into its
            // translated name, in enum order, joined by ", ".
            if (_tablero.MissingScope != AnalysisScope.None)
            {
                columna.Item().PaddingTop(10).Background("#FFF4E0").Padding(10)
                    .Text(_opciones.T("Inf.NoAnalizado", [Partes(_tablero.MissingScope)]))
                    .FontSize(9).FontColor("#8A5A00");
            }

            columna.Item().PaddingTop(1, Unit.Centimetre).Text(_opciones.T("Inf.NotaFinal"))
                .FontSize(8).Italic().FontColor("#666666");
        });
    }

    private void Logotipo(IContainer contenedor)
    {
        // The image is used only when a path is set and the file exists at build time; a missing
        // file falls back to the text logo instead of stopping generation.
        if (_opciones.LogoPath is { Length: > 0 } logo && File.Exists(logo))
        {
            // FitHeight scales the image to the 3 cm slot set in Portada.
            contenedor.Image(logo).FitHeight();
        }
        else
        {
            contenedor.Column(c =>
            {
                c.Item().Text("MIBETO").FontSize(18).Bold().FontColor("#1B3A5C");
                c.Item().Text("Dravonix Software Consulting").FontSize(10).FontColor("#45788C");
            });
        }
    }

    /// <summary>
    /// Neutral cards take the title colour used throughout the document; every other tone takes the
    /// palette colour, so the PDF matches the screen.
    /// </summary>
    private static string ColorDeTarjeta(DashboardCard tarjeta) =>
        tarjeta.Tone == ChartTone.Neutral ? "#1B3A5C" : AnalysisPalette.ColorOf(tarjeta.Tone);

    /// <summary>
    /// Only the first footnote argument is formatted, as a number in the card's FootnoteUnit; the
    /// rest pass through unchanged. For arguments [1234.5, "x"], the first is converted to double
    /// with the invariant culture and then formatted by AnalysisPalette.Format with _cultura, while
    /// "x" stays as it is. The first argument must therefore be convertible to double.
    /// </summary>
    private object[] PieDeTarjeta(DashboardCard tarjeta) =>
        tarjeta.FootnoteArguments
            .Select((valor, i) => i == 0 && valor is not null
                ? AnalysisPalette.Format(
                    Convert.ToDouble(valor, System.Globalization.CultureInfo.InvariantCulture),
                    tarjeta.FootnoteUnit, _cultura)
                : valor)
            .ToArray();

    /// <summary>Un dato de la ficha de portada: clave, valor.</summary>
    private void Dato(ColumnDescriptor columna, string clave, string valor)
    {
        // The fixed 4.6 cm label column lines up every value in one column, whatever the label
        // length.
        columna.Item().Row(fila =>
        {
            // The key is translated here, so callers pass keys, not finished text.
            fila.ConstantItem(4.6f, Unit.Centimetre).Text(_opciones.T(clave))
                .SemiBold().FontColor("#555555");
            fila.RelativeItem().Text(valor);
        });
    }

    // ------------------------------------------------------------------
    // CUERPO
    // ------------------------------------------------------------------

    private void Cuerpo(IContainer contenedor, IReadOnlyDictionary<ChartId, byte[]> imagenes)
    {
        contenedor.Column(columna =>
        {
            // 18 points between sections.
            columna.Spacing(18);

            if (_opciones.IncludeSummary)
            {
                columna.Item().Element(Resumen);
            }

            if (_opciones.IncludeCharts)
            {
                // Charts follow dashboard order. With IncludeCharts off, DibujarGraficas also
                // returns an empty dictionary, so both checks agree.
                foreach (var grafica in _tablero.Charts)
                {
                    columna.Item().Element(c => Seccion(c, grafica, imagenes));
                }
            }

            // El detalle y los cambios llevan muchas filas: cada uno empieza
            // en página nueva para que no corten a media una sección.
            if (_opciones.IncludeChanges && _cambios is not null)
            {
                // This block is reached only when a comparison was passed to the constructor as
                // well as the option being on; Cambios depends on that for its null-forgiving
                // read.
                columna.Item().PageBreak();
                columna.Item().Element(Cambios);
            }

            if (_opciones.IncludeAnnexes)
            {
                // Annexes also start on a new page, so each long block begins at the top of a
                // sheet even when the changes came first.
                columna.Item().PageBreak();
                columna.Item().Element(Anexos);
            }
        });
    }

    /// <summary>
    /// Tarjetas de resumen y hallazgos: las cifras que abren cada análisis,
    /// con los mismos textos que la pantalla.
    /// </summary>
    private void Resumen(IContainer contenedor)
    {
        contenedor.Column(columna =>
        {
            columna.Spacing(10);
            columna.Item().Element(c => Titulo(c, _opciones.T("Inf.Resumen")));

            // All cards share one row with equal relative widths, so each card gets narrower as
            // the count grows; nothing moves them to a second row.
            columna.Item().Row(fila =>
            {
                fila.Spacing(6);

                foreach (var tarjeta in _tablero.Cards)
                {
                    // Cifra grande, título y porqué en gris debajo: el mismo
                    // orden y los mismos tonos que la pantalla.
                    fila.RelativeItem().Border(1).BorderColor("#E3E3E3").Padding(7).Column(c =>
                    {
                        // Same formatter, unit handling and culture as the chart tables, so a card
                        // figure reads the same as the table below it.
                        c.Item().Text(AnalysisPalette.Format(tarjeta.Value, tarjeta.Unit, _cultura))
                            .FontSize(16).Bold().FontColor(ColorDeTarjeta(tarjeta));
                        c.Item().Text(_opciones.T(tarjeta.TitleKey)).FontSize(7.5f).FontColor("#666666");
                        // The footnote is optional; its arguments are prepared by PieDeTarjeta.
                        if (tarjeta.FootnoteKey is { Length: > 0 } nota)
                        {
                            c.Item().PaddingTop(1).Text(_opciones.T(nota, PieDeTarjeta(tarjeta)))
                                .FontSize(6.5f).FontColor("#8A8A8A");
                        }
                    });
                }
            });

            columna.Item().PaddingTop(6).Text(_opciones.T("Inf.Hallazgos"))
                .FontSize(12).SemiBold().FontColor("#1B3A5C");

            // With no findings, an italic note replaces the list. The return only leaves this
            // column lambda, and nothing follows in it anyway.
            if (_tablero.Findings.Count == 0)
            {
                columna.Item().Text(_opciones.T("Tab.SinHallazgos")).Italic().FontColor("#666666");
                return;
            }

            foreach (var hallazgo in _tablero.Findings)
            {
                columna.Item().Row(fila =>
                {
                    // A 10-point square coloured by severity marks each finding.
                    fila.ConstantItem(10).Height(10).PaddingTop(2)
                        .Background(AnalysisPalette.ColorOf(hallazgo.Severity));

                    fila.RelativeItem().PaddingLeft(8).Column(c =>
                    {
                        c.Item().Text(_opciones.T(hallazgo.MessageKey, hallazgo.Arguments));
                        // The threshold line is added only when the finding carries threshold
                        // text.
                        if (hallazgo.ThresholdText is { Length: > 0 } umbral)
                        {
                            c.Item().Text(_opciones.T("Tab.Umbral", [umbral]))
                                .FontSize(7).FontColor("#888888");
                        }
                    });
                });
            }
        });
    }

    /// <summary>
    /// Título, imagen y la misma nota que se ve en pantalla, seguidos de la
    /// tabla con los valores de la gráfica.
    /// </summary>
    private void Seccion(IContainer contenedor, ChartData grafica, IReadOnlyDictionary<ChartId, byte[]> imagenes)
    {
        contenedor.Column(columna =>
        {
            columna.Spacing(8);

            // ShowEntire keeps the title, image and note together: if they do not fit in the space
            // left on the page, QuestPDF moves the whole block to the next page.
            columna.Item().ShowEntire().Column(bloque =>
            {
                bloque.Spacing(8);
                bloque.Item().Element(c => Titulo(c, _opciones.T(grafica.TitleKey)));

                // Charts without a PNG (the renderer returned null, or charts were not drawn) keep
                // their title and note but have no image.
                if (imagenes.TryGetValue(grafica.Id, out var png))
                {
                    bloque.Item().Image(png).FitWidth();
                }

                // ChartInterpretation.For may yield null; in that case no note is printed.
                if (ChartInterpretation.For(grafica, _tablero, _cultura) is { } nota)
                {
                    bloque.Item().Text(_opciones.T(nota.MessageKey, nota.Arguments))
                        .FontSize(9).FontColor("#444444");
                }
            });

            // An empty chart keeps its title block but gets no table.
            if (grafica.IsEmpty)
            {
                return;
            }

            // Matrix charts get a cross table and return here; the three-column slice table is
            // only for the others.
            if (grafica.Matrix is { } matriz)
            {
                columna.Item().PaddingTop(4).Element(c => TablaDeMatriz(c, matriz));
                return;
            }

            // El mismo número con el que se lee la imagen: mirar una cifra
            // no obliga a ponerse a contar.
            columna.Item().PaddingTop(4).Table(tabla =>
            {
                // Width weights 3:1:1 for the label, the value and the percentage.
                tabla.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(3);
                    c.RelativeColumn(1);
                    c.RelativeColumn(1);
                });

                Encabezado(tabla, [_opciones.T("Inf.Tabla"), "#", "%"]);

                foreach (var dato in grafica.Slices)
                {
                    // Rotulo translates keyed labels and prints raw labels as they are.
                    Celda(tabla, Rotulo(dato), DetailAlignment.Left);
                    Celda(tabla, AnalysisPalette.Format(dato.Value, grafica.Unit, _cultura), DetailAlignment.Right);
                    // One decimal plus " %": a share of 12.345 prints as "12.3 %" in English
                    // cultures and "12,3 %" in Spanish ones.
                    Celda(tabla, grafica.PercentOf(dato).ToString("N1", _cultura) + " %", DetailAlignment.Right);
                }
            });
        });
    }

    private void TablaDeMatriz(IContainer contenedor, ChartMatrix matriz)
    {
        contenedor.Table(tabla =>
        {
            // One label column of weight 3, one column of weight 2 per column label, and a total
            // column of weight 2. Four column labels give six columns weighted 3,2,2,2,2,2.
            tabla.ColumnsDefinition(c =>
            {
                c.RelativeColumn(3);
                for (var i = 0; i < matriz.ColumnLabels.Count; i++)
                {
                    c.RelativeColumn(2);
                }
                c.RelativeColumn(2);
            });

            // The header must have as many cells as there are columns: an empty corner, one per
            // column label, then Total.
            Encabezado(tabla, [string.Empty, .. matriz.ColumnLabels.Select(k => _opciones.T(k.Key)), _opciones.T("Inf.Total")]);

            // Rows and RowLabels share the index. QuestPDF places cells in order, so each row
            // needs exactly one cell per column label for the grid to line up.
            for (var fila = 0; fila < matriz.Rows.Count; fila++)
            {
                Celda(tabla, _opciones.T(matriz.RowLabels[fila].Key), DetailAlignment.Left);

                foreach (var celda in matriz.Rows[fila])
                {
                    // Counts are printed as whole numbers with group separators (N0).
                    Celda(tabla, celda.Value.ToString("N0", _cultura), DetailAlignment.Right);
                }

                // The row total is summed here from the cells, not taken from the chart: cells 3,
                // 0 and 5 give 8.
                Celda(tabla, matriz.Rows[fila].Sum(c => c.Value).ToString("N0", _cultura), DetailAlignment.Right);
            }
        });
    }

    /// <summary>
    /// Los cambios desde el análisis de referencia, clasificados igual
    /// que en el comparador de copias.
    /// </summary>
    private void Cambios(IContainer contenedor)
    {
        contenedor.Column(columna =>
        {
            // Cuerpo adds this section only when _cambios is not null, which is what the ! relies
            // on.
            var comparacion = _cambios!;
            columna.Spacing(8);

            // The title includes the reference snapshot's date in the culture's short date
            // pattern.
            columna.Item().Element(c => Titulo(c,
                _opciones.T("Inf.Cambios", [comparacion.Before.AsOf.ToString("d", _cultura)])));

            // An empty comparison prints only a note; the return skips the table, the omitted-rows
            // note and the footnote.
            if (comparacion.IsEmpty)
            {
                columna.Item().Text(_opciones.T("Inf.SinCambios")).Italic().FontColor("#666666");
                return;
            }

            columna.Item().Table(tabla =>
            {
                // Weights 2,2,2,3,3: the before and after values get the widest columns.
                tabla.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(2);
                    c.RelativeColumn(2);
                    c.RelativeColumn(2);
                    c.RelativeColumn(3);
                    c.RelativeColumn(3);
                });

                Encabezado(tabla,
                [
                    _opciones.T("Cam.Col.Clase"), _opciones.T("Cam.Col.Objeto"),
                    _opciones.T("Cam.Col.Detalle"), _opciones.T("Cam.Col.Antes"),
                    _opciones.T("Cam.Col.Despues")
                ]);

                // Capped at AnnexRows, the same limit the annexes use; Omitidas below reports what
                // was cut.
                foreach (var cambio in comparacion.Changes.Take(_opciones.AnnexRows))
                {
                    Celda(tabla, _opciones.T(ClaveDe(cambio.Kind)), DetailAlignment.Left);
                    Celda(tabla, cambio.Object, DetailAlignment.Left);
                    Celda(tabla, cambio.Detail, DetailAlignment.Left);
                    Celda(tabla, cambio.Before, DetailAlignment.Left);
                    Celda(tabla, cambio.After, DetailAlignment.Left);
                }
            });

            // Uses the full count so the note matches what Take dropped: 250 changes with
            // AnnexRows 200 gives a note of 50.
            Omitidas(columna, comparacion.Changes.Count);

            columna.Item().PaddingTop(6).Text(_opciones.T("Cam.NotaHuella"))
                .FontSize(8).Italic().FontColor("#666666");
        });
    }

    private void Anexos(IContainer contenedor)
    {
        contenedor.Column(columna =>
        {
            columna.Spacing(16);
            columna.Item().Element(c => Titulo(c, _opciones.T("Inf.Anexos")));

            // Only non-empty lists are counted, so annex numbers stay consecutive even when some
            // lists are skipped.
            var indice = 0;
            // Lists come in the enumeration order of Details.Values; empty ones produce no annex
            // at all.
            foreach (var lista in _tablero.Details.Values.Where(l => l.Count > 0))
            {
                indice++;
                // Copied into a per-iteration local so the lambda below captures this annex's
                // number and not the shared counter, whenever it runs.
                var numero = indice;
                columna.Item().Column(seccion =>
                {
                    seccion.Spacing(6);
                    seccion.Item().Text($"{_opciones.T("Inf.Anexo", [numero])} · {_opciones.T(lista.TitleKey)}")
                        .FontSize(12).SemiBold().FontColor("#1B3A5C");

                    seccion.Item().Table(tabla =>
                    {
                        tabla.ColumnsDefinition(c =>
                        {
                            foreach (var col in lista.Columns)
                            {
                                // Right-aligned columns get half the weight of the others.
                                if (col.Alignment == DetailAlignment.Right) c.RelativeColumn(1);
                                else c.RelativeColumn(2);
                            }
                        });

                        // One header cell per column, the same count as ColumnsDefinition above.
                        Encabezado(tabla, [.. lista.Columns.Select(col => _opciones.T(col.TitleKey))]);

                        // Rows are capped at AnnexRows. Each row is read by column position, so a
                        // row must hold at least Columns.Count values.
                        foreach (var fila in lista.Rows.Take(_opciones.AnnexRows))
                        {
                            for (var i = 0; i < lista.Columns.Count; i++)
                            {
                                // Escribir turns each raw value into text, and the column's
                                // alignment is passed through to the cell.
                                Celda(tabla, Escribir(fila[i]), lista.Columns[i].Alignment);
                            }
                        }
                    });

                    // Compares the list's Count with AnnexRows, the same cap applied by Take
                    // above.
                    Omitidas(seccion, lista.Count);
                });
            }

            // Los umbrales que gobiernan la categorización: la misma pieza que
            // en Excel, para que el porqué de cada lámina se lea en el mismo
            // informe y no haya que volver al código.
            columna.Item().PaddingTop(10).Column(c =>
            {
                c.Item().Text(_opciones.T("Inf.Umbrales")).SemiBold().FontColor("#1B3A5C");
                var u = _tablero.Thresholds;
                // All thresholds on one line: the three use-day limits separated by slashes, then
                // the deleted-rows percentage, the minimum deleted rows, the size ranges in MB,
                // and the line ranges.
                c.Item().Text(
                    $"{u.HighUseDays} / {u.FrequentUseDays} / {u.ModerateUseDays} " +
                    $"· {u.DeletedRowsPercent:N0} % · {u.MinimumDeletedRows:N0} " +
                    $"· {string.Join(", ", u.SizeRangesMb)} MB " +
                    $"· {string.Join(", ", u.LineRanges)}")
                    .FontSize(8).FontColor("#666666");
            });
        });
    }

    // ------------------------------------------------------------------
    // PIE
    // ------------------------------------------------------------------

    private void Pie(IContainer contenedor)
    {
        // Left side: library, area and snapshot time; right side: the page counter in a fixed 4 cm
        // slot aligned right.
        contenedor.BorderTop(1).BorderColor("#E3E3E3").PaddingTop(5).Row(fila =>
        {
            // The area is appended only when Area() is non-empty; the time uses the short "g"
            // pattern of _cultura.
            fila.RelativeItem().Text(
                    $"{_tablero.Snapshot.Library}{(Area() is { Length: > 0 } area ? $" · {area}" : string.Empty)}" +
                    $" · {_opciones.T("Inf.FechaFoto")}: {_tablero.Snapshot.AsOf.ToString("g", _cultura)}")
                .FontSize(7).FontColor("#888888");

            fila.ConstantItem(4, Unit.Centimetre).AlignRight().Text(texto =>
            {
                texto.DefaultTextStyle(t => t.FontSize(7).FontColor("#888888"));
                texto.Span(_opciones.T("Inf.PaginaRotulo"));
                texto.Span(" ");
                // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills at layout
                // time, giving "<label> 3 / 12".
                texto.CurrentPageNumber();
                texto.Span(" / ");
                texto.TotalPages();
            });
        });
    }

    // ------------------------------------------------------------------
    // AUXILIARES
    // ------------------------------------------------------------------

    private static void Titulo(IContainer contenedor, string texto) =>
        contenedor.BorderBottom(1).BorderColor("#1B3A5C").PaddingBottom(3).Text(texto)
            .FontSize(14).Bold().FontColor("#1B3A5C");

    private static void Encabezado(TableDescriptor tabla, IReadOnlyList<string> titulos)
    {
        tabla.Header(encabezado =>
        {
            // Each title becomes one header cell. QuestPDF fills cells left to right, so the list
            // length must equal the number of columns defined.
            foreach (var titulo in titulos)
            {
                encabezado.Cell().Background("#F0F3F7").Padding(4)
                    .Text(titulo).SemiBold().FontSize(8).FontColor("#1B3A5C");
            }
        });
    }

    /// <summary>
    /// Una celda, sin filas rayadas: con cientos de líneas la cebra
    /// emborrona más que ayuda, así que solo una línea fina por debajo.
    /// </summary>
    private static void Celda(TableDescriptor tabla, string texto, DetailAlignment alineacion)
    {
        // Shared base: a thin bottom border and padding; alignment and text are added below.
        var celda = tabla.Cell().BorderBottom(1).BorderColor("#EEEEEE").Padding(3);

        if (alineacion == DetailAlignment.Right)
        {
            // A null text prints as an empty cell, both here and in the left-aligned branch.
            celda.AlignRight().Text(texto ?? string.Empty).FontSize(8);
        }
        else
        {
            celda.Text(texto ?? string.Empty).FontSize(8);
        }
    }

    /// <summary>
    /// Cuántas filas hay sin contar: un informe que recorta en silencio es
    /// peor que uno largo.
    /// </summary>
    private void Omitidas(ColumnDescriptor columna, int total)
    {
        // No note when everything fits. With AnnexRows 200, a total of 200 prints nothing and 201
        // reports 1 omitted row.
        if (total <= _opciones.AnnexRows)
        {
            return;
        }

        columna.Item().Text(_opciones.T("Inf.FilasOmitidas", [total - _opciones.AnnexRows]))
            .FontSize(7).Italic().FontColor("#888888");
    }

    /// <summary>Rótulo resuelto: los que llevan clave se traducen.</summary>
    private string Rotulo(ChartSlice dato) =>
        dato.LabelKey is { } clave ? _opciones.T(clave.Key, dato.LabelArguments) : dato.Label;

    /// <summary>
    /// The dashboard's area takes priority. When it is null or empty, the options' AreaName is used
    /// instead, which may itself be empty, so callers check Length &gt; 0.
    /// </summary>
    private string Area() =>
        _tablero.Area is { Length: > 0 } area ? area : _opciones.AreaName;

    /// <summary>Sobre qué se hizo el informe: área (si la hay) y biblioteca.</summary>
    private string Donde() =>
        Area() is { Length: > 0 } area ? $"{area} · {_tablero.Snapshot.Library}" : _tablero.Snapshot.Library;

    /// <summary>Celda del detalle: nunca se imprime null.</summary>
    private string Escribir(object? valor) => valor switch
    {
        null => string.Empty,
        TextKey clave => _opciones.T(clave.Key),
        DateTime fecha => fecha.ToString("g", _cultura),
        bool logico => _opciones.T(logico ? "Comun.Si" : "Comun.No"),
        double real => real.ToString("N1", _cultura),
        long grande => grande.ToString("N0", _cultura),
        int entero => entero.ToString("N0", _cultura),
        _ => valor.ToString() ?? string.Empty
    };

    /// <summary>Partes que faltan, en el mismo orden y con el mismo texto que en pantalla.</summary>
    private string Partes(AnalysisScope faltan) =>
        string.Join(", ", Enum.GetValues<AnalysisScope>()
            .Where(p => p is not AnalysisScope.None and not AnalysisScope.All and not (AnalysisScope)0b11111)
            .Where(p => faltan.HasFlag(p))
            .Select(p => _opciones.T($"Ana.Parte.{SufijoDeParte(p)}")));

    /// <summary>Sufijo en español con el que <c>Textos</c> guarda cada parte del análisis.</summary>
    private static string SufijoDeParte(AnalysisScope parte) => parte switch
    {
        AnalysisScope.Inventory => "Inventario",
        AnalysisScope.Files => "Archivos",
        AnalysisScope.Members => "Miembros",
        AnalysisScope.References => "Referencias",
        AnalysisScope.Relations => "Relaciones",
        AnalysisScope.Source => "Fuentes",
        AnalysisScope.EmbeddedSql => "Sql",
        _ => parte.ToString()
    };

    /// <summary>Clave de traducción de la clase de cambio, como en el comparador.</summary>
    private static string ClaveDe(ChangeKind clase) => clase switch
    {
        ChangeKind.Added => "Cam.Clase.Nuevo",
        ChangeKind.Removed => "Cam.Clase.Desaparecido",
        ChangeKind.Rebuilt => "Cam.Clase.Recompilado",
        ChangeKind.SourceChanged => "Cam.Clase.Fuente",
        ChangeKind.FormatChanged => "Cam.Clase.Huella",
        ChangeKind.FieldChanged => "Cam.Clase.Campo",
        ChangeKind.JournalChanged => "Cam.Clase.Diario",
        _ => "Cam.Clase.Atributos"
    };
}
