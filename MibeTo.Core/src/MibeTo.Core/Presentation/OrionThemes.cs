namespace MibeTo.Core.Presentation;

/// <summary>
/// Las paletas que trae Orion, y la que se usa si no se ha elegido ninguna o se ha borrado la
/// suya.
///
/// <para>Cinco: el <em>Orion oscuro</em> —azul de medianoche con verde de terminal— y el
/// <em>Orion claro</em>, su versión con fondo blanco; y tres basadas en la terminal: el 5250
/// de fósforo verde, el ámbar, y el de alto contraste.</para>
///
/// <para>La lista —ver <see cref="All"/>— es de donde sale lo que el usuario elige.</para>
/// </summary>
public static class OrionThemes
{
    /// <summary>El tema inicial del producto.</summary>
    public const string DefaultId = "orion-oscuro";

    /// <summary>
    /// Static auto-property initializers run in textual order, so these themes must stay declared
    /// above All. If one were moved below it, All would capture null. DefaultId must equal the Id
    /// of a theme in All, or the fallback First in ById throws InvalidOperationException.
    /// </summary>
    public static OrionTheme OrionOscuro { get; } = new()
    {
        Id = "orion-oscuro",
        Name = "Orion oscuro",
        Description = "El de la casa: azul de medianoche con verde de terminal.",
        IsDark = true,
        Background = OrionColor.Parse("#0E1420"),
        BackgroundAlt = OrionColor.Parse("#151D2B"),
        Panel = OrionColor.Parse("#18202F"),
        Border = OrionColor.Parse("#2A3648"),
        Text = OrionColor.Parse("#E6EDF7"),
        TextMuted = OrionColor.Parse("#9FB0C7"),
        Green = OrionColor.Parse("#4ADE80"),
        Blue = OrionColor.Parse("#7DB8FF"),
        Amber = OrionColor.Parse("#F5B941"),
        Red = OrionColor.Parse("#FF7B72"),
        Sidebar = OrionColor.Parse("#0A101A"),
        SidebarText = OrionColor.Parse("#D7E2F0"),
    };

    /// <summary>
    /// This is the only theme with IsDark false. The interface layer reads that flag to choose
    /// light base styles.
    /// </summary>
    public static OrionTheme OrionClaro { get; } = new()
    {
        Id = "orion-claro",
        Name = "Orion claro",
        Description = "Fondo blanco y acentos oscuros, para luz de día.",
        IsDark = false,
        Background = OrionColor.Parse("#FFFFFF"),
        BackgroundAlt = OrionColor.Parse("#F2F5F9"),
        Panel = OrionColor.Parse("#F7F9FC"),
        Border = OrionColor.Parse("#C9D3E0"),
        Text = OrionColor.Parse("#16202E"),
        TextMuted = OrionColor.Parse("#53627A"),
        Green = OrionColor.Parse("#1A7A42"),
        Blue = OrionColor.Parse("#17558F"),
        Amber = OrionColor.Parse("#8A5A00"),
        Red = OrionColor.Parse("#B3261E"),
        Sidebar = OrionColor.Parse("#16202E"),
        SidebarText = OrionColor.Parse("#E7EDF5"),
    };

    /// <summary>
    /// Text, Green and SidebarText share one value here, so green status text looks the same as
    /// ordinary text in this theme.
    /// </summary>
    public static OrionTheme PantallaVerde { get; } = new()
    {
        Id = "pantalla-verde",
        Name = "Pantalla verde",
        Description = "Fósforo verde sobre negro, como un 5250.",
        IsDark = true,
        Background = OrionColor.Parse("#02100A"),
        BackgroundAlt = OrionColor.Parse("#06180F"),
        Panel = OrionColor.Parse("#071C12"),
        Border = OrionColor.Parse("#1C4430"),
        Text = OrionColor.Parse("#7BF5A8"),
        TextMuted = OrionColor.Parse("#4FBF80"),
        Green = OrionColor.Parse("#7BF5A8"),
        Blue = OrionColor.Parse("#6FD8E8"),
        Amber = OrionColor.Parse("#F2C14E"),
        Red = OrionColor.Parse("#FF8A7A"),
        Sidebar = OrionColor.Parse("#010A06"),
        SidebarText = OrionColor.Parse("#7BF5A8"),
    };

    /// <summary>
    /// Text, Amber and SidebarText share one value, so amber status text looks the same as ordinary
    /// text in this theme.
    /// </summary>
    public static OrionTheme Ambar { get; } = new()
    {
        Id = "ambar",
        Name = "Ámbar",
        Description = "Fósforo ámbar sobre negro, el otro clásico de IBM.",
        IsDark = true,
        Background = OrionColor.Parse("#140D02"),
        BackgroundAlt = OrionColor.Parse("#1C1305"),
        Panel = OrionColor.Parse("#201607"),
        Border = OrionColor.Parse("#4D3610"),
        Text = OrionColor.Parse("#FFC95C"),
        TextMuted = OrionColor.Parse("#C79540"),
        Green = OrionColor.Parse("#8ADF7A"),
        Blue = OrionColor.Parse("#86C8EA"),
        Amber = OrionColor.Parse("#FFC95C"),
        Red = OrionColor.Parse("#FF8B74"),
        Sidebar = OrionColor.Parse("#0C0701"),
        SidebarText = OrionColor.Parse("#FFC95C"),
    };

    /// <summary>
    /// Sidebar and Background are the same black here, so the sidebar is set apart only by Border
    /// and by its contents.
    /// </summary>
    public static OrionTheme AltoContraste { get; } = new()
    {
        Id = "alto-contraste",
        Name = "Alto contraste",
        Description = "Negro y blanco puros, con acentos muy claros.",
        IsDark = true,
        Background = OrionColor.Parse("#000000"),
        BackgroundAlt = OrionColor.Parse("#0A0A0A"),
        Panel = OrionColor.Parse("#111111"),
        Border = OrionColor.Parse("#5A5A5A"),
        Text = OrionColor.Parse("#FFFFFF"),
        TextMuted = OrionColor.Parse("#C4C4C4"),
        Green = OrionColor.Parse("#6DFF9E"),
        Blue = OrionColor.Parse("#8FD0FF"),
        Amber = OrionColor.Parse("#FFD24A"),
        Red = OrionColor.Parse("#FF9B90"),
        Sidebar = OrionColor.Parse("#000000"),
        SidebarText = OrionColor.Parse("#FFFFFF"),
    };

    /// <summary>
    /// Los temas en el orden en que se presentan: el oscuro y el claro juntos, los de fósforo
    /// después, y el de alto contraste al final.
    /// </summary>
    public static IReadOnlyList<OrionTheme> All { get; } =
    [
        OrionOscuro,
        OrionClaro,
        PantallaVerde,
        Ambar,
        AltoContraste,
    ];

    /// <summary>
    /// El tema de un identificador, o el por defecto si no existe.
    ///
    /// <para>No devuelve nulo: las capas de interfaz pintan <em>siempre</em> con una paleta, y
    /// un identificador desconocido —un fichero de preferencias de una versión futura, por
    /// ejemplo— no debe dejar ninguna ventana sin color.</para>
    /// </summary>
    public static OrionTheme ById(string? id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? All.First(t => t.Id == DefaultId);
}
