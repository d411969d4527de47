// Stand-in for IKVM.Runtime.ClassLiteral<T>: the Java class literal (T.class) of a type.
namespace IKVM.Runtime;

public static class ClassLiteral<T>
{
    /// <summary>The one <see cref="java.lang.Class"/> that stands for <typeparamref name="T"/>.</summary>
    public static java.lang.Class Value { get; } = new(typeof(T));
}
