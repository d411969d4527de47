// Stand-in for java.net.Socket: a TCP client socket that reaches its endpoint directly or,
// built with a SOCKS Proxy, through that proxy for real (SOCKS version 5, no
// authentication, CONNECT). An HTTP proxy is refused, as Java refuses it.
// IKVM's assemblies carry no nullable annotations: the Java API is nullable-oblivious.
#nullable disable
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace java.net;

/// <summary>
/// Socket opens a .NET TCP socket, to the SOCKS proxy first when one is set, where a handshake asks
/// for the target, and otherwise straight to the target; the Java streams wrap its NetworkStream.
/// </summary>
public class SocketException : java.io.IOException
{
    public SocketException(string message, System.Exception cause = null) : base(message, cause) { }
}

public class Socket
{
    private readonly Proxy _proxy;
    private System.Net.Sockets.Socket _socket;
    private NetworkStream _stream;

    public Socket(Proxy proxy)
    {
        ArgumentNullException.ThrowIfNull(proxy);
        if (proxy.type() == Proxy.Type.HTTP)
            throw new ArgumentException("Invalid Proxy");
        _proxy = proxy;
    }

    /// <summary>Connects to <paramref name="endpoint"/>, through the SOCKS proxy if there is one.</summary>
    public virtual void connect(SocketAddress endpoint)
    {
        if (endpoint is not InetSocketAddress target)
            throw new ArgumentException("Unsupported address type");
        if (_socket is not null)
            throw new SocketException("already connected");

        if (_proxy.type() == Proxy.Type.SOCKS)
        {
            var proxy = (InetSocketAddress)_proxy.address()!;
            Open(proxy);
            try
            {
                Socks5Connect(target);
            }
            catch
            {
                close();
                throw;
            }
        }
        else
        {
            Open(target);
        }
    }

    /// <summary>
    /// After close this gives false, unlike Java, where isConnected stays true for a socket that
    /// was connected before it was closed.
    /// </summary>
    public bool isConnected() => _socket is { Connected: true };

    public java.io.InputStream getInputStream()
        => new java.io.StreamInput(_stream ?? throw new SocketException("Socket is not connected"));

    public java.io.OutputStream getOutputStream()
        => new java.io.StreamOutput(_stream ?? throw new SocketException("Socket is not connected"));

    public void close()
    {
        _stream?.Dispose();
        _socket?.Dispose();
        // Clearing both fields lets connect run again on this object, whereas Java throws a
        // SocketException when a closed socket is connected.
        _stream = null;
        _socket = null;
    }

    private void Open(InetSocketAddress address)
    {
        var socket = new System.Net.Sockets.Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.Connect(address.getHostString(), address.getPort());
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            socket.Dispose();
            throw new SocketException($"{ex.Message} ({address})", ex);
        }
        _socket = socket;
        _stream = new NetworkStream(socket, ownsSocket: false);
    }

    /// <summary>SOCKS 5 greeting without authentication, then CONNECT to the target.</summary>
    private void Socks5Connect(InetSocketAddress target)
    {
        Stream stream = _stream!;
        stream.Write([5, 1, 0]);
        byte[] choice = ReadExactly(stream, 2);
        if (choice[0] != 5 || choice[1] != 0)
            throw new SocketException("SOCKS: the proxy accepts no method without authentication");

        var request = new List<byte> { 5, 1, 0 };
        string host = target.getHostString();
        if (IPAddress.TryParse(host, out IPAddress ip))
        {
            request.Add(ip.AddressFamily == AddressFamily.InterNetworkV6 ? (byte)4 : (byte)1);
            request.AddRange(ip.GetAddressBytes());
        }
        else
        {
            byte[] name = Encoding.ASCII.GetBytes(host);
            request.Add(3);
            request.Add((byte)name.Length);
            request.AddRange(name);
        }
        request.Add((byte)(target.getPort() >> 8));
        request.Add((byte)target.getPort());
        stream.Write(request.ToArray());

        byte[] reply = ReadExactly(stream, 4);
        if (reply[0] != 5)
            throw new SocketException("SOCKS: malformed reply from the proxy");
        if (reply[1] != 0)
            throw new SocketException($"SOCKS: the proxy refused the connection to {target} (reply {reply[1]})");

        int boundLength = reply[3] switch
        {
            1 => 4,
            4 => 16,
            3 => ReadExactly(stream, 1)[0],
            _ => throw new SocketException("SOCKS: malformed reply from the proxy"),
        };
        ReadExactly(stream, boundLength + 2);
    }

    private static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        try
        {
            stream.ReadExactly(buffer);
        }
        catch (EndOfStreamException ex)
        {
            throw new SocketException("SOCKS: the proxy closed the connection", ex);
        }
        return buffer;
    }
}
