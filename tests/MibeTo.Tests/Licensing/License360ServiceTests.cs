/*
 * Tests the licence service, built over a temporary folder with a reversible test protector, a
 * real manager, a real client and a real fingerprint. xUnit creates a new class instance for each
 * test, so the constructor and Dispose run once per test and every test starts with no licence
 * file and no secrets file. The tests cover the unlicensed state, operations that end in the
 * refusal message, a licence file written by hand with no activation behind it, and how the secret
 * store handles empty values and a damaged file.
 */
using System.Text.Json;
using MibeTo.Licensing.Melretix;
using Orion.Licencias.Cliente;
using LicenseStatus = MibeTo.Licensing.Melretix.LicenseStatus;
using Xunit;

namespace MibeTo.Tests.Licensing;

public sealed class License360ServiceTests : IDisposable
{
    /// <summary>
    /// Disposed after each test, which deletes the folder holding both the licence file and the
    /// secrets file.
    /// </summary>
    private readonly TempDir _dir = new();
    /// <summary>
    /// Kept as a field so tests can write the licence key or read the file directly, bypassing the
    /// service.
    /// </summary>
    private readonly ProtectedLicenseSecretStore _secrets;
    private readonly License360Service _service;

    public License360ServiceTests()
    {
        // Lo mismo que monta el constructor corto, con el almacén en una carpeta temporal.
        var options = new LicenseOptions { SoftwareCode = License360Service.Codigo, Version = "1.4.0", VersionMajor = 1 };
        // The same protector instance goes to the secret store and to the service, so both protect
        // and unprotect the same way.
        var protector = new Base64Protector();
        _secrets = new ProtectedLicenseSecretStore(protector, _dir.File("secretos-licencia.json"));
        var manager = new LicenseManager(options, new LicenseStore(_dir.File("licencia360.json"), _secrets),
            new LicenseClient(options), new DesktopMachineFingerprint());
        _service = new License360Service(options, protector, manager);
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Unlicensed_machine_reports_not_activated()
    {
        LicenseSnapshot state = _service.Evaluate();

        Assert.Equal(LicenseStatus.NotActivated, state.Status);
        Assert.False(state.HasFullAccess);
        Assert.True(state.NeedsAttention);
        Assert.Equal("Este equipo no tiene ninguna licencia activada.", state.Message);
        Assert.Equal(new DesktopMachineFingerprint().Compute(), state.MachineFingerprint);
        Assert.Equal("ORIONDB2", _service.SoftwareCode);
        Assert.Equal(string.Empty, _service.ServerAddress);
        // A NotActivated snapshot is not one the service asks to revalidate.
        Assert.False(_service.ShouldRevalidate(state));
    }

    // La liberación cuenta como hecha cuando el equipo queda sin licencia, que es lo que ya había.
    [Theory]
    [InlineData("start-trial", false)]
    [InlineData("activate", false)]
    [InlineData("revalidate", false)]
    [InlineData("release", true)]
    public async Task Server_refuses_every_operation(string operation, bool success)
    {
        // Picks the call from the theory's operation name; any name other than the first three
        // falls through to release. The trial call passes a whitespace-only third argument.
        LicenseOperationResult result = operation switch
        {
            "start-trial" => await _service.StartTrialAsync("ana@example.com", "Ana", " "),
            "activate" => await _service.ActivateAsync("ORIONDB2-AAAAA-BBBBB-CCCCC", "ana@example.com", "Ana"),
            "revalidate" => await _service.RevalidateAsync(),
            _ => await _service.ReleaseAsync(),
        };

        Assert.Equal(success, result.Success);
        // The refusal message contains the operation name in parentheses, so each row checks its
        // own wording.
        Assert.Contains($"rechazó la solicitud ({operation})", result.Message);
        // Both the returned state and a fresh evaluation stay NotActivated, so a refused call
        // leaves no licence behind.
        Assert.Equal(LicenseStatus.NotActivated, result.State.Status);
        Assert.Equal(LicenseStatus.NotActivated, _service.Evaluate().Status);
    }

    [Fact]
    public async Task Stored_licence_not_granted_by_the_server_gives_no_access()
    {
        // Writes the licence file directly, with the matching software code, this machine's
        // fingerprint and an expiry years ahead, without going through activation.
        File.WriteAllText(_dir.File("licencia360.json"), JsonSerializer.Serialize(new
        {
            SoftwareCode = License360Service.Codigo,
            Fingerprint = _service.MachineFingerprint,
            Holder = "ACME",
            ExpiresUtc = DateTimeOffset.UtcNow.AddYears(5),
            MaxActivations = 2,
            ActiveDevices = 1,
        }));
        // The key is written to the secret store and not to the licence file; the expected
        // KeySuffix CCCCC is the key's last five characters.
        _secrets.Write("license-key", "ORIONDB2-AAAAA-BBBBB-CCCCC");

        LicenseSnapshot state = _service.Evaluate();

        // Holder and key suffix are still read back even though the status is Invalid and access
        // is denied.
        Assert.Equal(LicenseStatus.Invalid, state.Status);
        Assert.False(state.HasFullAccess);
        Assert.Equal("ACME", state.Holder);
        Assert.Equal("CCCCC", state.KeySuffix);
        Assert.False((await _service.RevalidateAsync()).Success);
        Assert.False((await _service.ReleaseAsync()).Success);
    }

    [Fact]
    public void Secret_store_keeps_values_protected_and_survives_a_damaged_file()
    {
        _secrets.Write("license-key", "ORIONDB2-AAAAA-BBBBB-CCCCC");
        // The raw file must not contain the plain key; with the base64 protector it holds encoded
        // text.
        Assert.DoesNotContain("ORIONDB2", File.ReadAllText(_secrets.FilePath));
        Assert.Equal("ORIONDB2-AAAAA-BBBBB-CCCCC", _secrets.Read("license-key"));

        // Writing an empty string makes Read return null, not an empty value.
        _secrets.Write("license-key", "");
        Assert.Null(_secrets.Read("license-key"));

        // After the file is overwritten with broken JSON, Read returns null instead of throwing,
        // and a later write and read still work.
        File.WriteAllText(_secrets.FilePath, "{ roto");
        Assert.Null(_secrets.Read("license-key"));
        _secrets.Write("otro", "valor");
        Assert.Equal("valor", _secrets.Read("otro"));
    }
}
