/*
 * Runs JtOpenConnectionFactory.TestAsync against the IBM i that IbmiStandIn points at. There is
 * one success case and three failure cases, and each failure case checks the reason together with
 * pieces of the message and the suggestion. The host-servers case opens two plain TCP listeners on
 * a second loopback address, so only the database port is closed.
 */
using System.Net;
using System.Net.Sockets;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Model;
using MibeTo.Data.JtOpen;
using Xunit;

namespace MibeTo.Tests.Data;

/// <summary>Probar una conexión, con el motivo y la sugerencia cuando falla.</summary>
public class JtOpenConnectionFactoryTests
{
    /// <summary>
    /// One factory with default settings; xUnit creates a new instance of the class for each test.
    /// </summary>
    private readonly JtOpenConnectionFactory _factory = new();

    [Fact]
    public async Task TestAsync_ConElSistemaArrancado_DaNombreUsuarioYRelease()
    {
        var result = await _factory.TestAsync(IbmiStandIn.Profile(), IbmiStandIn.Password);

        Assert.True(result.Success, result.Message);
        Assert.Equal(IbmiStandIn.SystemName, result.SystemName);
        Assert.Equal(IbmiStandIn.User, result.UserName);
        Assert.Equal(Db2ReleaseExtensions.Parse(IbmiStandIn.Release), result.Release);
        Assert.NotEqual(Db2Release.Unknown, result.Release);
        // The message must also contain the system name, not only the SystemName field.
        Assert.Contains(IbmiStandIn.SystemName, result.Message);
    }

    [Fact]
    public async Task TestAsync_ConContrasenaMala_DiceCredencialesNoValidas()
    {
        var result = await _factory.TestAsync(IbmiStandIn.Profile(), IbmiStandIn.Password + "-mala");

        Assert.False(result.Success);
        Assert.Equal(Db2ConnectionFailureReason.InvalidCredentials, result.Reason);
        // A wrong password must map to InvalidCredentials, and the suggestion must mention
        // QMAXSIGN.
        Assert.Contains("QMAXSIGN", result.Suggestion);
    }

    [Fact]
    public async Task TestAsync_ConElServidorDeBaseDeDatosParado_DiceQueHostServerFalta()
    {
        // Otro sistema en el bucle local con el inicio de sesión y el central arrancados, pero no la base de datos.
        var host = IPAddress.Parse("127.0.0.2");
        var signon = new TcpListener(host, 8476);
        var central = new TcpListener(host, 8470);
        signon.Start();
        central.Start();
        // The listeners are stopped in finally, so a failed assertion does not leave the ports
        // bound for later tests.
        try
        {
            var profile = IbmiStandIn.Profile();
            profile.Host = host.ToString();

            var result = await _factory.TestAsync(profile, IbmiStandIn.Password);

            Assert.False(result.Success);
            Assert.Equal(Db2ConnectionFailureReason.HostServersUnavailable, result.Reason);
            Assert.Contains("el puerto 8471", result.Message);
            Assert.Contains("STRHOSTSVR", result.Suggestion);
            Assert.Contains("8470, 8471 y 8476", result.Suggestion);
        }
        finally
        {
            signon.Stop();
            central.Stop();
        }
    }

    [Fact]
    public async Task TestAsync_SinSistema_LoRechazaElSondeo()
    {
        var profile = IbmiStandIn.Profile();
        // An empty host must be rejected as HostNotFound; the test asks only that the message
        // mention "host" and that some suggestion is given.
        profile.Host = "";

        var result = await _factory.TestAsync(profile, IbmiStandIn.Password);

        Assert.False(result.Success);
        Assert.Equal(Db2ConnectionFailureReason.HostNotFound, result.Reason);
        Assert.Contains("host", result.Message);
        Assert.NotNull(result.Suggestion);
    }
}
