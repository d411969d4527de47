// Stand-in for IKVM.Attributes (IKVM's metadata attributes on classes compiled from Java):
// the attributes and the Modifiers flags that the decompiled pieces of brimefen carry. They only
// describe the Java class; nothing reads them here.
namespace IKVM.Attributes;

/// <summary>Java access flags of a class, field or method.</summary>
[Flags]
public enum Modifiers
{
    Public = 0x0001,
    Private = 0x0002,
    Protected = 0x0004,
    Static = 0x0008,
    Final = 0x0010,
}

[AttributeUsage(AttributeTargets.All)]
public sealed class ModifiersAttribute(Modifiers modifiers) : Attribute
{
    public Modifiers Modifiers { get; } = modifiers;
}

/// <summary>Java generic signature of the member.</summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class SignatureAttribute(string signature) : Attribute
{
    public string Signature { get; } = signature;
}

/// <summary>Marks a nested Java class: its outer name and its modifiers.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public sealed class InnerClassAttribute(string? innerClassName, Modifiers modifiers) : Attribute
{
    public string? InnerClassName { get; } = innerClassName;
    public Modifiers Modifiers { get; } = modifiers;
}

/// <summary>Java line numbers of the member: one line, or IKVM's encoded table.</summary>
[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
public sealed class LineNumberTableAttribute : Attribute
{
    /// <summary>
    /// This stub drops the line argument and leaves Table empty, unlike IKVM's attribute, which
    /// keeps the line.
    /// </summary>
    public LineNumberTableAttribute(int line) => Table = [];
    public LineNumberTableAttribute(byte[] table) => Table = table;
    public byte[] Table { get; }
}

/// <summary>Checked exceptions a Java method declares.</summary>
[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
public sealed class ThrowsAttribute(string[] classes) : Attribute
{
    public string[] Classes { get; } = classes;
}
