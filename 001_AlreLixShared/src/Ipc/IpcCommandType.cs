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
    TtsCheckResult,

    // 同一含义的其他名称（别名，线上数值不变）
    /// <summary>同 ShowNotification</summary>
    ReceiveToast = ShowNotification,
    /// <summary>同 ReportAck</summary>
    NotificationAcknowledged = ReportAck,
    /// <summary>同 ReportAck</summary>
    AckStatus = ReportAck,
    /// <summary>同 HealthCheck</summary>
    ReportHealth = HealthCheck,
    /// <summary>同 TtsCheck</summary>
    CheckTts = TtsCheck,

    /// <summary>播放视频（Service -> Client，VideoCommandDto）</summary>
    PlayVideo = 9,
    /// <summary>停止视频（Service -> Client，载荷为 CommandId）</summary>
    StopVideo = 10,
    /// <summary>授权状态更新（Service -> Client，DeviceLicenseStatusDto）</summary>
    UpdateLicenseStatus = 11,
    /// <summary>班级显示名变更（Service -> Client）</summary>
    ClassDisplayNameChanged = 12,
    /// <summary>进入配对模式（Service -> Client，配对码与有效期）</summary>
    EnterPairingMode = 13,
    /// <summary>客户端状态快照推送（Service -> Client，ClientStateSnapshotDto）</summary>
    ClientStateChanged = 14,
    /// <summary>视觉回执（Client -> Service，VisualReceiptIpcDto）</summary>
    ReceiveVisualReceipt = 15,
    /// <summary>视频播放状态上报（Client -> Service，VideoPlaybackStatusReportDto）</summary>
    ReportVideoStatus = 16,
    /// <summary>请求修改班级名（Client -> Service，UpdateClassNameRequestDto）</summary>
    RequestClassNameUpdate = 17,
    /// <summary>修改班级名结果（Service -> Client）</summary>
    UpdateClassNameResponse = 18,
    /// <summary>请求状态快照（Client -> Service，按 CorrelationId 应答）</summary>
    GetClientState = 19,
    /// <summary>状态快照应答（Service -> Client）</summary>
    ClientStateSnapshot = 20,
    /// <summary>请求配对码（Client -> Service）</summary>
    RequestPairingMode = 21,
    /// <summary>配对码应答（Service -> Client）</summary>
    RequestPairingModeResponse = 22,
    /// <summary>请求配对会话（Client -> Service，按 CorrelationId 应答）</summary>
    RequestPairingSession = 23,
    /// <summary>配对会话应答（Service -> Client，PairingSessionDto）</summary>
    PairingSessionResponse = 24,
    /// <summary>绑定状态变更（Service -> Client，Bound/ClassId/ClassDisplayName/TenantId）</summary>
    BindingStatusChanged = 25,
    /// <summary>设备凭据状态（Service -> Client，DeviceId/TenantId/ClassId/HasError，不含令牌）</summary>
    DeviceCredentialsStatus = 26
}
