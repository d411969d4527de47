/*
 * Exercises the Java class Sock5Socket, run through IKVM, against a minimal SOCKS 5 proxy and an
 * echo server on the loopback interface. The tests also check the names and value types of
 * UnixSocketOptions. Both servers listen on port 0, so the operating system picks free ports. The
 * proxy's Requested task reports the destination the client asked for, so a test can check the
 * CONNECT request even when the proxy refuses it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using com.ibm.as400.socket;
using IKVM.Runtime;
using Xunit;
using JavaProxy = java.net.Proxy;
using JavaAddress = java.net.InetSocketAddress;

namespace MibeTo.Tests.Brimefen;

/// <summary><c>Sock5Socket</c> por un proxy SOCKS, y las opciones de <c>UnixSocketOptions</c>.</summary>
public class BrimefenTests
{
    [Fact]
    public async Task Sock5Socket_ConectaATravesDelProxySocks()
    {
        using var eco = await EchoServer.StartAsync();
        using var proxy = await Socks5Proxy.StartAsync(accept: true);
        // The Java Proxy object carries only the proxy's address; the real destination is passed
        // later to connect.
        var socket = new Sock5Socket(new JavaProxy(JavaProxy.Type.SOCKS, new JavaAddress("127.0.0.1", proxy.Port)));

        socket.connect(new JavaAddress("127.0.0.1", eco.Port));
        socket.getOutputStream().write("hola"u8.ToArray());
        var respuesta = new byte[4];
        var leidos = 0;
        // read may return fewer bytes than asked for, so the loop continues until all four echoed
        // bytes have arrived.
        while (leidos < 4)
            leidos += socket.getInputStream().read(respuesta, leidos, 4 - leidos);
        socket.close();

        Assert.Equal("hola", Encoding.ASCII.GetString(respuesta));
        // The destination was a literal IPv4 address, so the proxy reports it as address:port.
        Assert.Equal($"127.0.0.1:{eco.Port}", await proxy.Requested);
        Assert.Same(JavaProxy.Type.SOCKS, socket.type());
        Assert.Equal("127.0.0.1", socket.sock5Address());
        Assert.Equal(proxy.Port, socket.sock5Port());
    }

    [Fact]
    public async Task Sock5Socket_SiElProxyRechazaElDestino_FallaLaConexion()
    {
        using var proxy = await Socks5Proxy.StartAsync(accept: false);
        var socket = new Sock5Socket(new JavaProxy(JavaProxy.Type.SOCKS, new JavaAddress("127.0.0.1", proxy.Port)));

        // With accept false, the proxy answers with status 5 and returns, and connect must throw a
        // SocketException that names the host. Requested shows the name exactly as given, so it
        // reached the proxy as a domain name rather than a resolved address.
        var ex = Assert.Throws<java.net.SocketException>(() => socket.connect(new JavaAddress("sistema.interno", 8471)));

        Assert.Contains("sistema.interno", ex.getMessage());
        Assert.Equal("sistema.interno:8471", await proxy.Requested);
        Assert.False(socket.isConnected());
    }

    [Fact]
    public void UnixSocketOptions_NombraCadaOpcionConLaClaseDeSuValor()
    {
        var opciones = new[]
        {
            UnixSocketOptions.SO_SNDBUF, UnixSocketOptions.SO_SNDTIMEO, UnixSocketOptions.SO_RCVBUF,
            UnixSocketOptions.SO_RCVTIMEO, UnixSocketOptions.SO_KEEPALIVE, UnixSocketOptions.SO_PASSCRED,
        };

        Assert.Equal(["SO_SNDBUF", "SO_SNDTIMEO", "SO_RCVBUF", "SO_RCVTIMEO", "SO_KEEPALIVE", "SO_PASSCRED"],
            opciones.Select(o => o.name()));
        // toString on GenericOption returns the same text as name().
        Assert.Equal(opciones.Select(o => o.name()), opciones.Select(o => ((UnixSocketOptions.GenericOption)o).toString()));
        // The first four options take integer values and the last two take booleans. ClassLiteral
        // gives the Java Class object, which is compared by identity.
        Assert.All(opciones[..4], o => Assert.Same(ClassLiteral<java.lang.Integer>.Value, o.type()));
        Assert.All(opciones[4..], o => Assert.Same(ClassLiteral<java.lang.Boolean>.Value, o.type()));
    }

    /// <summary>Un servidor que devuelve lo que recibe, en el bucle local.</summary>
    private sealed class EchoServer : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static Task<EchoServer> StartAsync()
        {
            var server = new EchoServer();
            server._listener.Start();
            // Serves one client only, copying its stream back onto itself until the client closes.
            _ = Task.Run(async () =>
            {
                using var client = await server._listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                await stream.CopyToAsync(stream);
            });
            // Start has already run, so a connection attempt made right after this returns is
            // queued by the listener.
            return Task.FromResult(server);
        }

        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// Un proxy SOCKS 5 mínimo en el bucle local: sin autenticación, un CONNECT, y o bien
    /// une las dos conexiones o bien rechaza el destino (respuesta 5, conexión rechazada).
    /// </summary>
    private sealed class Socks5Proxy : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's await from continuing inline on the
        /// proxy's serving task when the result is set.
        /// </summary>
        private readonly TaskCompletionSource<string> _requested = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>El destino que pidió el cliente, como «host:puerto».</summary>
        public Task<string> Requested => _requested.Task;

        public static Task<Socks5Proxy> StartAsync(bool accept)
        {
            var proxy = new Socks5Proxy();
            proxy._listener.Start();
            _ = Task.Run(() => proxy.ServeAsync(accept));
            return Task.FromResult(proxy);
        }

        private async Task ServeAsync(bool accept)
        {
            try
            {
                using var client = await _listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // The greeting is a version byte and a method count. The listed methods are read
                // and discarded, and the reply 5, 0 selects "no authentication".
                var greeting = await ReadAsync(stream, 2);
                await ReadAsync(stream, greeting[1]);
                await stream.WriteAsync(new byte[] { 5, 0 });

                // Request header: version, command, reserved byte, address type. Only IPv4 (1) and
                // a length-prefixed domain name (3) are handled; any other type throws, and that
                // failure ends up in Requested.
                var request = await ReadAsync(stream, 4);
                string host = request[3] switch
                {
                    1 => new IPAddress(await ReadAsync(stream, 4)).ToString(),
                    3 => Encoding.ASCII.GetString(await ReadAsync(stream, (await ReadAsync(stream, 1))[0])),
                    _ => throw new InvalidOperationException("tipo de dirección no previsto"),
                };
                var port = await ReadAsync(stream, 2);
                // The port is two big-endian bytes, for example 0x01, 0xBB gives 1 << 8 | 187 =
                // 443.
                _requested.SetResult($"{host}:{(port[0] << 8) | port[1]}");

                // The reply is version 5, then status 0 for success or 5 for refusal, a reserved
                // byte, address type 1, and a fixed loopback address with port 0.
                await stream.WriteAsync(new byte[] { 5, (byte)(accept ? 0 : 5), 0, 1, 127, 0, 0, 1, 0, 0 });
                if (!accept)
                    return;

                using var target = new TcpClient();
                await target.ConnectAsync(host, (port[0] << 8) | port[1]);
                var upstream = target.GetStream();
                // Relays in both directions until either copy ends. The using declarations then
                // close both connections.
                await Task.WhenAny(stream.CopyToAsync(upstream), upstream.CopyToAsync(stream));
            }
            catch (Exception ex)
            {
                // Any failure, such as a client that disconnects early, is passed to Requested so
                // the test does not wait forever. TrySetException does nothing if the result was
                // already set.
                _requested.TrySetException(ex);
            }
        }

        /// <summary>
        /// ReadExactlyAsync throws if the stream ends first, and the catch in ServeAsync handles
        /// that.
        /// </summary>
        private static async Task<byte[]> ReadAsync(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            await stream.ReadExactlyAsync(buffer);
            return buffer;
        }

        public void Dispose() => _listener.Stop();
    }
}
