namespace MibeTo.Core.Security;

/// <summary>
/// Protección reversible de los secretos que viven en ficheros locales del escritorio.
/// </summary>
public interface ISecretProtector
{
    /// <summary>Identificador del mecanismo de protección.</summary>
    string MechanismName { get; }

    string Protect(string plainText);

    /// <summary>
    /// Must reverse Protect: Unprotect(Protect(x)) gives back x.
    /// </summary>
    string Unprotect(string protectedBase64);
}
