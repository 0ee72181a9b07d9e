namespace AlreLix.Service.Services;

/// <summary>
/// Crash-safe whole-file write used by the JSON stores: a uniquely named temp file is written
/// through to disk, then renamed over the target, so readers see the whole old or the whole new
/// file. Throws on failure; the temp file is removed and the target is left untouched.
/// </summary>
internal static class AtomicFile
{
    public static void WriteAllBytes(string path, ReadOnlySpan<byte> data)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = path + $".tmp.{Guid.NewGuid():N}";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(data);
                fs.Flush(flushToDisk: true);
            }
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* ignore */ }
        }
    }
}
