namespace AlreLix.Shared.Ipc;

/// <summary>
/// IPC 命令类型
/// </summary>
public enum IpcCommandType
{
    /// <summary>心跳请求</summary>
    Ping,
    /// <summary>心跳响应</summary>
    Pong,
    /// <summary>显示通知</summary>
    ShowNotification,
    /// <summary>关闭通知</summary>
    CloseNotification,
    /// <summary>上报 ACK</summary>
    ReportAck,
    /// <summary>健康检查</summary>
    HealthCheck,
    /// <summary>问候/握手（Worker -> Launcher 首次注册 TaskName）</summary>
    Hello,
    /// <summary>请求检测 TTS（Worker -> Launcher 触发本地引擎可用性检测）</summary>
    TtsCheck,
    /// <summary>TTS 检测结果（Launcher -> Worker 返回本地引擎检测/探测结果）</summary>
    TtsCheckResult
}
