// Stand-in for java.net.Proxy: how a socket reaches its endpoint (directly, or through a
// SOCKS or HTTP proxy at an address), with the nested enum Proxy.Type as IKVM exposes
// Java enums (a class with one instance per constant).
// IKVM's assemblies carry no nullable annotations: the Java API is nullable-oblivious.
#nullable disable
namespace java.net;

public class Proxy
{
    private readonly Type _type;
    private readonly SocketAddress _address;

    /// <summary>No proxy: connect directly.</summary>
    public static readonly Proxy NO_PROXY = new(Type.DIRECT, null);

    public Proxy(Type type, SocketAddress sa)
    {
        ArgumentNullException.ThrowIfNull(type);
        if ((type == Type.DIRECT) != (sa is null))
            throw new ArgumentException($"type {type.name()} is not compatible with address {sa}");
        _type = type;
        _address = sa;
    }

    public Type type() => _type;

    /// <summary>The proxy's address; null for a direct connection.</summary>
    public SocketAddress address() => _address;

    public sealed class Type
    {
        public static readonly Type DIRECT = new("DIRECT");
        public static readonly Type HTTP = new("HTTP");
        public static readonly Type SOCKS = new("SOCKS");

        private readonly string _name;

        private Type(string name) => _name = name;

        public string name() => _name;

        public override string ToString() => _name;
    }
}
