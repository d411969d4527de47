using MibeTo.Core.Abstractions;
using MibeTo.Tests.Data;

namespace MibeTo.Tests.Catalog;

/// <summary>Una conexión al IBM i de las pruebas y dos bibliotecas propias (origen y destino), que se borran al acabar.</summary>
public sealed class DosBibliotecas : IAsyncLifetime
{
    public IDb2Connection Connection { get; private set; } = null!;
    /// <summary>
    /// The names are fixed when the fixture is built, and the libraries themselves are created in
    /// InitializeAsync.
    /// </summary>
    public string Origen { get; } = IbmiStandIn.NewLibrary();
    public string Destino { get; } = IbmiStandIn.NewLibrary();

    public async Task InitializeAsync()
    {
        Connection = await IbmiStandIn.OpenAsync();
        await Connection.ExecuteCommandAsync($"CRTLIB LIB({Origen})");
        await Connection.ExecuteCommandAsync($"CRTLIB LIB({Destino})");
    }

    public async Task DisposeAsync()
    {
        // The libraries are deleted before the connection is disposed, because DLTLIB runs over
        // it.
        await Connection.ExecuteCommandAsync($"DLTLIB LIB({Origen})");
        await Connection.ExecuteCommandAsync($"DLTLIB LIB({Destino})");
        await Connection.DisposeAsync();
    }
}
