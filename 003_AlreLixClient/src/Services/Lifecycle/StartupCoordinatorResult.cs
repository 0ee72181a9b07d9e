namespace AlreLix.Client.Services.Lifecycle;

/// <summary>
/// Outcome of a relay start (the client run without an IPC token). App exits with 0 for the first
/// three and 1 for the others.
/// </summary>
public enum StartupCoordinatorResult
{
    ClientAlreadyRunning,
    ClientLaunchedAndWoken,
    RepairedAndLaunched,
    /// <summary>The user refused the administrator prompt of the repair.</summary>
    RepairDeclined,
    /// <summary>The repair ran but the client still could not be started.</summary>
    RepairFailed
}
