/*
 * Computes the machine fingerprint twice, each time on a new instance, and checks that both
 * results match and are 64 uppercase hexadecimal characters.
 */
using MibeTo.Licensing.Melretix;
using Xunit;

namespace MibeTo.Tests.Licensing;

public sealed class DesktopMachineFingerprintTests
{
    [Fact]
    public void Fingerprint_is_stable_on_this_machine()
    {
        string first = new DesktopMachineFingerprint().Compute();

        Assert.Matches("^[0-9A-F]{64}$", first);
        Assert.Equal(first, new DesktopMachineFingerprint().Compute());
    }
}
