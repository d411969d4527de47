namespace MibeTo.Licensing.Models;

/// <summary>Resultado de <see cref="ILicenseService.Evaluate"/> (control antiguo de claves firmadas localmente).</summary>
public sealed class LicenseState
{
}
