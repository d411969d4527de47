/*
 * Defines six shared socket option constants, each a GenericOption pairing an option name with the
 * Class of its value. The four SO_SND and SO_RCV options take Integer values, and SO_KEEPALIVE and
 * SO_PASSCRED take Boolean values. All six are created once in the static constructor. The
 * enclosing class holds no instance state and only serves as a holder for these constants.
 */
using com.ibm.@as400.socket;
using IKVM.Attributes;
using IKVM.Runtime;
using java.lang;
using java.net;
using Boolean = java.lang.Boolean;

namespace com.ibm.@as400
{
	namespace socket
	{
		internal sealed class UnixSocketOptions : Object
		{
			[Modifiers(Modifiers.Public | Modifiers.Static | Modifiers.Final)]
			[Signature("Ljava/net/SocketOption<Ljava/lang/Integer;>;")]
			public static SocketOption SO_SNDBUF;

			[Modifiers(Modifiers.Public | Modifiers.Static | Modifiers.Final)]
			[Signature("Ljava/net/SocketOption<Ljava/lang/Integer;>;")]
			public static SocketOption SO_SNDTIMEO;

			[Modifiers(Modifiers.Public | Modifiers.Static | Modifiers.Final)]
			[Signature("Ljava/net/SocketOption<Ljava/lang/Integer;>;")]
			public static SocketOption SO_RCVBUF;

			[Modifiers(Modifiers.Public | Modifiers.Static | Modifiers.Final)]
			[Signature("Ljava/net/SocketOption<Ljava/lang/Integer;>;")]
			public static SocketOption SO_RCVTIMEO;

			[Modifiers(Modifiers.Public | Modifiers.Static | Modifiers.Final)]
			[Signature("Ljava/net/SocketOption<Ljava/lang/Boolean;>;")]
			public static SocketOption SO_KEEPALIVE;

			[Modifiers(Modifiers.Public | Modifiers.Static | Modifiers.Final)]
			[Signature("Ljava/net/SocketOption<Ljava/lang/Boolean;>;")]
			public static SocketOption SO_PASSCRED;

			/// <summary>
			/// Runs before any of the fields is first read, so every constant is set by first use.
			/// The string passed here is what both name() and toString() return later.
			/// </summary>
			[LineNumberTable(new byte[] { 159, 132, 130, 245, 70, 245, 70, 245, 70, 245, 70, 245, 70 })]
			static UnixSocketOptions()
			{
				SO_SNDBUF = new GenericOption("SO_SNDBUF", ClassLiteral<Integer>.Value);
				SO_SNDTIMEO = new GenericOption("SO_SNDTIMEO", ClassLiteral<Integer>.Value);
				SO_RCVBUF = new GenericOption("SO_RCVBUF", ClassLiteral<Integer>.Value);
				SO_RCVTIMEO = new GenericOption("SO_RCVTIMEO", ClassLiteral<Integer>.Value);
				SO_KEEPALIVE = new GenericOption("SO_KEEPALIVE", ClassLiteral<Boolean>.Value);
				SO_PASSCRED = new GenericOption("SO_PASSCRED", ClassLiteral<Boolean>.Value);
			}

			/// <summary>
			/// Instances carry no data, because every member of the outer class is static.
			/// </summary>
			[LineNumberTable(25)]
			internal UnixSocketOptions()
				: base()
			{
			}

			/// <summary>
			/// An immutable name and type pair. type() returns the Integer or Boolean class given
			/// at construction, matching the generic Signature on each field.
			/// </summary>
			[InnerClass(null, Modifiers.Private | Modifiers.Static)]
			[Signature("<T:Ljava/lang/Object;>Ljava/lang/Object;Ljava/net/SocketOption<TT;>;")]
			internal class GenericOption : Object, SocketOption
			{
				[Modifiers(Modifiers.Private | Modifiers.Final)]
				private string optionName;

				[Modifiers(Modifiers.Private | Modifiers.Final)]
				[Signature("Ljava/lang/Class<TT;>;")]
				private Class optionType;

				/// <summary>
				/// Stores both arguments as given with no check, so a null name or type would come
				/// back unchanged from the getters.
				/// </summary>
				[LineNumberTable(new byte[] { 159, 135, 130, 105, 104, 104 })]
				[Signature("(Ljava/lang/String;Ljava/lang/Class<TT;>;)V")]
				internal GenericOption(string name, Class type)
				{
					optionName = name;
					optionType = type;
				}

				[LineNumberTable(34)]
				public virtual string name()
				{
					return optionName;
				}

				[Signature("()Ljava/lang/Class<TT;>;")]
				[LineNumberTable(35)]
				public virtual Class type()
				{
					return optionType;
				}

				/// <summary>
				/// Returns the bare option name, such as SO_SNDBUF, with no type information.
				/// </summary>
				[LineNumberTable(36)]
				public virtual string toString()
				{
					return optionName;
				}
			}
		}
	}
}
