using MibeTo.Core.Abstractions;
using MibeTo.Core.Connections;
using MibeTo.Data.JtOpen;
using Xunit;

namespace MibeTo.Tests.Data;

/// <summary>
/// El IBM i de las pruebas: el sustituto de stubs/ibmi, arrancado en 127.0.0.1 por .ci/run
/// (o a mano con stubs/ibmi/ibmi.sh start) con estas variables de entorno.
/// </summary>
internal static class IbmiStandIn
{
    public const string Host = "127.0.0.1";

    /// <summary>
    /// Uppercased because the tests compare it directly with the names the connection reports.
    /// </summary>
    public static string User => Env("IBMI_USER", "MIBETO").ToUpperInvariant();
    public static string Password => Env("IBMI_PASSWORD", "mibeto");
    public static string SystemName => Env("IBMI_SYSTEM_NAME", "IBMISTUB").ToUpperInvariant();
    /// <summary>
    /// This must parse to a known release, since the connection test rejects Unknown.
    /// </summary>
    public static string Release => Env("IBMI_RELEASE", "V7R5M0");

    public static ConnectionProfile Profile(bool readOnly = false) =>
        new() { Host = Host, User = User, IsReadOnly = readOnly, ConnectTimeoutSeconds = 10 };

    public static Task<IDb2Connection> OpenAsync(bool readOnly = false, IChangeGate? gate = null) =>
        new JtOpenConnectionFactory(gate: gate).OpenAsync(Profile(readOnly), Password);

    /// <summary>Una biblioteca que ninguna otra prueba usa, con nombre de sistema (10 caracteres).</summary>
    public static string NewLibrary() => ("MT" + Guid.NewGuid().ToString("N"))[..10].ToUpperInvariant();

    /// <summary>
    /// An empty variable counts as unset.
    /// </summary>
    private static string Env(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;
}

/// <summary>Una conexión abierta con <c>OpenAsync</c> y una biblioteca propia, que se borra al acabar.</summary>
public sealed class LibraryFixture : IAsyncLifetime
{
    public IDb2Connection Connection { get; private set; } = null!;
    /// <summary>
    /// Each fixture gets its own library, so test classes don't touch each other's tables.
    /// </summary>
    public string Library { get; } = IbmiStandIn.NewLibrary();

    public async Task InitializeAsync()
    {
        Connection = await IbmiStandIn.OpenAsync();
        await Connection.ExecuteCommandAsync($"CRTLIB LIB({Library})");
    }

    public async Task DisposeAsync()
    {
        // The library is deleted through the fixture's connection, so this must run before the
        // connection is disposed.
        await Connection.ExecuteCommandAsync($"DLTLIB LIB({Library})");
        await Connection.DisposeAsync();
    }
}
