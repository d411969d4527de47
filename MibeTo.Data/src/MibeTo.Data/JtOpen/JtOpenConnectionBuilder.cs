using System.Globalization;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Connections;

namespace MibeTo.Data.JtOpen;

/// <summary>
/// Construye el URL JDBC y las propiedades de JTOpen a partir de un
/// <see cref="ConnectionProfile"/>.
/// </summary>
internal static class JtOpenConnectionBuilder
{
    /// <summary>Puertos de los host servers del IBM i.</summary>
    public const int SignonPort = 8476;

    public const int DatabasePort = 8471;
    public const int CentralPort = 8470;
    public const int SecureSignonPort = 9476;
    public const int SecureDatabasePort = 9471;
    public const int SecureCentralPort = 9470;

    /// <summary>
    /// Holgura sobre el timeout de la consulta. El socket debe seguir vivo por
    /// encima del de la sentencia, o cortará la ejecución y dejará el
    /// trabajo servidor ocupado.
    /// </summary>
    private const int SocketTimeoutMarginSeconds = 30;

    /// <summary>
    /// URL JDBC del perfil, con el formato <c>jdbc:as400://sistema</c>.
    /// </summary>
    public static string BuildUrl(ConnectionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (string.IsNullOrWhiteSpace(profile.Host))
            throw new ArgumentException("El perfil de conexión no indica el sistema (host).", nameof(profile));

        // Only the trimmed host goes into the URL. The user, the password and the options travel
        // as properties.
        return $"jdbc:as400://{profile.Host.Trim()}";
    }

    /// <summary>
    /// Propiedades de conexión de JTOpen para el perfil. Las que no tienen valor
    /// se omiten.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> BuildProperties(ConnectionProfile profile, string? password)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var props = new List<KeyValuePair<string, string>>();
        // Null or blank values are skipped. Non-blank values are added as given, without trimming.
        void Add(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                props.Add(new KeyValuePair<string, string>(name, value));
        }

        Add("user", profile.User);
        Add("password", password);
        Add("prompt", "false");
        Add("errors", "full");
        // Any value other than System selects sql naming.
        Add("naming", profile.Naming == Db2NamingConvention.System ? "system" : "sql");

        // Lista de bibliotecas: primero la biblioteca por defecto y después la
        // lista del perfil, en mayúsculas y sin repetir.
        if (profile.LibraryList.Count > 0 || !string.IsNullOrWhiteSpace(profile.DefaultLibrary))
        {
            var libraries = new List<string>();
            if (!string.IsNullOrWhiteSpace(profile.DefaultLibrary))
                libraries.Add(profile.DefaultLibrary.Trim().ToUpperInvariant());

            foreach (string entry in profile.LibraryList)
            {
                string library = entry.Trim().ToUpperInvariant();
                // Entries are already uppercased, so an ordinal check catches case variants. A
                // list entry equal to the default library is not repeated.
                if (library.Length > 0 && !libraries.Contains(library, StringComparer.Ordinal))
                    libraries.Add(library);
            }

            Add("libraries", string.Join(',', libraries));
        }

        // CCSID del perfil de conexión. Sin valor se omite y prevalece el
        // CCSID del perfil de usuario del IBM i.
        if (profile.Ccsid is > 0 and var conn)
            Add("ccsid", conn.ToString(CultureInfo.InvariantCulture));

        if (profile.UseTls)
            Add("secure", "true");

        Add("date format", profile.DateFormat);
        Add("time format", profile.TimeFormat);
        Add("decimal separator", profile.DecimalSeparator);

        // Unlisted levels map to "none", so this property is always sent.
        string? isolation = profile.IsolationLevel switch
        {
            Db2IsolationLevel.ReadUncommitted => "read uncommitted",
            Db2IsolationLevel.ReadCommitted => "read committed",
            Db2IsolationLevel.RepeatableRead => "repeatable read",
            Db2IsolationLevel.Serializable => "serializable",
            _ => "none",
        };
        Add("transaction isolation", isolation);

        // Zero or negative leaves login timeout unset.
        if (profile.ConnectTimeoutSeconds > 0)
            Add("login timeout", profile.ConnectTimeoutSeconds.ToString(CultureInfo.InvariantCulture));

        // "socket timeout" va en milisegundos.
        if (profile.QueryTimeoutSeconds > 0)
        {
            int seconds = profile.QueryTimeoutSeconds + SocketTimeoutMarginSeconds;
            // Example: a 60 s query timeout gives 90 s, sent as "90000".
            Add("socket timeout", (seconds * 1000).ToString(CultureInfo.InvariantCulture));
        }

        Add("keep alive", "true");
        Add("extended metadata", "true");
        Add("long schema names", "true");

        // Opciones adicionales del perfil.
        foreach ((string name, string value) in profile.AdditionalProperties)
            Add(name, value);

        return props;
    }

    /// <summary>
    /// Puertos que la conexión necesita tener accesibles, con lo que valen en cada
    /// modo: los host servers atienden por puertos distintos según vaya o no cifrado.
    /// </summary>
    public static int[] RequiredPorts(bool useTls)
        => useTls
            ? [SecureSignonPort, SecureDatabasePort, SecureCentralPort]
            : [SignonPort, DatabasePort, CentralPort];

    public static string DescribeRequiredPorts(bool useTls)
        => Db2ConnectionDiagnosis.DescribePorts(useTls);
}
