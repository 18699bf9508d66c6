/*
 * Keeps the host's partner id, password and device uid in a per-user file under local application
 * data, encrypted with Windows DPAPI for the current user. It also registers or rotates those
 * credentials against the signaling server over HTTP. LoadOrCreateHostCredentials reads the
 * encrypted file first, then migrates an older plaintext JSON file, and otherwise returns a blank
 * id and password with only a device uid. The device uid comes, in order, from an environment
 * variable, the encrypted file, a separate text file, or a freshly generated value. Registration
 * and rotation both post JSON to URLs derived from the signaling endpoint and overwrite the stored
 * credentials with the server's reply.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace NormeTec.Desktop.UI;

/// <summary>
/// An empty PartnerId or Password means the host has no usable stored registration; the loaders
/// treat such entries as absent.
/// </summary>
public sealed record HostCredentials(string PartnerId, string Password, string DeviceUid);

public static class HostCredentialsProvider
{
    private const string HostCredentialsFileName = "host-credentials.dat";
    /// <summary>
    /// The plaintext legacy file is only ever read and then deleted after migration; nothing here
    /// writes it.
    /// </summary>
    private const string LegacyHostCredentialsFileName = "host-credentials.json";

    public static HostCredentials LoadOrCreateHostCredentials()
    {
        var path = GetHostCredentialsFilePath();
        if (TryLoadHostCredentials(path, out var credentials))
        {
            return credentials;
        }

        var legacyPath = GetLegacyHostCredentialsFilePath();
        if (TryLoadLegacyPlaintextCredentials(legacyPath, out var legacyCredentials))
        {
            // Deleted only after the encrypted copy is written; after a failed save the legacy file
            // stays and is read again next time.
            if (TrySaveHostCredentials(path, legacyCredentials))
            {
                TryDeleteFile(legacyPath);
            }

            return legacyCredentials;
        }

        // Neither file held usable credentials, so blanks are returned with a uid and the caller
        // can register; only GetDeviceUid may write anything here.
        var deviceUid = GetDeviceUid();
        return new HostCredentials(string.Empty, string.Empty, deviceUid);
    }

    public static void SaveHostCredentials(HostCredentials credentials)
    {
        // The success flag is dropped, so a failed save goes unnoticed by callers of this method.
        TrySaveHostCredentials(GetHostCredentialsFilePath(), credentials);
    }

    public static string GetDeviceUid()
    {
        // An environment override wins over every stored source and is never written to disk.
        var envDeviceUid = Environment.GetEnvironmentVariable("NORMETEC_DEVICE_UID");
        if (!string.IsNullOrWhiteSpace(envDeviceUid))
        {
            return envDeviceUid;
        }

        // fillDeviceUid is false because filling a blank uid would call this method again and
        // recurse without end.
        if (TryLoadHostCredentials(GetHostCredentialsFilePath(), out var persistedCredentials, fillDeviceUid: false)
            && !string.IsNullOrWhiteSpace(persistedCredentials.DeviceUid))
        {
            return persistedCredentials.DeviceUid;
        }

        var uidPath = GetDeviceUidFilePath();
        try
        {
            // Read errors fall through to generating a new uid.
            if (File.Exists(uidPath))
            {
                var existing = File.ReadAllText(uidPath).Trim();
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    return existing;
                }
            }
        }
        catch
        {
        }

        return CreateAndPersistDeviceUid(uidPath);
    }

    private static string CreateAndPersistDeviceUid(string uidPath)
    {
        // Produces "desktop:" followed by 32 hex digits, since the N format omits hyphens.
        var generated = $"desktop:{Guid.NewGuid():N}";
        try
        {
            // A write failure is ignored, so this uid is returned but a later call may generate a
            // different one.
            Directory.CreateDirectory(Path.GetDirectoryName(uidPath)!);
            File.WriteAllText(uidPath, generated);
        }
        catch
        {
        }

        return generated;
    }

    private static string GetDeviceUidFilePath()
    {
        var baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(baseDirectory, "NormeTec", "device-uid.txt");
    }

    public static async Task<HostCredentials> RegisterHostAsync(string signalingEndpoint)
    {
        // Public entry point; it allows one recovery attempt after a 401 response.
        return await RegisterHostAsync(signalingEndpoint, true);
    }

    private static async Task<HostCredentials> RegisterHostAsync(
        string signalingEndpoint,
        bool allowRecovery)
    {
        // Captured before loading so it can stand in if the server's reply has a null deviceUid.
        var deviceUid = GetDeviceUid();
        var existing = LoadOrCreateHostCredentials();
        var enrollmentToken = Environment.GetEnvironmentVariable("NORMETEC_HOST_ENROLLMENT_TOKEN");
        // The stored password and the enrollment token are sent only when non-blank, and as null
        // otherwise.
        var request = new
        {
            deviceUid,
            hostname = Environment.MachineName,
            displayName = Environment.MachineName,
            os = Environment.OSVersion.Platform.ToString(),
            osVersion = Environment.OSVersion.VersionString,
            architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
            appVersion = typeof(HostCredentialsProvider).Assembly.GetName().Version?.ToString() ?? "unknown",
            uiVersion = "1.0.0",
            password = string.IsNullOrWhiteSpace(existing.Password) ? null : existing.Password,
            enrollmentToken = string.IsNullOrWhiteSpace(enrollmentToken) ? null : enrollmentToken
        };

        var baseUrl = signalingEndpoint
            .Replace("/api/v1/signal", "")
            .Replace("ws://", "http://")
            .Replace("wss://", "https://");

        using var client = new System.Net.Http.HttpClient();
        var json = JsonSerializer.Serialize(request);
        var content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");

        var response = await client.PostAsync(baseUrl + "/api/v1/hosts/register", content);
        // On 401 the local identity is discarded: the encrypted credentials are deleted and a new
        // uid is written to the uid file, so the retry registers as a new device. This is skipped
        // when the uid comes from the environment variable, because a new file uid would never be
        // used.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
            && allowRecovery
            && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("NORMETEC_DEVICE_UID")))
        {
            TryDeleteFile(GetHostCredentialsFilePath());
            CreateAndPersistDeviceUid(GetDeviceUidFilePath());
            // With allowRecovery false, a second 401 is not retried and ends in the failure branch
            // below.
            return await RegisterHostAsync(signalingEndpoint, false);
        }

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"Host registration failed: {response.StatusCode} {errorBody}");
        }

        var responseJson = await response.Content.ReadAsStringAsync();
        using var document = JsonDocument.Parse(responseJson);
        var root = document.RootElement;

        // GetProperty throws if a field is missing from the reply; a JSON null becomes an empty
        // string, or the locally computed uid for deviceUid.
        var credentials = new HostCredentials(
            root.GetProperty("partnerId").GetString() ?? string.Empty,
            root.GetProperty("password").GetString() ?? string.Empty,
            root.GetProperty("deviceUid").GetString() ?? deviceUid);

        // The reply replaces any stored credentials, including the password sent in the request.
        SaveHostCredentials(credentials);
        return credentials;
    }

    public static async Task<HostCredentials> RotatePasswordAsync(string signalingEndpoint)
    {
        var deviceUid = GetDeviceUid();
        var existing = LoadOrCreateHostCredentials();
        // Rotation authenticates with the current password, so it needs credentials from an
        // earlier registration.
        if (string.IsNullOrWhiteSpace(existing.Password))
        {
            throw new InvalidOperationException("Cannot rotate password without the current host password.");
        }

        var request = new
        {
            deviceUid,
            currentPassword = existing.Password
        };

        var baseUrl = signalingEndpoint
            .Replace("/api/v1/signal", "")
            .Replace("ws://", "http://")
            .Replace("wss://", "https://");

        using var client = new System.Net.Http.HttpClient();
        var json = JsonSerializer.Serialize(request);
        var content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");

        // The response reply is only saved on success; on failure the old stored password is kept.
        var response = await client.PostAsync(baseUrl + "/api/v1/hosts/rotate-password", content);
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"Password rotation failed: {response.StatusCode} {errorBody}");
        }

        var responseJson = await response.Content.ReadAsStringAsync();
        using var document = JsonDocument.Parse(responseJson);
        var root = document.RootElement;

        var updated = new HostCredentials(
            root.GetProperty("partnerId").GetString() ?? string.Empty,
            root.GetProperty("password").GetString() ?? string.Empty,
            root.GetProperty("deviceUid").GetString() ?? deviceUid);

        SaveHostCredentials(updated);
        return updated;
    }

    /// <summary>
    /// Any failure, including a file encrypted by another Windows user, returns false rather than
    /// throwing. Entries without id or password count as absent. A blank stored uid is filled from
    /// GetDeviceUid unless fillDeviceUid is false, as GetDeviceUid itself asks.
    /// </summary>
    private static bool TryLoadHostCredentials(string path, out HostCredentials credentials, bool fillDeviceUid = true)
    {
        // The out value stays blank on every false return.
        credentials = new HostCredentials(string.Empty, string.Empty, string.Empty);

        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            var encrypted = File.ReadAllBytes(path);
            var plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(plain);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var stored = JsonSerializer.Deserialize<HostCredentials>(json, options);
            if (stored is null || string.IsNullOrWhiteSpace(stored.PartnerId) || string.IsNullOrWhiteSpace(stored.Password))
            {
                return false;
            }

            // Only the uid is changed in the copy; id and password come from the file as stored.
            credentials = stored with
            {
                DeviceUid = string.IsNullOrWhiteSpace(stored.DeviceUid) && fillDeviceUid ? GetDeviceUid() : stored.DeviceUid
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryLoadLegacyPlaintextCredentials(string path, out HostCredentials credentials)
    {
        credentials = new HostCredentials(string.Empty, string.Empty, string.Empty);

        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            var json = File.ReadAllText(path);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var stored = JsonSerializer.Deserialize<HostCredentials>(json, options);
            if (stored is null || string.IsNullOrWhiteSpace(stored.PartnerId) || string.IsNullOrWhiteSpace(stored.Password))
            {
                return false;
            }

            // Unlike the encrypted loader, this always fills a blank uid, which cannot recurse
            // because GetDeviceUid never reads the legacy file.
            credentials = stored with
            {
                DeviceUid = string.IsNullOrWhiteSpace(stored.DeviceUid) ? GetDeviceUid() : stored.DeviceUid
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Save failures are swallowed and reported as false; callers still get the credentials back
    /// but they will not survive a restart.
    /// </summary>
    private static bool TrySaveHostCredentials(string path, HostCredentials credentials)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(credentials, new JsonSerializerOptions { WriteIndented = false });
            var plain = Encoding.UTF8.GetBytes(json);
            // CurrentUser scope means only the same Windows account can decrypt the file later.
            var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            // Overwrites any existing file, so the last save wins.
            File.WriteAllBytes(path, encrypted);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Errors such as a locked file are ignored, and callers cannot tell whether the file is gone.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shares the NormeTec folder with the uid file and the legacy file.
    /// </summary>
    private static string GetHostCredentialsFilePath()
    {
        var baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(baseDirectory, "NormeTec", HostCredentialsFileName);
    }

    private static string GetLegacyHostCredentialsFilePath()
    {
        var baseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(baseDirectory, "NormeTec", LegacyHostCredentialsFileName);
    }
}
