namespace AlreLix.Shared.Models;

/// <summary>
/// 设备所属租户的班级目录（GET AlreLixApiRoutes.DeviceCatalog 的响应）。
/// </summary>
public class TenantCatalogDto
{
    /// <summary>
    /// Nullable, so readers check it before searching for a class.
    /// </summary>
    public List<ClassItem>? Classes { get; set; }
}

public class ClassItem
{
    /// <summary>
    /// The service looks up classes by exact, case-sensitive equality on this id.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
}
