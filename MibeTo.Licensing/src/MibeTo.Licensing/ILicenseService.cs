/*
 * Contract to evaluate, activate and deactivate a license on this machine.
 */
using MibeTo.Licensing.Models;

namespace MibeTo.Licensing;

public interface ILicenseService
{
    LicenseState Evaluate();
    ActivationResult Activate(string licenseKey);
    bool Deactivate();
    string MachineId { get; }
}
