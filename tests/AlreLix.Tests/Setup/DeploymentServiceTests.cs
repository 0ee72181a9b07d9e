/*
 * DeploymentService keeps its data folder and file paths in static settable properties. The
 * constructor points them at a unique temp folder, and Dispose restores the earlier values and
 * deletes the folder. Tests write through one service instance and read through another, so what
 * they check comes from the files.
 */
using AlreLix.Setup.Services;
using AlreLix.Shared.Models;
using Xunit;

namespace AlreLix.Tests.Setup;

/// <summary>
/// Installer state and credentials as MainWindow uses them. DeploymentService keeps its files under
/// %ProgramData%\AlreLix (/usr/share/AlreLix here), so each test points it at a temp folder.
/// </summary>
public class DeploymentServiceTests : IDisposable
{
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "alrelix-setup-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the paths as they were
    /// before the constructor changes them.
    /// </summary>
    private readonly (string, string, string) _saved = (DeploymentService.DataDir, DeploymentService.CredentialsPath, DeploymentService.InstallerStatePath);

    public DeploymentServiceTests()
    {
        DeploymentService.DataDir = _dataDir;
        DeploymentService.CredentialsPath = Path.Combine(_dataDir, "device_credentials.json");
        DeploymentService.InstallerStatePath = Path.Combine(_dataDir, "installer_state.json");
    }

    public void Dispose()
    {
        (DeploymentService.DataDir, DeploymentService.CredentialsPath, DeploymentService.InstallerStatePath) = _saved;
        // The folder may not exist if a test never wrote anything.
        if (Directory.Exists(_dataDir)) Directory.Delete(_dataDir, true);
    }

    [Fact]
    public void InstallationIdIsKeptAcrossRuns()
    {
        // The first call creates an installation id. It is saved together with an activation code,
        // then read back by a separate instance.
        var first = new DeploymentService().GetOrCreateInstallerState();
        first.ActivationCode = "H8K4-29DP";
        new DeploymentService().SaveInstallerState(first);

        var second = new DeploymentService().GetOrCreateInstallerState();

        Assert.StartsWith("inst_", first.InstallationId);
        Assert.Equal(first.InstallationId, second.InstallationId);
        Assert.Equal("H8K4-29DP", second.ActivationCode);
    }

    [Fact]
    public void SavedCredentialsComeBackAsExistingBinding()
    {
        var service = new DeploymentService();
        // With no credentials file, there is no existing binding.
        Assert.Null(service.CheckExistingBinding());

        service.SaveDeviceCredentials(new DeviceActivationResultDto
        {
            Success = true, DeviceId = "dev-1", DeviceToken = "tok-1", TenantId = "t-1", ClassId = "c-1", ClassDisplayName = "三年二班"
        }, "http://127.0.0.1:5080");
        // A separate instance reads the binding back from the credentials file written just
        // before.
        var binding = new DeploymentService().CheckExistingBinding();

        Assert.NotNull(binding);
        Assert.Equal(("dev-1", "tok-1", "t-1", "c-1", "三年二班"),
            (binding.DeviceId, binding.DeviceToken, binding.TenantId, binding.ClassId, binding.ClassDisplayName));
    }
}
