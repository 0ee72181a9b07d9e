namespace AlreLix.Shared.Models;

/// <summary>
/// 客户端请求修改班级显示名（IPC RequestClassNameUpdate 的载荷）。
/// </summary>
public class UpdateClassNameRequestDto
{
    public string ClassName { get; set; } = string.Empty;
}
