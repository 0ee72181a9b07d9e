using System;
using System.IO;
using System.Text.Json;

namespace AlreLix.Client.Config;

/// <summary>
/// Client settings from "AlreLix" in appsettings.json beside the client; missing values keep
/// their defaults.
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// Folder for the speech temp files; a relative path is taken under the client's folder. The
    /// default is in the user's temp folder, because the install folder is not writable for the
    /// user the client runs as.
    /// </summary>
    public string TempFolder { get; private set; } = Path.Combine(Path.GetTempPath(), "AlreLix", "tts");

    public static Settings Load()
    {
        var settings = new Settings();
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (!File.Exists(path)) return settings;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("AlreLix", out var section) &&
                section.TryGetProperty("TempFolder", out var folder) &&
                !string.IsNullOrWhiteSpace(folder.GetString()))
            {
                settings.TempFolder = folder.GetString()!;
            }
        }
        catch
        {
            // An unreadable file keeps the defaults.
        }
        return settings;
    }
}
