// Stand-in for java.net.SocketOption<T> (generic in Java, erased by IKVM): an option of a
// socket, its name and the class of its value.
// IKVM's assemblies carry no nullable annotations: the Java API is nullable-oblivious.
#nullable disable
namespace java.net;

public interface SocketOption
{
    string name();

    java.lang.Class type();
}
