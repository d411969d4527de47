using System.Globalization;

namespace MibeTo.Core.Presentation;

/// <summary>
/// Una paleta completa de Orion Studio: los colores que usan la rejilla de datos, el editor,
/// los mensajes y la barra lateral, agrupados y con su contraste comprobado.
///
/// <para>Es un registro inmutable: quienes pintan la ventana reciben <em>una</em> paleta y
/// pintan con ella, sin conocer los temas.</para>
/// </summary>
public sealed record OrionTheme
{
    /// <summary>
    /// Los colores siguen la recomendación WCAG para un texto corriente: 4,5 veces sobre el
    /// fondo. Se comprueba en <see cref="ContrastProblems"/>.
    /// </summary>
    public const double MinimumTextContrast = 4.5;

    /// <summary>El mínimo para el texto secundario (etiquetas, SQL puesto al lado), que WCAG acepta algo menor.</summary>
    public const double MinimumSecondaryContrast = 3.0;

    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }

    /// <summary>¿Paleta oscura? lo dice para que la capa de interfaz pida los estilos base que correspondan.</summary>
    public required bool IsDark { get; init; }

    // --- Superficies ---

    /// <summary>Fondo general de las ventanas.</summary>
    public required OrionColor Background { get; init; }

    /// <summary>Fondo alterno: las filas pares de una tabla, por ejemplo.</summary>
    public required OrionColor BackgroundAlt { get; init; }

    /// <summary>Paneles y tarjetas, el escalón por encima del fondo.</summary>
    public required OrionColor Panel { get; init; }

    /// <summary>Bordes y separadores.</summary>
    public required OrionColor Border { get; init; }

    // --- Texto ---

    public required OrionColor Text { get; init; }

    /// <summary>Texto secundario: etiquetas, pies de página, datos de referencia.</summary>
    public required OrionColor TextMuted { get; init; }

    // --- Los colores de estado de los datos, que todas las ventanas comparten ---

    /// <summary>Activo, grabado, preparado, al día.</summary>
    public required OrionColor Green { get; init; }

    /// <summary>Sustantivos de los mensajes: nombres de objetos, cursores, rutinas.</summary>
    public required OrionColor Blue { get; init; }

    /// <summary>Pendiente, borrador, sin grabar, compilando, avisos.</summary>
    public required OrionColor Amber { get; init; }

    /// <summary>Avería, borrado, error, línea huérfana.</summary>
    public required OrionColor Red { get; init; }

    // --- La barra lateral ---

    public required OrionColor Sidebar { get; init; }
    public required OrionColor SidebarText { get; init; }

    /// <summary>
    /// A theme shows its display name wherever it is turned into text, for example in a list of
    /// choices.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Lo que no se cumple del contraste, como textos listos para mostrar en un aviso. Vacía
    /// cuando el tema está en regla.
    /// </summary>
    public IReadOnlyList<string> ContrastProblems()
    {
        var problemas = new List<string>();

        // El texto y cada uno de los acentos, sobre los tres fondos.
        (string Id, OrionColor Color)[] fondos =
        [
            ("fondo", Background), ("fondo alterno", BackgroundAlt), ("panel", Panel),
        ];

        // Each colour is checked against all three surfaces, because any of them can sit behind
        // text. Six colours give up to eighteen messages from this helper.
        void Exigir(string textoNombre, OrionColor texto, double minimo)
        {
            foreach (var (id, fondo) in fondos)
            {
                var contraste = texto.ContrastWith(fondo);
                if (contraste < minimo)
                {
                    // The invariant culture keeps the decimal point fixed, giving 4.21:1 rather
                    // than 4,21:1 under a Spanish culture. The Id prefix keeps messages apart when
                    // lists from several themes are combined.
                    problemas.Add(string.Create(CultureInfo.InvariantCulture,
                        $"{Id}: «{textoNombre}» sobre «{id}» da {contraste:F2}:1, por debajo del mínimo {minimo:F1}:1"));
                }
            }
        }

        Exigir("texto", Text, MinimumTextContrast);
        // Muted text is held to the lower 3.0:1 minimum. The other five colours need 4.5:1.
        Exigir("texto tenue", TextMuted, MinimumSecondaryContrast);
        Exigir("verde", Green, MinimumTextContrast);
        Exigir("azul", Blue, MinimumTextContrast);
        Exigir("ámbar", Amber, MinimumTextContrast);
        Exigir("rojo", Red, MinimumTextContrast);

        // Y la barra lateral se pinta sobre su propio fondo, no sobre los demás.
        var lateral = SidebarText.ContrastWith(Sidebar);
        // Sidebar text is measured only against Sidebar, never against the three main surfaces.
        if (lateral < MinimumTextContrast)
        {
            problemas.Add(string.Create(CultureInfo.InvariantCulture,
                $"{Id}: «texto de la barra lateral» sobre «barra lateral» da {lateral:F2}:1, por debajo del mínimo {MinimumTextContrast:F1}:1"));
        }

        // Los bordes no llevan texto, pero tienen que verse: si se funden, el panel deja de
        // partir del fondo y la pantalla se vuelve una masa sin estructura.
        var borde = Border.ContrastWith(Panel);
        // The border is measured only against Panel. Anything below 1.3:1 is reported, and no text
        // minimum applies to it.
        if (borde < 1.3)
        {
            problemas.Add(string.Create(CultureInfo.InvariantCulture,
                $"{Id}: el borde no se distingue del panel ({borde:F2}:1)"));
        }
        // An empty list means every check passed.
        return problemas;
    }
}
