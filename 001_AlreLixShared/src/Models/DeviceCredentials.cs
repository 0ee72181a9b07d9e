namespace AlreLix.Shared.Models;

/// <summary>
/// 设备身份凭据：安装程序激活后写入 %ProgramData%\AlreLix\device_credentials.json，服务读取并维护。
/// ClassId / ClassDisplayName 在服务端解除绑定后置为 null。
/// </summary>
public class DeviceCredentials
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceToken { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    /// <summary>
    /// The service sets this from DeviceBindingUpdated and clears it, with ClassDisplayName, when
    /// the server reports that no binding is active.
    /// </summary>
    public string? ClassId { get; set; }
    public string? ClassDisplayName { get; set; }
    /// <summary>
    /// Passed as a fallback candidate when the service resolves the class name forwarded to the
    /// client.
    /// </summary>
    public string? TeacherName { get; set; }
    public DateTimeOffset ActivatedAt { get; set; }
    public DateTimeOffset? RegisteredAtUtc { get; set; }
    public DateTimeOffset? ModifiedAtUtc { get; set; }
    /// <summary>最近一次取到的班级目录，目录接口不可达时作为回退。</summary>
    public List<ClassItem>? CachedClasses { get; set; }
}
