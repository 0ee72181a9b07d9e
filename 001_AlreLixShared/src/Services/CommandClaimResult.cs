namespace AlreLix.Shared.Services;

/// <summary>
/// 命令幂等防重结果
/// </summary>
public enum CommandClaimResult
{
    /// <summary>已认领，可执行</summary>
    Claimed,
    /// <summary>已完成（无需重放）</summary>
    AlreadyCompleted,
    /// <summary>同一 CommandId 正在执行中，跳过重复执行</summary>
    InFlight,
    /// <summary>存储访问失败（按至多一次处理，跳过执行）</summary>
    StorageError
}
