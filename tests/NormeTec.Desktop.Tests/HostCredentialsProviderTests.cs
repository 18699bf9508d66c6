/*
 * Tests host registration, password rotation and the credential file migration against the shared
 * stub server, with each test given a fresh app data folder.
 */
using System.Text.Json;
using NormeTec.Desktop.UI;

namespace NormeTec.Desktop.Tests;

/// <summary>
/// The collection shares one StubServer across these classes, and tests in one collection do not
/// run in parallel.
/// </summary>
[Collection(StubServerCollection.Name)]
public class HostCredentialsProviderTests
{
    private readonly StubServer _stub;
    private readonly string _folder;

    public HostCredentialsProviderTests(StubServer stub)
    {
        _stub = stub;
        // Gives each test its own empty app data folder so stored credentials and the device uid
        // start fresh.
        _folder = TestEnvironment.UseFreshAppDataFolder();
    }

    [Fact]
    public async Task RegisterHostAsync_RegistersThisDeviceAndRecoversFromARejectedIdentity()
    {
        var first = await HostCredentialsProvider.RegisterHostAsync(_stub.Endpoint);

        // Partner ids are exactly nine digits, and the registered device uid is the one
        // GetDeviceUid reports.
        Assert.Matches("^[0-9]{9}$", first.PartnerId);
        Assert.NotEmpty(first.Password);
        Assert.Equal(HostCredentialsProvider.GetDeviceUid(), first.DeviceUid);

        // Without its stored password the server answers 401 for this device; a new uid is made.
        File.Delete(Path.Combine(_folder, "NormeTec", "host-credentials.dat"));
        var second = await HostCredentialsProvider.RegisterHostAsync(_stub.Endpoint);

        Assert.NotEqual(first.DeviceUid, second.DeviceUid);
        Assert.Equal(HostCredentialsProvider.GetDeviceUid(), second.DeviceUid);
        Assert.Matches("^[0-9]{9}$", second.PartnerId);
    }

    [Fact]
    public async Task RotatePasswordAsync_ReplacesThePasswordOnTheServer()
    {
        var registered = await HostCredentialsProvider.RegisterHostAsync(_stub.Endpoint);

        // Written as the legacy plaintext file so rotation finds the current password on any OS.
        WriteLegacyCredentials(registered);
        var rotated = await HostCredentialsProvider.RotatePasswordAsync(_stub.Endpoint);
        Assert.Equal(registered.PartnerId, rotated.PartnerId);
        Assert.NotEqual(registered.Password, rotated.Password);

        // The old password no longer matches on the server, so rotating with it throws.
        WriteLegacyCredentials(registered);
        await Assert.ThrowsAsync<InvalidOperationException>(() => HostCredentialsProvider.RotatePasswordAsync(_stub.Endpoint));

        WriteLegacyCredentials(rotated);
        // With the rotated credentials stored, registering again returns them unchanged instead of
        // making new ones.
        Assert.Equal(rotated, await HostCredentialsProvider.RegisterHostAsync(_stub.Endpoint));
    }

    [Fact]
    public async Task RotatePasswordAsync_RequiresTheCurrentPassword()
    {
        // With a fresh folder there is no stored password, so rotation throws before anything
        // changes.
        await Assert.ThrowsAsync<InvalidOperationException>(() => HostCredentialsProvider.RotatePasswordAsync(_stub.Endpoint));
    }

    [Fact]
    public void LoadOrCreateHostCredentials_LegacyCredentialsSurviveTheMigration()
    {
        var stored = new HostCredentials("123456789", "secret", "desktop:legacy");
        WriteLegacyCredentials(stored);

        // Loading twice checks that the first load's migration writes credentials the second load
        // reads back as equal.
        Assert.Equal(stored, HostCredentialsProvider.LoadOrCreateHostCredentials());
        Assert.Equal(stored, HostCredentialsProvider.LoadOrCreateHostCredentials());
    }

    // DPAPI is Windows-only, so elsewhere the stored credentials come from the legacy plaintext file.
    private void WriteLegacyCredentials(HostCredentials credentials)
    {
        Directory.CreateDirectory(Path.Combine(_folder, "NormeTec"));
        // Deleting the protected file makes the provider read the JSON file instead.
        File.Delete(Path.Combine(_folder, "NormeTec", "host-credentials.dat"));
        File.WriteAllText(Path.Combine(_folder, "NormeTec", "host-credentials.json"), JsonSerializer.Serialize(credentials));
    }
}
