using System;

namespace AlreLix.Client.Services;

/// <summary>
/// Hooks raised when the local audio engine has to stand in for the online voice.
/// </summary>
public static class LocalVoiceFallbackReporter
{
    public static Action? OnLocalAudioEngineFallbackDetected { get; set; } =
        () => ClientFileLogger.Log("AudioEngine", "Online voice bypassed; local SAPI engine used.");
}
