// Stand-in for java.net.SocketAddress and java.net.InetSocketAddress: a host name or
// address with a port, kept as given (no name lookup when it is built).
// IKVM's assemblies carry no nullable annotations: the Java API is nullable-oblivious.
#nullable disable
namespace java.net;

public abstract class SocketAddress
{
}

public class InetSocketAddress : SocketAddress
{
    private readonly string _host;
    private readonly int _port;

    public InetSocketAddress(string hostname, int port)
    {
        ArgumentNullException.ThrowIfNull(hostname);
        if (port is < 0 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), port, "port out of range");
        _host = hostname;
        _port = port;
    }

    /// <summary>The host name or address literal as it was given.</summary>
    public string getHostString() => _host;

    public int getPort() => _port;

    public override string ToString() => $"{_host}:{_port}";
}
