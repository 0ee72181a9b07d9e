using AlreLix.Shared.Models;
using Microsoft.Extensions.Logging;

namespace AlreLix.Service.Services;

/// <summary>
/// The service's access to the device credentials at %ProgramData%\AlreLix\device_credentials.json,
/// the file Setup writes and the worker's file watcher watches. Loading never throws: a missing,
/// unreadable or undecryptable file reads as no credentials.
/// </summary>
public sealed class DeviceCredentialsManager
{
    private readonly ILogger<DeviceCredentialsManager>? _logger;

    public string CredentialsPath { get; }

    public DeviceCredentialsManager(ILogger<DeviceCredentialsManager>? logger = null, string? credentialsPath = null)
    {
        _logger = logger;
        CredentialsPath = credentialsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "device_credentials.json");
    }

    public DeviceCredentials? LoadCredentials()
    {
        try
        {
            return DeviceCredentialProtector.LoadCredentials(CredentialsPath);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to load device credentials from {Path}", CredentialsPath);
            return null;
        }
    }

    /// <summary>Throws when the file cannot be written; callers log it.</summary>
    public void SaveCredentials(DeviceCredentials creds)
    {
        DeviceCredentialProtector.SaveCredentials(CredentialsPath, creds);
        DeviceCredentialProtector.SetHardenedFileAcl(CredentialsPath);
    }
}
