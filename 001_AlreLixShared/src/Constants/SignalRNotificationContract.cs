namespace AlreLix.Shared.Constants;

/// <summary>
/// 实时通知通道的约定名称
/// </summary>
public static class SignalRNotificationContract
{
    /// <summary>
    /// 实时通道状态（ClientStateSnapshotDto.RealtimeChannelState 的取值）
    /// </summary>
    public static class Channel
    {
        public const string Ready = "Ready";
        public const string Disconnected = "Disconnected";
    }
}
