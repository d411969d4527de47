namespace MibeTo.Core.Connections;

/// <summary>
/// Una conexión guardada a un IBM i: sistema, usuario, nomenclatura, bibliotecas, formato y
/// tiempos, más las protecciones de la conexión (solo lectura, producción).
/// </summary>
public sealed class ConnectionProfile
{
    /// <summary>Identidad del perfil en el almacén de conexiones.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Nombre o dirección del sistema.</summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>Perfil de usuario del IBM i.</summary>
    public string User { get; set; } = string.Empty;

    /// <summary>
    /// With no initializer, a new profile gets the enum's zero value.
    /// </summary>
    public Db2NamingConvention Naming { get; set; }

    /// <summary>Biblioteca por omisión; va la primera de la lista de bibliotecas.</summary>
    public string? DefaultLibrary { get; set; }

    /// <summary>
    /// Starts empty. DefaultLibrary is not stored here; it goes ahead of these entries.
    /// </summary>
    public List<string> LibraryList { get; set; } = [];

    /// <summary>CCSID de la conexión; null deja el del perfil de usuario.</summary>
    public int? Ccsid { get; set; }

    public bool UseTls { get; set; }

    /// <summary>
    /// Kept as text; null means the profile sets no date format.
    /// </summary>
    public string? DateFormat { get; set; }

    /// <summary>
    /// Kept as text; null means the profile sets no time format.
    /// </summary>
    public string? TimeFormat { get; set; }

    public string? DecimalSeparator { get; set; }

    /// <summary>
    /// The enum's zero value unless set, as with Naming.
    /// </summary>
    public Db2IsolationLevel IsolationLevel { get; set; }

    /// <summary>Tiempo máximo para conectar, en segundos; 0 deja el del proveedor.</summary>
    public int ConnectTimeoutSeconds { get; set; }

    /// <summary>Tiempo máximo de cada consulta, en segundos; 0 sin límite.</summary>
    public int QueryTimeoutSeconds { get; set; }

    /// <summary>Propiedades adicionales del proveedor, por nombre.</summary>
    public Dictionary<string, string> AdditionalProperties { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>La conexión rechaza toda sentencia que modifique datos o definiciones.</summary>
    public bool IsReadOnly { get; set; }

    /// <summary>La conexión apunta a un entorno de producción.</summary>
    public bool IsProduction { get; set; }
}
