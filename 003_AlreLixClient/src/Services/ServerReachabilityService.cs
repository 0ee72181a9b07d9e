/*
 * Polls a server health endpoint over HTTP and publishes a reachability state through a lazily
 * created singleton. The constructor takes the server URL from an environment variable or an
 * appsettings.json, then starts a background loop that probes at once and then every interval.
 * Each probe goes through CheckReachabilityAsync, which a semaphore limits to one at a time by
 * dropping overlapping calls. A success resets the failure count and reports Reachable, and a
 * third consecutive failure reports Unreachable. Dispose cancels the loop, waits for it and for
 * counted probes to drain, then disposes what the instance owns.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AlreLix.Client.Services;

/// <summary>
/// 服务器可达性状态。
/// </summary>
public enum ServerReachabilityState
{
    /// <summary>尚未进行过任何检查。</summary>
    Unknown,
    /// <summary>探针可达。</summary>
    Reachable,
    /// <summary>连续多次探测失败，判定不可达。</summary>
    Unreachable,
    /// <summary>物理网络不可用（系统网络断开）。</summary>
    Disconnected
}

/// <summary>
/// 服务器可达性心跳与连续失败判定服务。
///
/// 【判定逻辑】
///  → 冷启动立即探测一次，之后按固定周期轮询健康检查地址
///  → 探测成功（HTTP 成功状态码）视为可达（Reachable），并清零失败计数
///  → 连续 3 次探测失败判定服务器不可达（Unreachable）
/// </summary>
public sealed class ServerReachabilityService : IDisposable
{
    /// <summary>
    /// Lazy creates the instance thread-safely by default, so the loop starts once, on first access
    /// to Instance.
    /// </summary>
    private static readonly Lazy<ServerReachabilityService> _instance = new(() => new ServerReachabilityService());
    public static ServerReachabilityService Instance => _instance.Value;

    public ServerReachabilityState CurrentState { get; private set; } = ServerReachabilityState.Unknown;

    /// <summary>当可达性状态变化时触发，参数为新状态。</summary>
    public event Action<ServerReachabilityState>? ReachabilityChanged;

    private readonly object _stateLock = new object();
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
    private readonly HttpClient _httpClient;
    private readonly CancellationTokenSource _loopCts = new CancellationTokenSource();
    private readonly Task? _loopTask;
    /// <summary>
    /// Set whenever no probe is counted. It starts set so Dispose does not block if no probe ever
    /// ran.
    /// </summary>
    private readonly ManualResetEventSlim _operationsDrained = new ManualResetEventSlim(true);
    private int _consecutiveFailures = 0;
    private int _activeOperations = 0;
    private volatile bool _isDisposed = false;
    /// <summary>
    /// Replaced by ConfigureServerUrl; this default is used when no configuration is found.
    /// </summary>
    private string _targetHealthUrl = "https://notify-server.example/api/health";

    internal int ActiveOperations => Volatile.Read(ref _activeOperations);
    internal bool IsLoopCompleted => _loopTask == null || _loopTask.IsCompleted;

    private ServerReachabilityService()
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(5) }, TimeSpan.FromSeconds(20), startLoop: true)
    {
    }

    /// <summary>
    /// When startLoop is false, no configuration is read and no loop starts, but Dispose still
    /// disposes the HttpClient passed in.
    /// </summary>
    internal ServerReachabilityService(HttpClient httpClient, TimeSpan interval, bool startLoop = true)
    {
        _httpClient = httpClient;

        if (startLoop)
        {
            TryConfigureFromAppSettings();
            _loopTask = Task.Run(() => RunPeriodicLoopAsync(interval, _loopCts.Token));
        }
    }

    /// <summary>
    /// The environment variable wins. Otherwise the first appsettings.json with a non-blank
    /// AlreLix:ServerUrl is used, looked for next to the executable and then in a sibling Service
    /// folder. Any exception ends the search silently and keeps the current URL.
    /// </summary>
    private void TryConfigureFromAppSettings()
    {
        try
        {
            // 优先检查环境变量
            var envUrl = Environment.GetEnvironmentVariable("ALRELIX_SERVER_URL");
            if (!string.IsNullOrWhiteSpace(envUrl))
            {
                ConfigureServerUrl(envUrl);
                return;
            }

            // 尝试从部署 Client 的同级或上级 Service 目录读取 appsettings.json 配置
            var baseDir = AppContext.BaseDirectory;
            var possiblePaths = new[]
            {
                Path.Combine(baseDir, "appsettings.json"),
                Path.Combine(baseDir, "..", "Service", "appsettings.json")
            };

            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("AlreLix", out var section))
                    {
                        if (section.TryGetProperty("ServerUrl", out var urlEl))
                        {
                            var url = urlEl.GetString();
                            if (!string.IsNullOrWhiteSpace(url))
                            {
                                ConfigureServerUrl(url);
                                return;
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            // 静默降级
        }
    }

    /// <summary>
    /// Keeps only the scheme and authority of the base URL and appends /api/health, dropping any
    /// path or query. A malformed URL throws UriFormatException to the caller.
    /// </summary>
    public void ConfigureServerUrl(string baseUrl)
    {
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            var uri = new Uri(baseUrl);
            _targetHealthUrl = $"{uri.Scheme}://{uri.Authority}/api/health";
        }
    }

    /// <summary>
    /// 心跳周期：冷启动立即探测一次，之后固定周期轮询。
    /// </summary>
    private async Task RunPeriodicLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        // Exceptions other than cancellation are logged, and the loop goes straight to the next
        // probe without waiting the interval.
        while (!ct.IsCancellationRequested && !_isDisposed)
        {
            try
            {
                await CheckReachabilityAsync(ct).ConfigureAwait(false);

                if (ct.IsCancellationRequested || _isDisposed)
                {
                    break;
                }

                await Task.Delay(interval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                if (_isDisposed || ct.IsCancellationRequested)
                {
                    break;
                }
                ClientFileLogger.Log("ServerReachabilityService", $"Periodic check encountered error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// 执行一次可达性检查。单次探测成功判定可达，连续失败达到阈值判定服务器不可达。
    /// </summary>
    public async Task CheckReachabilityAsync(CancellationToken ct = default)
    {
        // The count is taken under the same lock Dispose uses to set the flag. Either Dispose sees
        // this operation counted, or this call sees the flag and returns without counting. The
        // first active operation resets the drained event.
        lock (_stateLock)
        {
            if (_isDisposed) return;
            if (Interlocked.Increment(ref _activeOperations) == 1)
            {
                _operationsDrained.Reset();
            }
        }

        bool gateAcquired = false;
        try
        {
            if (_isDisposed) return;

            // With a zero timeout, a call made while another probe holds the gate returns at once,
            // without probing or touching the failure count.
            if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
            {
                return;
            }

            gateAcquired = true;

            if (_isDisposed) return;

            bool isSuccess = false;
            try
            {
                // The linked token cancels on caller cancellation, on Dispose, or after 5 seconds.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _loopCts.Token);
                cts.CancelAfter(TimeSpan.FromSeconds(5));

                using var response = await _httpClient.GetAsync(_targetHealthUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    isSuccess = true;
                }
            }
            catch (OperationCanceledException)
            {
                // If only the 5-second limit fired, the call falls through and counts as a
                // failure. Cancellation by the caller or by Dispose ends the call without
                // counting.
                if (_isDisposed || ct.IsCancellationRequested || _loopCts.IsCancellationRequested)
                {
                    return;
                }
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch
            {
                // 探测失败不输出日志。
            }

            if (_isDisposed) return;

            if (isSuccess)
            {
                Interlocked.Exchange(ref _consecutiveFailures, 0);
                SetState(ServerReachabilityState.Reachable);
                return;
            }

            // For example, starting from Reachable, failures 1 and 2 leave the state alone and the
            // third sets Unreachable. Later failures set it again without raising another event.
            int failures = Interlocked.Increment(ref _consecutiveFailures);

            if (failures >= 3)
            {
                SetState(ServerReachabilityState.Unreachable);
            }
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            // Releasing the gate and decrementing the counter run on every path once the operation
            // was counted, early returns included. The last operation out signals the event
            // Dispose waits on.
            if (gateAcquired)
            {
                try
                {
                    _gate.Release();
                }
                catch (ObjectDisposedException)
                {
                }
            }
            if (Interlocked.Decrement(ref _activeOperations) == 0)
            {
                try
                {
                    _operationsDrained.Set();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Raises ReachabilityChanged only on an actual change, synchronously on whichever thread ran
    /// the probe.
    /// </summary>
    private void SetState(ServerReachabilityState newState)
    {
        if (_isDisposed) return;

        if (CurrentState != newState)
        {
            CurrentState = newState;
            if (!_isDisposed)
            {
                ReachabilityChanged?.Invoke(newState);
            }
        }
    }

    /// <summary>
    /// The order matters. Setting the flag and dropping subscribers under the lock stops new probes
    /// from being counted. Then it cancels and waits for the loop, waits for counted probes to
    /// drain, and finally disposes the gate, token source, HttpClient and event. It blocks the
    /// calling thread while waiting, and throws InvalidOperationException if the counter or the
    /// loop is still unfinished after the waits.
    /// </summary>
    public void Dispose()
    {
        lock (_stateLock)
        {
            if (_isDisposed) return;
            _isDisposed = true;
            ReachabilityChanged = null;
        }

        try
        {
            _loopCts.Cancel();
        }
        catch
        {
        }

        if (_loopTask != null)
        {
            try
            {
                // This is a blocking wait; the loop ends because both the probe and the delay
                // watch the cancelled token.
                _loopTask.GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ClientFileLogger.Log("ServerReachabilityService", $"Loop task ended with exception: {ex.Message}");
            }
        }

        _operationsDrained.Wait();

        if (Volatile.Read(ref _activeOperations) != 0)
        {
            throw new InvalidOperationException($"Dispose drain invariant violated: active operations count is {Volatile.Read(ref _activeOperations)}");
        }

        if (_loopTask != null && !_loopTask.IsCompleted)
        {
            throw new InvalidOperationException("Dispose loop invariant violated: loop task has not completed.");
        }

        try
        {
            _gate.Dispose();
        }
        catch
        {
        }

        try
        {
            _loopCts.Dispose();
        }
        catch
        {
        }

        try
        {
            _httpClient.Dispose();
        }
        catch
        {
        }

        try
        {
            _operationsDrained.Dispose();
        }
        catch
        {
        }
    }
}
