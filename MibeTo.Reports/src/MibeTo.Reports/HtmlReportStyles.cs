namespace MibeTo.Reports;

/// <summary>
/// Hoja de estilos incrustable para los informes HTML.
/// </summary>
internal static class HtmlReportStyles
{
    /// <summary>Conjunto de reglas CSS embebido en el informe.</summary>
    public const string Css = """
        :root {
          --fondo: #ffffff;
          --fondo-alt: #f4f6f9;
          --fondo-panel: #ffffff;
          --texto: #16202e;
          --texto-tenue: #5c6a7d;
          --borde: #d6dde6;
          --acento: #1e6fd9;
          --verde: #0f8a3c;
          --verde-fondo: #e7f6ec;
          --rojo: #c42b1c;
          --rojo-fondo: #fdeceb;
          --ambar: #9a6400;
          --ambar-fondo: #fdf3e0;
          --azul-fondo: #e8f1fd;
          --mono: ui-monospace, "Cascadia Mono", "SF Mono", Consolas, "DejaVu Sans Mono", monospace;
        }

        @media (prefers-color-scheme: dark) {
          :root {
            --fondo: #05080d;
            --fondo-alt: #0d141f;
            --fondo-panel: #121b28;
            --texto: #e6edf5;
            --texto-tenue: #93a3b8;
            --borde: #2e3a4a;
            --acento: #7cc8ff;
            --verde: #22c55e;
            --verde-fondo: #0d2a18;
            --rojo: #f87171;
            --rojo-fondo: #2c1414;
            --ambar: #f5b941;
            --ambar-fondo: #2b2110;
            --azul-fondo: #0f2440;
          }
        }

        * { box-sizing: border-box; }

        body {
          margin: 0;
          padding: 0 0 4rem;
          background: var(--fondo);
          color: var(--texto);
          font-family: "Segoe UI", system-ui, -apple-system, "Helvetica Neue", Arial, sans-serif;
          font-size: 15px;
          line-height: 1.55;
        }

        header.orion {
          background: linear-gradient(135deg, #1a2230 0%, #05080d 100%);
          color: #e6edf5;
          padding: 1.75rem 2rem 1.5rem;
          border-bottom: 3px solid var(--verde, #22c55e);
        }

        header.orion h1 {
          margin: 0 0 .35rem;
          font-size: 1.6rem;
          font-weight: 650;
          letter-spacing: -0.01em;
        }

        header.orion .marca {
          font-family: var(--mono);
          font-size: .8rem;
          color: #22c55e;
          letter-spacing: .08em;
          text-transform: uppercase;
          margin-bottom: .6rem;
        }

        header.orion .meta {
          font-size: .85rem;
          color: #93a3b8;
        }

        main { max-width: 1400px; margin: 0 auto; padding: 0 2rem; }

        section { margin-top: 2.25rem; }

        h2 {
          font-size: 1.15rem;
          font-weight: 650;
          margin: 0 0 .9rem;
          padding-bottom: .45rem;
          border-bottom: 1px solid var(--borde);
        }

        h3 { font-size: 1rem; font-weight: 600; margin: 1.5rem 0 .6rem; }

        .resumen {
          display: grid;
          grid-template-columns: repeat(auto-fit, minmax(160px, 1fr));
          gap: .9rem;
          margin-top: 1.5rem;
        }

        .tarjeta {
          background: var(--fondo-panel);
          border: 1px solid var(--borde);
          border-radius: 10px;
          padding: .9rem 1.1rem;
        }

        .tarjeta .cifra {
          font-size: 1.9rem;
          font-weight: 680;
          line-height: 1.1;
          font-variant-numeric: tabular-nums;
        }

        .tarjeta .etiqueta {
          font-size: .78rem;
          color: var(--texto-tenue);
          text-transform: uppercase;
          letter-spacing: .05em;
          margin-top: .2rem;
        }

        .tarjeta.ok .cifra { color: var(--verde); }
        .tarjeta.dif .cifra { color: var(--ambar); }
        .tarjeta.falta .cifra { color: var(--acento); }
        .tarjeta.sobra .cifra { color: var(--rojo); }

        .tabla-envoltura { overflow-x: auto; border: 1px solid var(--borde); border-radius: 10px; }

        table { width: 100%; border-collapse: collapse; font-size: .88rem; }

        thead th {
          background: var(--fondo-alt);
          text-align: left;
          font-weight: 600;
          padding: .55rem .75rem;
          border-bottom: 1px solid var(--borde);
          white-space: nowrap;
          position: sticky;
          top: 0;
        }

        tbody td {
          padding: .45rem .75rem;
          border-bottom: 1px solid var(--borde);
          vertical-align: top;
        }

        tbody tr:last-child td { border-bottom: none; }
        tbody tr:hover { background: var(--fondo-alt); }

        code, .mono { font-family: var(--mono); font-size: .86em; }

        .estado {
          display: inline-block;
          padding: .1rem .5rem;
          border-radius: 999px;
          font-size: .76rem;
          font-weight: 600;
          white-space: nowrap;
        }

        .estado.igual     { background: var(--verde-fondo); color: var(--verde); }
        .estado.diferente { background: var(--ambar-fondo); color: var(--ambar); }
        .estado.origen    { background: var(--azul-fondo);  color: var(--acento); }
        .estado.destino   { background: var(--rojo-fondo);  color: var(--rojo); }

        .dif-lista { margin: .3rem 0 0; padding-left: 1.1rem; font-size: .84rem; color: var(--texto-tenue); }
        .dif-lista li { margin: .12rem 0; }

        .valor-origen { color: var(--acento); }
        .valor-destino { color: var(--rojo); }

        details { margin: .5rem 0; }
        summary { cursor: pointer; font-weight: 600; padding: .3rem 0; }

        pre {
          background: var(--fondo-alt);
          border: 1px solid var(--borde);
          border-radius: 8px;
          padding: .85rem 1rem;
          overflow-x: auto;
          font-family: var(--mono);
          font-size: .82rem;
          line-height: 1.5;
          margin: .5rem 0;
        }

        .nulo { color: var(--texto-tenue); font-style: italic; }
        .si { color: var(--verde); font-weight: 600; }
        .no { color: var(--texto-tenue); }
        .llave { color: var(--ambar); font-weight: 700; }

        .indice-objetos { columns: 3 220px; column-gap: 2rem; font-size: .88rem; }
        .indice-objetos a { color: var(--acento); text-decoration: none; display: block; padding: .1rem 0; }
        .indice-objetos a:hover { text-decoration: underline; }

        footer.orion {
          margin-top: 3rem;
          padding: 1.25rem 2rem;
          border-top: 1px solid var(--borde);
          font-size: .8rem;
          color: var(--texto-tenue);
          text-align: center;
        }

        .aviso {
          background: var(--ambar-fondo);
          border-left: 3px solid var(--ambar);
          padding: .7rem 1rem;
          border-radius: 0 8px 8px 0;
          margin: 1rem 0;
          font-size: .88rem;
        }

        @media print {
          header.orion { background: #1a2230 !important; -webkit-print-color-adjust: exact; print-color-adjust: exact; }
          .tabla-envoltura { overflow: visible; }
          thead th { position: static; }
        }
        """;
}
