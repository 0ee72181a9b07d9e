using System;
using System.IO;

namespace AlreLix.Client.Services;

/// <summary>
/// Appends lines to %ProgramData%\AlreLix\logs\client.log in the format IpcClient writes:
/// "[yyyy-MM-dd HH:mm:ss.fff] [category] message". The folder is created on demand and write
/// failures are swallowed, so logging never breaks the caller.
/// </summary>
public static class ClientFileLogger
{
    private static readonly object _fileLock = new();

    public static void Log(string msg) => Write($"[{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] {msg}\r\n");

    public static void Log(string category, string msg) => Write($"[{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] [{category}] {msg}\r\n");

    private static void Write(string line)
    {
        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlreLix", "logs");
            Directory.CreateDirectory(logDir);
            lock (_fileLock)
            {
                File.AppendAllText(Path.Combine(logDir, "client.log"), line);
            }
        }
        catch { }
    }
}
