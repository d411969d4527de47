// Stand-in for java.lang as IKVM exposes it: Throwable and Exception (the roots of the
// driver's exceptions), Class (a class literal) and the boxed types Integer and Boolean used
// as type arguments. java.lang.Object and String are System.Object and System.String.
// IKVM's assemblies carry no nullable annotations: the Java API is nullable-oblivious.
#nullable disable
namespace java.lang;

public class Throwable : System.Exception
{
    public Throwable(string message, System.Exception cause = null) : base(message, cause) { }

    /// <summary>
    /// A null message gives .NET's default exception text here, whereas Java's getMessage returns
    /// null.
    /// </summary>
    public virtual string getMessage() => Message;

    public virtual System.Exception getCause() => InnerException;
}

public class Exception : Throwable
{
    public Exception(string message, System.Exception cause = null) : base(message, cause) { }
}

/// <summary>A Java class: one instance per type (see IKVM.Runtime.ClassLiteral).</summary>
public sealed class Class
{
    internal Class(System.Type type) => Type = type;

    internal System.Type Type { get; }

    public string getName() => Type.FullName ?? Type.Name;
}

/// <summary>java.lang.Integer, the boxed int; here only a type argument.</summary>
public sealed class Integer
{
    private Integer() { }
}

/// <summary>java.lang.Boolean, the boxed boolean; here only a type argument.</summary>
public sealed class Boolean
{
    private Boolean() { }
}
