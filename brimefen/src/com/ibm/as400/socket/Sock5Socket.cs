/*
 * Wraps a java.net socket that is built to connect through a given proxy, and keeps that proxy so
 * callers can read its type, host string and port; connect simply defers to the base socket.
 */
using com.ibm.@as400.socket;
using IKVM.Attributes;
using java.net;

namespace com.ibm.@as400
{
	namespace socket
	{
		public class Sock5Socket : Socket
		{
			internal Proxy proxy;

			[LineNumberTable(new byte[] { 159, 131, 98, 234, 61, 200, 104 })]
			public Sock5Socket(Proxy proxy)
				: base(proxy)
			{
				this.proxy = null;
				this.proxy = proxy;
			}

			/// <summary>
			/// Casts the proxy address to InetSocketAddress; sock5Address and sock5Port both go
			/// through here, so a proxy without an address makes them fail.
			/// </summary>
			[LineNumberTable(82)]
			internal virtual InetSocketAddress proxyAddress()
			{
				return (InetSocketAddress)proxy.address();
			}

			[LineNumberTable(new byte[] { 159, 130, 162, 106 })]
			[Throws(new string[] { "java.io.IOException" })]
			public override void connect(SocketAddress endpoint)
			{
				base.connect(endpoint);
			}

			[LineNumberTable(60)]
			public virtual global::java.net.Proxy.Type type()
			{
				return proxy.type();
			}

			[LineNumberTable(69)]
			public virtual string sock5Address()
			{
				return proxyAddress().getHostString();
			}

			[LineNumberTable(78)]
			public virtual int sock5Port()
			{
				return proxyAddress().getPort();
			}
		}
	}
}
