/*
 * Runs the setup wizard window in two modes: a fresh install that activates the device against the
 * cloud server with a code, and an upgrade or repair that reuses the binding found locally when
 * the window loads. On load the window looks for an existing binding and, if it has a class
 * display name, preselects upgrade mode and fills in the installed server URL. The action button
 * then runs six steps in order: get activation data, deploy binaries, save credentials, install
 * and start the service, clean startup entries and register uninstall information, and run a
 * health check. Activation results are kept in fields, so a retry after a later failure skips the
 * server call. After a finished run, the same button exits the application.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AlreLix.Setup.Services;
using AlreLix.Shared.Models;

namespace AlreLix.Setup
{
    /// <summary>
    /// 班级通安装向导主窗口 (双模式: 全新安装 / 仅升级修复)
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both services live as long as the window does. The deployment service is used at load
        /// and again in several install steps.
        /// </summary>
        private readonly DeploymentService _deploymentService = new();
        private readonly SelfCheckService _selfCheckService = new();

        /// <summary>
        /// Set once in MainWindow_Loaded. When it is null, upgrade mode stays off even if the
        /// checkbox is ticked (see isUpgradeMode in BtnAction_Click).
        /// </summary>
        private DeviceCredentials? _existingCredentials = null;
        /// <summary>
        /// Holds the last successful server activation and the code that produced it. A retry with
        /// the same code reuses this result in step 1, while a different code triggers a new
        /// activation.
        /// </summary>
        private DeviceActivationResultDto? _pendingActivationResult = null;
        private string? _pendingActivationCode = null;
        /// <summary>
        /// Set only after every step has finished. It turns BtnAction_Click into an application
        /// shutdown.
        /// </summary>
        private bool _isComplete;

        public MainWindow()
        {
            InitializeComponent();
            // Binding detection waits until the window has loaded, after InitializeComponent has
            // created the controls it updates.
            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 启动时自动检查本地是否已绑定班级 (用于增量升级型安装/重装)
            _existingCredentials = _deploymentService.CheckExistingBinding();
            // A binding with no display name is treated as absent here: the panel stays hidden and
            // the box stays unchecked, yet _existingCredentials still holds the object.
            if (_existingCredentials != null && !string.IsNullOrEmpty(_existingCredentials.ClassDisplayName))
            {
                BorderExistingBinding.Visibility = Visibility.Visible;
                TxtExistingBinding.Text = $"💡 检测到本机已绑定：【{_existingCredentials.ClassDisplayName}】";
                // Upgrade is preselected and the code box is disabled, because the stored
                // credentials take the place of activation.
                ChkUseExisting.IsChecked = true;
                BtnAction.Content = "升级/修复已有安装";
                TxtActivationCode.IsEnabled = false;
                // 升级沿用已安装服务的云端地址, 除非操作员另行填写
                var installedServerUrl = _deploymentService.ReadInstalledServerUrl();
                // Only a non-blank installed URL replaces the box's text, so a missing or empty
                // value leaves the existing text in place.
                if (!string.IsNullOrWhiteSpace(installedServerUrl))
                {
                    TxtServerUrl.Text = installedServerUrl;
                }
            }
        }

        /// <summary>
        /// 输入框自动分段转大写 (XXXX-XXXX)
        /// </summary>
        private void TxtActivationCode_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The box uppercases input already; ToUpperInvariant here only affects the comparison.
            // A dash is added once the fourth character arrives, e.g. "H8K4" becomes "H8K4-".
            // Only typing adds it, so deleting back past the dash leaves it deleted.
            var text = TxtActivationCode.Text.ToUpperInvariant();
            // The Contains check prevents a second dash. Because the length must be exactly 4, a
            // longer pasted code is left unchanged.
            if (text.Length == 4 && !text.Contains("-") && e.Changes.Any(c => c.AddedLength > 0))
            {
                TxtActivationCode.Text = text + "-";
                // Setting Text moves the caret to the start, so it is put back after the dash. The
                // assignment raises this handler again, where the dash keeps the condition false.
                TxtActivationCode.CaretIndex = TxtActivationCode.Text.Length;
            }
        }

        /// <summary>
        /// “使用现有绑定”复选框选中/取消事件
        /// </summary>
        private void ChkUseExisting_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // This changes only the code box and the button label. The mode actually used is
            // decided again in BtnAction_Click from this box and _existingCredentials.
            if (ChkUseExisting.IsChecked == true)
            {
                TxtActivationCode.IsEnabled = false;
                BtnAction.Content = "升级/修复已有安装";
            }
            else
            {
                TxtActivationCode.IsEnabled = true;
                BtnAction.Content = "立即安装并上线";
            }
        }

        private async void BtnAction_Click(object sender, RoutedEventArgs e)
        {
            // 如果安装已完成, 点击按钮后退出向导
            if (_isComplete)
            {
                Application.Current.Shutdown();
                return;
            }

            string code = TxtActivationCode.Text.Trim().ToUpperInvariant();
            // Upgrade needs both the tick and credentials found at load. With the box ticked but
            // no binding, the run falls back to activation and needs a code.
            bool isUpgradeMode = ChkUseExisting.IsChecked == true && _existingCredentials != null;
            string serverUrl = TxtServerUrl.Text.Trim();

            // In upgrade mode the code is ignored, so an empty box is accepted. The code's length
            // and format are not checked here.
            if (!isUpgradeMode && string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show("请输入 8 位班级激活码 (例如：H8K4-29DP)", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 切换到进度面板
            PanelInput.Visibility = Visibility.Collapsed;
            PanelProgress.Visibility = Visibility.Visible;
            BtnBack.Visibility = Visibility.Collapsed;
            // The button stays disabled until the run ends in success or in ShowError, which stops
            // a second click from starting this async handler again.
            BtnAction.IsEnabled = false;
            BorderError.Visibility = Visibility.Collapsed;

            try
            {
                // [Step 1] 激活校验 / 读取现有绑定
                Step1Icon.Text = "⏳";
                Step1Text.Text = "正在连接云端服务器，校验激活码并获取班级归属...";

                DeviceActivationResultDto activationResult;
                if (isUpgradeMode)
                {
                    // Builds a successful result from the stored credentials, so later steps
                    // handle upgrade and fresh activation the same way, and no server call is
                    // made.
                    activationResult = new DeviceActivationResultDto
                    {
                        Success = true,
                        DeviceId = _existingCredentials!.DeviceId,
                        DeviceToken = _existingCredentials.DeviceToken,
                        TenantId = _existingCredentials.TenantId,
                        ClassId = _existingCredentials.ClassId,
                        ClassDisplayName = _existingCredentials.ClassDisplayName
                    };
                    Step1Icon.Text = "✅";
                    Step1Text.Text = $"使用现有绑定: 【{activationResult.ClassDisplayName}】";
                }
                else if (_pendingActivationResult != null && _pendingActivationCode == code)
                {
                    // Reached on a retry with the same code after an earlier run activated and
                    // then failed in a later step; the server is not asked again.
                    activationResult = _pendingActivationResult;
                    Step1Icon.Text = "✅";
                    Step1Text.Text = $"继续使用已激活凭据: 【{activationResult.ClassDisplayName}】";
                }
                else
                {
                    // The state is saved with the code before the network call, so the code is
                    // recorded even if activation then fails.
                    var state = _deploymentService.GetOrCreateInstallerState();
                    state.ActivationCode = code;
                    _deploymentService.SaveInstallerState(state);

                    var activationSvc = new ActivationService(serverUrl);
                    // ActivateAsync reports network and HTTP failures through Success and
                    // ErrorMessage rather than by throwing, so the check below covers them.
                    activationResult = await activationSvc.ActivateAsync(code, state.InstallationId);

                    if (!activationResult.Success)
                    {
                        Step1Icon.Text = "❌";
                        Step1Text.Text = "云端激活校验失败";
                        ShowError(activationResult.ErrorMessage ?? "激活失败，请检查激活码或网络。");
                        // ShowError turns the button into Retry and keeps the progress panel
                        // visible; the input panel comes back only through Back.
                        return;
                    }

                    // Cached before any further step, so a failure in steps 2 to 6 can be retried
                    // without activating again.
                    _pendingActivationResult = activationResult;
                    _pendingActivationCode = code;

                    state.DeviceId = activationResult.DeviceId;
                    state.ActivationCompleted = true;
                    _deploymentService.SaveInstallerState(state);
                    _deploymentService.SaveDeviceCredentials(activationResult, serverUrl);

                    Step1Icon.Text = "✅";
                    Step1Text.Text = $"激活成功: 【{activationResult.ClassDisplayName}】";
                }

                // [Step 2] 部署核心程序二进制文件 (解压覆盖)
                Step2Icon.Text = "⏳";
                Step2Text.Text = "正在解压并部署核心程序包...";
                // Deployment and service installation run on worker threads so the window stays
                // responsive; the UI updates after each await run back on the UI thread.
                await Task.Run(() => _deploymentService.DeployBinaries());
                Step2Icon.Text = "✅";
                Step2Text.Text = "核心文件部署完成 (C:\\Program Files\\AlreLix)";

                // [Step 3] 配置设备身份 (DPAPI 加密落盘)
                Step3Icon.Text = "⏳";
                Step3Text.Text = "正在写入设备安全凭据与权限...";
                // Credentials are written again after deployment. In upgrade mode this is the only
                // place they are saved, and it uses the current server URL box.
                _deploymentService.SaveDeviceCredentials(activationResult, serverUrl);
                Step3Icon.Text = "✅";
                Step3Text.Text = "设备安全凭据已保存 (C:\\ProgramData\\AlreLix)";

                // [Step 4] 安装并启动 Windows Service 系统守护服务
                Step4Icon.Text = "⏳";
                Step4Text.Text = "正在注册 Windows Service 守护进程并配置崩溃自愈...";
                // The executable paths come from static directories on DeploymentService, the same
                // ones used when registering uninstall information below.
                string serviceExe = Path.Combine(DeploymentService.ServiceDir, "AlreLix.Service.exe");
                await Task.Run(() => WindowsServiceManager.InstallAndStartService(serviceExe));
                Step4Icon.Text = "✅";
                Step4Text.Text = "Windows 守护服务已启动 (开机自动运行 / 崩溃 5s 自动恢复)";

                // [Step 5] 清理遗留启动项, 注册服务模式 + 卸载项
                Step5Icon.Text = "⏳";
                Step5Text.Text = "正在清理遗留启动项并验证守护服务监管...";
                string clientExe = Path.Combine(DeploymentService.ClientDir, "AlreLix.Client.exe");
                string uninstallExe = Path.Combine(DeploymentService.InstallDir, "Uninstall.exe");

                // 清理遗留的自启项, 客户端改由守护服务拉起
                StartupManager.CleanupLegacyStartupEntries();

                RegistryUninstallManager.RegisterUninstall(
                    DeploymentService.InstallDir,
                    uninstallExe,
                    clientExe);

                Step5Icon.Text = "✅";
                Step5Text.Text = "遗留启动项已清理，客户端由守护服务安全监管拉起";

                // [Step 6] 运行全链路健康检查
                Step6Icon.Text = "⏳";
                Step6Text.Text = "正在执行全链路健康检查...";
                // A report that does not pass every check only changes the icon to a warning; the
                // install still completes.
                var report = await _selfCheckService.RunSelfCheckAsync(activationResult.ClassDisplayName, null, 15);

                if (report.AllPassed)
                {
                    Step6Icon.Text = "✅";
                    Step6Text.Text = report.Details ?? "全链路健康检查通过";
                }
                else
                {
                    Step6Icon.Text = "⚠️";
                    Step6Text.Text = report.Details ?? "全链路健康检查未完全通过";
                }

                // The one-second pause leaves the final step states visible before the panel
                // switches.
                await Task.Delay(1000);

                // 切到成功面板
                PanelProgress.Visibility = Visibility.Collapsed;
                PanelComplete.Visibility = Visibility.Visible;
                // The school summary shows TenantId, which in upgrade mode comes from the stored
                // credentials.
                TxtSummarySchool.Text = activationResult.TenantId;
                TxtSummaryClass.Text = activationResult.ClassDisplayName;
                TxtSummaryDeviceId.Text = activationResult.DeviceId;

                BtnAction.Content = "完成并退出向导";
                BtnAction.IsEnabled = true;

                // Set last, so any exception above leaves the wizard ready to retry rather than to
                // exit.
                _isComplete = true;
            }
            catch (Exception ex)
            {
                // Any exception from the six steps ends here. Earlier steps are not undone, so a
                // retry runs deployment and service installation again.
                ShowError($"安装过程中发生异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Shows the failure while keeping the progress panel, so the step that stopped stays
        /// visible. Retry re-enters BtnAction_Click with the unchanged inputs.
        /// </summary>
        private void ShowError(string message)
        {
            BorderError.Visibility = Visibility.Visible;
            TxtError.Text = message;
            BtnBack.Visibility = Visibility.Visible;
            BtnAction.Content = "重试";
            BtnAction.IsEnabled = true;
        }

        /// <summary>
        /// Returns to the input panel and restores the button label from the checkbox. Step icons
        /// keep their old text until a later run reaches each step.
        /// </summary>
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            BorderError.Visibility = Visibility.Collapsed;
            PanelProgress.Visibility = Visibility.Collapsed;
            PanelInput.Visibility = Visibility.Visible;
            BtnBack.Visibility = Visibility.Collapsed;
            BtnAction.Content = ChkUseExisting.IsChecked == true ? "升级/修复已有安装" : "立即安装并上线";
            BtnAction.IsEnabled = true;
        }
    }
}
