namespace AlreLix.Shared.Ipc;

/// <summary>
/// 命名管道上的消息信封：每行一个 JSON 对象；PayloadJson 为嵌套的 JSON 字符串，请求/应答以 CorrelationId 配对。
/// </summary>
public class IpcMessage
{
    public IpcCommandType Type { get; set; }
    public string? PayloadJson { get; set; }
    public string? CorrelationId { get; set; }
}
