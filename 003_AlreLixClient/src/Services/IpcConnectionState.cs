namespace AlreLix.Client.Services;

/// <summary>
/// State of the pipe link to the service, raised by IpcClient.OnConnectionStateChanged.
/// </summary>
public enum IpcConnectionState
{
    Disconnected,
    Connecting,
    Connected
}
