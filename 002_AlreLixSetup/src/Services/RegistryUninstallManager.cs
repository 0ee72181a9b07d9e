/*
 * Creates and removes the Windows "installed programs" entry for the product under a fixed HKLM
 * Uninstall key. Both methods swallow every error.
 */
using Microsoft.Win32;

namespace AlreLix.Setup.Services;

public class RegistryUninstallManager
{
    private const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AlreLix";

    /// <summary>
    /// The UninstallString passes /uninstall to the copied executable, and DisplayIcon points at
    /// the client's first icon resource.
    /// </summary>
    public static void RegisterUninstall(string installDir, string uninstallExePath, string clientExePath)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(UninstallRoot);
            if (key == null) return;

            key.SetValue("DisplayName", "AlreLix 教室大屏播报终端");
            key.SetValue("DisplayVersion", "2.1.0");
            key.SetValue("Publisher", "AlreLix Inc.");
            key.SetValue("InstallLocation", installDir);
            key.SetValue("UninstallString", $"\"{uninstallExePath}\" /uninstall");
            key.SetValue("DisplayIcon", $"\"{clientExePath}\",0");
            // The DWORD flags hide the Modify option, while 0 leaves Repair available.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 0, RegistryValueKind.DWord);
        }
        catch { }
    }

    public static void UnregisterUninstall()
    {
        try
        {
            // Passing false means a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallRoot, false);
        }
        catch { }
    }
}
