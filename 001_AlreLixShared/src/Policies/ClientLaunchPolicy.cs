using AlreLix.Shared.Enums;

namespace AlreLix.Shared.Policies;

/// <summary>
/// 客户端启动决策：后台恢复永不显示界面（零打扰），用户主动打开与首次运行显示界面。
/// </summary>
public static class ClientLaunchPolicy
{
    /// <param name="intent">本次启动意图</param>
    /// <param name="anotherInstanceRunning">本会话已有客户端实例在运行（本进程随后退出）</param>
    /// <param name="suppressUi">调用方已知此时不得显示界面</param>
    public static ClientLaunchDecision DecideLaunch(ClientLaunchIntent intent, bool anotherInstanceRunning, bool suppressUi)
    {
        // At most one flag is ever true. For example, BackgroundRecovery gives false/false. Any
        // other intent with suppressUi false gives SendShowUi when another instance runs, and
        // BringToForeground when none does.
        bool showUi = !suppressUi && intent != ClientLaunchIntent.BackgroundRecovery;
        // 已有实例时只能唤醒它显示界面；新实例自己把界面带到前台。
        return new ClientLaunchDecision(
            SendShowUi: showUi && anotherInstanceRunning,
            BringToForeground: showUi && !anotherInstanceRunning);
    }
}

/// <param name="SendShowUi">通过唤醒管道请求已运行的实例显示界面</param>
/// <param name="BringToForeground">本实例显示界面并置于前台</param>
public readonly record struct ClientLaunchDecision(bool SendShowUi, bool BringToForeground);
