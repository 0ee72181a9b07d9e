namespace AlreLix.Shared.Constants;

/// <summary>
/// 服务端 HTTP 接口路径（相对服务器根地址）
/// </summary>
public static class AlreLixApiRoutes
{
    /// <summary>设备所属租户的班级目录（TenantCatalogDto）</summary>
    public const string DeviceCatalog = "/api/device/catalog";
}
