namespace MibeTo.Licensing.Models;

/// <summary>Resultado de <see cref="ILicenseService.Activate"/> (control antiguo de claves firmadas localmente).</summary>
public sealed class ActivationResult
{
}
