/*
 * Request and reply shapes for device activation: the request pre-fills the local machine name and
 * a fixed client version, and the reply carries the issued identifiers and token or an error
 * message.
 */
namespace AlreLix.Shared.Models;

public class DeviceActivationRequestDto
{
    public string ActivationCode { get; set; } = string.Empty;
    public string Hostname { get; set; } = Environment.MachineName;
    public string ClientVersion { get; set; } = "2.1.0";
    public string InstallationId { get; set; } = string.Empty;
}

public class DeviceActivationResultDto
{
    public bool Success { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceToken { get; set; }
    public string? TenantId { get; set; }
    public string? ClassId { get; set; }
    public string? ClassDisplayName { get; set; }
    public string? ErrorMessage { get; set; }
}
