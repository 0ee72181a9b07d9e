/*
 * Shows the device status window and funnels every client state snapshot through ApplyState.
 * Snapshots come from the constructor, from pushed IPC events, or from a re-query after the IPC
 * connection comes back. ApplyState drops snapshots older than the last one applied, then updates
 * the view model and switches between the unbound and bound views. The view model's Page picks
 * which of two page views fills MainContent, and it also sets the pairing purpose whenever a code
 * is requested on load or refresh. IPC callbacks are marshalled through the Dispatcher, and
 * closing only hides the window unless ForceClose set the exit flag first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AlreLix.Client.Services;
using AlreLix.Client.ViewModels;
using AlreLix.Client.Views;
using AlreLix.Shared.Enums;
using AlreLix.Shared.Models;

namespace AlreLix.Client;

/// <summary>DeviceStatusWindow 代码后置 (WPF UI 独立层)。支持从 UI 线程直接显示、布局的 MVVM 单屏切换（绑定组件/领取配对），以及真正后台退出。</summary>
public partial class DeviceStatusWindow : Window
{
    private readonly DeviceStatusViewModel _viewModel;
    private readonly IpcClient? _ipcClient;

    /// <summary>未绑定状态的强制物理隔离容器</summary>
    public UnboundDeviceView UnboundView { get; }
    /// <summary>已绑定状态的强制物理隔离容器</summary>
    public BoundDeviceView BoundView { get; }
    /// <summary>成功提示条</summary>
    public Border SuccessBanner { get; }

    /// <summary>主路由视图 - 领取配对码独立视图界面</summary>
    private readonly FirstPairingView _firstPairingView;
    /// <summary>主路由视图 - 绑定后轻监控看板界面</summary>
    private readonly RunningDeviceView _runningDeviceView;

    /// <summary>最近一次应用的连接代际。跨反复重启保持不降序（第一优先级）。</summary>
    private long _lastConnectionGeneration;
    /// <summary>最近一次应用快照的服务进程实例 ID。实例更换时颁发新代际（避免已有生产环境无代际字段的降级）。</summary>
    private string _lastServiceInstanceId = string.Empty;
    /// <summary>最近一次应用的服务进程纪元。</summary>
    private long _lastServiceEpoch;
    /// <summary>最近一次应用的状态单调版本（同一服务纪元内用于丢弃迟到旧状态）。</summary>
    private long _lastStateRevision;

    /// <summary>是否允许真实关闭窗口（退出应用）。false 表示仅隐藏到后台。</summary>
    private bool _allowRealExit = false;

    /// <summary>连接代际。</summary>
    internal long LastConnectionGeneration => _lastConnectionGeneration;
    /// <summary>服务进程实例 ID。</summary>
    internal string LastServiceInstanceId => _lastServiceInstanceId;
    /// <summary>服务进程纪元。</summary>
    internal long LastServiceEpoch => _lastServiceEpoch;
    /// <summary>状态版本。</summary>
    internal long LastStateRevision => _lastStateRevision;

    /// <summary>获取当前绑定的 ViewModel，供测试或外部模块交互。</summary>
    public DeviceStatusViewModel ViewModel => _viewModel;

    /// <summary>
    /// 构造状态窗口，可选择绑定后台提供的生命周期安全 IPC 客户端（提供按钮触发动作）。
    /// 当 ipcClient 提供时，会支持进入实时配对码模式界面及业务路由分流展示。
    /// </summary>
    public DeviceStatusWindow(ClientStateSnapshotDto state, Action onReactivateRequested, IpcClient? ipcClient = null)
    {
        this.UnboundView = new UnboundDeviceView();
        this.BoundView = new BoundDeviceView();
        this.SuccessBanner = new Border { Visibility = Visibility.Collapsed };

        InitializeComponent();

        _ipcClient = ipcClient;
        _viewModel = new DeviceStatusViewModel();
        DataContext = _viewModel;

        _firstPairingView = new FirstPairingView();
        // Both page views get the same IPC client, which may be null.
        _firstPairingView.Initialize(_ipcClient);

        _runningDeviceView = new RunningDeviceView();
        _runningDeviceView.Initialize(_ipcClient);

        // 刷新码挂接当前界面用途。
        _viewModel.RefreshCodeHandler = async () =>
        {
            await FetchPairingCodeAsync(forceRefresh: true);
        };

        // This first call picks the page from the view model's initial Page value. Later Page
        // changes go through the subscription below.
        UpdateContentPage();

        // 订阅管线：监听 Page 属性变更，按绑定事实自动秒级切换作用域视图
        _viewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(DeviceStatusViewModel.Page))
            {
                // InvokeAsync queues the swap on the UI thread, so it runs after the current
                // property notification has finished.
                Dispatcher.InvokeAsync(UpdateContentPage);
            }
        };

        // The Page subscription already exists here, so a page change caused by the initial
        // snapshot switches the content immediately.
        ApplyState(state);

        // 挂接底层管线回调（如果提供了生命周期安全 IPC 客户端）：远程进入配对模式、状态同步和 IPC 连接状态
        if (_ipcClient != null)
        {
            // This seeds the connection indicator with the current state, because the event below
            // only reports later changes.
            _viewModel.UpdateIpcState(_ipcClient.ConnectionState);

            _ipcClient.OnEnterPairingMode += OnRemoteEnterPairingMode;
            _ipcClient.OnClientStateChanged += OnRemoteClientStateChanged;
            _ipcClient.OnConnectionStateChanged += OnRemoteIpcConnectionStateChanged;

            Closed += (s, e) =>
            {
                // 关闭窗口时停止倒计时并解除 IPC 注册，防止由于计时器导致的轮询泄漏
                _ipcClient.OnEnterPairingMode -= OnRemoteEnterPairingMode;
                _ipcClient.OnClientStateChanged -= OnRemoteClientStateChanged;
                _ipcClient.OnConnectionStateChanged -= OnRemoteIpcConnectionStateChanged;
                _viewModel.StopCountdownTimer();
            };
        }
        else
        {
            Closed += (s, e) =>
            {
                _viewModel.StopCountdownTimer();
            };
        }

        // 加载时主动发出配对码请求
        Loaded += async (s, e) =>
        {
            // Loaded fires on first display. Passing forceRefresh false lets the service reuse an
            // existing session for the current purpose.
            await FetchPairingCodeAsync(forceRefresh: false);
        };
    }

    /// <summary>根据 VM.Page 秒级分流作用域视图</summary>
    private void UpdateContentPage()
    {
        // Any page other than Pairing shows the running view.
        MainContent.Content = _viewModel.Page == ClientPage.Pairing ? _firstPairingView : _runningDeviceView;
    }

    // ---------------------------------------------------------
    // 界面状态应用与单屏控制
    // ---------------------------------------------------------

    /// <summary>应用完整快照（立即更新 ViewModel 并通过绑定状态原生驱动 UI 切换）。</summary>
    public void ApplyState(ClientStateSnapshotDto state)
    {
        if (state == null) return;

        // 单调性护栏：连接代际 ≥ 旧值才应用（第一优先级；跨重启保持代际不降序）。
        if (state.ConnectionGeneration > 0)
        {
            // A lower generation is dropped. An equal generation falls through to the revision
            // check with no counters reset.
            if (state.ConnectionGeneration < _lastConnectionGeneration) return;
            if (state.ConnectionGeneration > _lastConnectionGeneration)
            {
                // A higher generation adopts the snapshot's instance ID and epoch and resets the
                // revision, so revisions restart per generation. Example: last generation 3 at
                // revision 40, incoming generation 4 at revision 2; the revision resets to 0, 2
                // passes the check and is applied, and any later generation 3 snapshot is dropped.
                _lastConnectionGeneration = state.ConnectionGeneration;
                _lastServiceInstanceId = state.ServiceInstanceId;
                _lastServiceEpoch = state.ServiceEpoch;
                _lastStateRevision = 0;
            }
        }
        else if (!string.IsNullOrEmpty(state.ServiceInstanceId))
        {
            // This branch runs only when there is no generation and it never rejects. The first
            // instance ID seen is recorded, a different ID resets the epoch and revision, and the
            // same ID keeps both.
            if (string.IsNullOrEmpty(_lastServiceInstanceId)) _lastServiceInstanceId = state.ServiceInstanceId;
            else if (state.ServiceInstanceId != _lastServiceInstanceId)
            {
                // 服务进程实例更换（服务重启）：接受新实例，但以纪元/修订号作为后续序号。
                _lastServiceInstanceId = state.ServiceInstanceId;
                _lastServiceEpoch = state.ServiceEpoch;
                _lastStateRevision = 0;
            }
        }
        else if (state.ServiceEpoch > 0)
        {
            // 旧服务实例无瞬态唯一 ID 时退回纪元校验；主动重建视为新纪元。
            if (state.ServiceEpoch < _lastServiceEpoch) return;
            // Epoch ordering is used only when both the generation and the instance ID are absent.
            // A higher epoch resets the revision.
            if (state.ServiceEpoch > _lastServiceEpoch)
            {
                _lastServiceEpoch = state.ServiceEpoch;
                _lastStateRevision = 0;
            }
        }
        // Revisions of 0 or less skip ordering entirely, and an equal revision is applied again.
        // Example: last revision 5; an incoming 5 is applied, 4 is dropped, and 0 is applied
        // without being recorded.
        if (state.StateRevision > 0 && state.StateRevision < _lastStateRevision) return;
        if (state.StateRevision > 0)
        {
            _lastStateRevision = Math.Max(_lastStateRevision, state.StateRevision);
        }

        // The view model is updated before the visibility switch below, so both views see the same
        // snapshot.
        _viewModel.ApplySnapshot(state);

        // 切换两条隔离路由树的成功提示检查條及物理交互树（非合法态连组件均 Collapsed）
        if (state.BindingState == DeviceBindingState.Unbound)
        {
            // Only Unbound shows the unbound view. Every other binding state is treated as bound
            // and shows the success banner.
            UnboundView.Visibility = Visibility.Visible;
            BoundView.Visibility = Visibility.Collapsed;
            SuccessBanner.Visibility = Visibility.Collapsed;

            UnboundView.ApplyState(state);
        }
        else
        {
            UnboundView.Visibility = Visibility.Collapsed;
            BoundView.Visibility = Visibility.Visible;
            SuccessBanner.Visibility = Visibility.Visible; // 打开绑定后默认有登记成功横幅

            BoundView.ApplyState(state);
        }
    }

    /// <summary>从后台获取或刷新动态二维码数据（按窗口界面物理明确分流会话意图）</summary>
    private async System.Threading.Tasks.Task FetchPairingCodeAsync(bool forceRefresh = false)
    {
        // Without an IPC client nothing is requested and the current code stays as it is.
        if (_ipcClient == null) return;
        try
        {
            // 与各页刷新按钮同一用途（FirstActivation 首次绑定 / AddTeacher 添加任课教师），服务端按用途复用会话
            PairingPurpose purpose = _viewModel.Page == ClientPage.Pairing ? PairingPurpose.FirstActivation : PairingPurpose.AddTeacher;
            // The purpose is read from Page at call time: Pairing requests FirstActivation, and
            // any other page requests AddTeacher.
            var session = await _ipcClient.RequestPairingSessionAsync(purpose, forceRefresh);
            if (session != null)
            {
                _viewModel.ApplyPairingSession(session, false);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; the previously applied session remains in the view model.
            App.LogClient($"FetchPairingCode error: {ex.Message}");
        }
    }

    /// <summary>响应后台远程指令进入配对模式并刷新码</summary>
    private void OnRemoteEnterPairingMode(string code, int ttl)
    {
        // Invoke is synchronous, so the calling IPC thread waits until the code has been applied
        // on the UI thread.
        Dispatcher.Invoke(() =>
        {
            _viewModel.UpdatePairingCode(code, ttl);
        });
    }

    /// <summary>响应后台推送状态同步指令，以生命周期感知模式执行绑定页分流切换。
    /// 必须调度到 UI 线程（IpcClient 在 WebSocket 接收线程触发）。</summary>
    private void OnRemoteClientStateChanged(ClientStateSnapshotDto snapshot)
    {
        if (snapshot == null) return;
        // On the UI thread the snapshot is applied directly; otherwise it is queued, and the same
        // ordering guards in ApplyState still apply.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => ApplyState(snapshot));
            return;
        }

        ApplyState(snapshot);
    }

    /// <summary>响应 IPC 连接状态本身（重连恢复后重新获取后台状态）</summary>
    private void OnRemoteIpcConnectionStateChanged(IpcConnectionState state)
    {
        // After a reconnect the full snapshot is pulled again, because pushes may have been
        // missed. Any failure of that fetch leaves the previously shown state in place.
        Dispatcher.InvokeAsync(async () =>
        {
            _viewModel.UpdateIpcState(state);
            if (state == IpcConnectionState.Connected && _ipcClient != null)
            {
                try
                {
                    var snapshot = await _ipcClient.GetClientStateAsync();
                    if (snapshot != null)
                    {
                        ApplyState(snapshot);
                    }
                }
                catch { }
            }
        });
    }

    // ---------------------------------------------------------
    // 事件代理
    // ---------------------------------------------------------

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove throws when the left button is no longer pressed, so that error is ignored.
            try { DragMove(); } catch { }
        }
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnHideToBackgroundClick(object sender, RoutedEventArgs e)
    {
        // Hiding and clearing ShowInTaskbar removes the window from both the screen and the
        // taskbar, the same way OnClosing does.
        Hide();
        ShowInTaskbar = false;
    }

    /// <summary>强制关闭窗口并退出 UI 进程（由菜单主管道调度）</summary>
    public void ForceClose()
    {
        // The flag must be set before Close, because OnClosing checks it to decide whether to
        // cancel.
        _allowRealExit = true;
        Close();
    }

    /// <summary>拦截原生关闭，若非强制退出，则由于 X 按钮而转为隐藏到后台托盘</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_allowRealExit)
        {
            // Cancelling keeps the window instance, its subscriptions and its timers alive while
            // it is hidden.
            e.Cancel = true;
            Hide();
            ShowInTaskbar = false;
            return;
        }

        base.OnClosing(e);
    }
}
