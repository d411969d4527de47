using System.Text;
using MibeTo.Core.Infrastructure;
using MibeTo.Core.Security;

namespace MibeTo.Tests.Licensing;

/// <summary>El protector lo da quien llama (la interfaz); en las pruebas, uno reversible sencillo.</summary>
internal sealed class Base64Protector : ISecretProtector
{
    public string MechanismName => "base64-test";

    /// <summary>
    /// Base64 of UTF-8 is reversible. It only keeps the plain text out of the file so the tests can
    /// look for it.
    /// </summary>
    public string Protect(string plainText) => Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));

    public string Unprotect(string protectedBase64) => Encoding.UTF8.GetString(Convert.FromBase64String(protectedBase64));
}

/// <summary>
/// Today is settable so a test can move the date within one instance.
/// </summary>
internal sealed class FixedClock(DateOnly today) : IClock
{
    public DateOnly Today { get; set; } = today;
}

/// <summary>Carpeta temporal por prueba: nada se escribe en el perfil real del usuario.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("mibeto-lic-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
