namespace AlreLix.Client.ViewModels;

/// <summary>Page shown in DeviceStatusWindow.</summary>
public enum ClientPage
{
    /// <summary>Unbound device: get a pairing code.</summary>
    Pairing,
    /// <summary>Bound device: running status.</summary>
    Running
}
