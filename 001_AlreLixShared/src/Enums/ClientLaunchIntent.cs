namespace AlreLix.Shared.Enums;

/// <summary>
/// 服务拉起客户端的意图，决定命令行参数与窗口显示方式
/// </summary>
public enum ClientLaunchIntent
{
    /// <summary>后台恢复：静默拉起，不打扰课堂（不显示界面）</summary>
    BackgroundRecovery = 0,
    /// <summary>用户主动打开：显示界面</summary>
    UserInteractive = 1,
    /// <summary>首次运行（激活后）：显示界面</summary>
    FirstRun = 2,
    /// <summary>同 FirstRun</summary>
    FirstRunActivation = FirstRun,
    /// <summary>同 UserInteractive（引导管道请求显示界面）</summary>
    ShowUi = UserInteractive
}
