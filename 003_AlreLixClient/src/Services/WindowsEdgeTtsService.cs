using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace AlreLix.Client.Services;

/// <summary>
/// Online neural voice (Edge TTS). The worker program packaged beside the client,
/// tts\edge-tts.exe, synthesises the text to an MP3 file over its WebSocket link; the MP3 is then
/// decoded to a PCM WAV that SoundPlayer can play. Without the worker every call says so and
/// returns false, and AudioTtsService speaks through SAPI instead.
/// </summary>
public static class WindowsEdgeTtsService
{
    /// <summary>Path checked by the last availability check; null before the first one.</summary>
    internal static string? _lastWorkerFilePath;

    /// <summary>Set while local SAPI interactive recitation is active; AudioTtsService routes one message to SAPI and clears it.</summary>
    internal static volatile bool _isInteractiveSpeechActive;

    /// <summary>Hosts under which the worker subprocess is not started (a development or console host).</summary>
    private static readonly string[] ServiceHostNames = { "dotnet", "cmd", "wt", "conhost" };

    private static readonly TimeSpan WorkerTimeout = TimeSpan.FromSeconds(30);

    public static bool CheckWsSubprocessAvailability()
    {
        _lastWorkerFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tts", "edge-tts.exe");
        if (!File.Exists(_lastWorkerFilePath)) return false;
        string host = Process.GetCurrentProcess().ProcessName;
        return !ServiceHostNames.Contains(host, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Synthesises a short test phrase and records the outcome in logs\tts_capabilities.json, which
    /// AudioTtsService reads before each message to skip this probe once it has succeeded.
    /// </summary>
    public static async Task TryConnectToWsEngineAsync()
    {
        string probeWav = Path.Combine(Path.GetTempPath(), "alrelix_tts_probe_" + Guid.NewGuid().ToString("N") + ".wav");
        bool detected = false;
        try
        {
            detected = await SynthesizeWebSocketBinaryAsync("测试", probeWav, "zh-CN-XiaoxiaoNeural", CancellationToken.None);
        }
        finally
        {
            TryDelete(probeWav);
            TryDelete(Path.ChangeExtension(probeWav, ".mp3"));
        }

        try
        {
            string logsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            Directory.CreateDirectory(logsDir);
            File.WriteAllText(Path.Combine(logsDir, "tts_capabilities.json"), System.Text.Json.JsonSerializer.Serialize(new { dynamicCapabilityDetected = detected }));
        }
        catch (Exception ex)
        {
            Log($"Failed to write tts_capabilities.json: {ex.Message}");
        }
        Log($"Capability probe finished: dynamicCapabilityDetected={detected}");
    }

    /// <summary>
    /// Runs the worker to write "<paramref name="outWavPath"/> with .mp3" and decodes it to
    /// <paramref name="outWavPath"/>. Returns false when the worker is absent, fails, or times out.
    /// </summary>
    public static async Task<bool> SynthesizeWebSocketBinaryAsync(string text, string outWavPath, string voice, CancellationToken ct)
    {
        if (!CheckWsSubprocessAvailability())
        {
            Log($"Edge TTS worker not available ({_lastWorkerFilePath}); online voice skipped.");
            return false;
        }

        string mp3Path = Path.ChangeExtension(outWavPath, ".mp3");
        var psi = new ProcessStartInfo(_lastWorkerFilePath!)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        foreach (var arg in new[] { "--voice", voice, "--text", text, "--write-media", mp3Path }) psi.ArgumentList.Add(arg);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(WorkerTimeout);
        using var process = Process.Start(psi);
        if (process == null) return false;
        var stderr = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch { }
            Log(ct.IsCancellationRequested ? "Edge TTS synthesis cancelled." : $"Edge TTS worker timed out after {WorkerTimeout.TotalSeconds}s.");
            return false;
        }

        if (process.ExitCode != 0 || !File.Exists(mp3Path))
        {
            Log($"Edge TTS worker failed: exit={process.ExitCode}, {await stderr}");
            return false;
        }

        var decode = AudioTtsService.DecodeSeamForTest ?? DecodeMp3ToPcmWavAsync;
        var result = await decode(mp3Path, outWavPath, ct);
        if (!result.Success) Log($"MP3 to PCM WAV decode failed: {result.Error}");
        return result.Success;
    }

    /// <summary>Decodes an MP3 file to a 16-bit PCM WAV file (ACM MP3 decoder of Windows).</summary>
    internal static Task<Mp3PcmWavDecodeResult> DecodeMp3ToPcmWavAsync(string mp3Path, string wavPath, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            try
            {
                using var reader = new Mp3FileReaderBase(mp3Path, format => new AcmMp3FrameDecompressor(format));
                WaveFileWriter.CreateWaveFile(wavPath, reader);
                return new Mp3PcmWavDecodeResult(true, null);
            }
            catch (Exception ex)
            {
                return new Mp3PcmWavDecodeResult(false, ex.Message);
            }
        }, ct);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void Log(string msg) => ClientFileLogger.Log("WindowsEdgeTtsService", msg);
}

/// <summary>Outcome of decoding the worker's MP3 to PCM WAV; Error says why it failed.</summary>
public readonly record struct Mp3PcmWavDecodeResult(bool Success, string? Error);
