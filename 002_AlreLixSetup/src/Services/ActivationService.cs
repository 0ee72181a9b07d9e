/*
 * Posts an activation code, together with an installation id, the machine name and a fixed client
 * version, to the server's device activation endpoint and returns the reply as an activation
 * result. Every outcome, including HTTP error statuses, timeouts, connection failures and
 * unreadable bodies, comes back as a result object rather than an exception. The server base URL
 * is fixed at construction, with any trailing slash removed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using AlreLix.Shared.Models;

namespace AlreLix.Setup.Services
{
    /// <summary>
    /// 激活校验服务: 调用云端 API 激活设备
    /// </summary>
    public class ActivationService
    {
        /// <summary>
        /// Used when the constructor receives a null or blank URL.
        /// </summary>
        public string ServerUrl { get; set; } = "https://server.example";
        private readonly HttpClient _httpClient;

        public ActivationService(string serverUrl = null!)
        {
            if (!string.IsNullOrWhiteSpace(serverUrl))
            {
                // Removing trailing slashes keeps the joined request URL from containing a double
                // slash before "/api/device/activate".
                ServerUrl = serverUrl.TrimEnd('/');
            }
            // Each instance owns its own client with a 15-second timeout; a timeout surfaces as
            // the TaskCanceledException caught below.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        }

        /// <summary>
        /// 校验激活码并获取班级绑定
        /// </summary>
        public async Task<DeviceActivationResultDto> ActivateAsync(string activationCode, string installationId)
        {
            // Blank codes are rejected locally, without sending a request.
            if (string.IsNullOrWhiteSpace(activationCode))
            {
                return new DeviceActivationResultDto { Success = false, ErrorMessage = "请输入 8 位激活码" };
            }

            var hostname = Environment.MachineName;

            // The code is trimmed and uppercased again here, so callers may pass it in any case.
            var request = new DeviceActivationRequestDto
            {
                ActivationCode = activationCode.Trim().ToUpperInvariant(),
                InstallationId = installationId,
                Hostname = hostname,
                ClientVersion = "2.1.0"
            };

            try
            {
                var url = $"{ServerUrl}/api/device/activate";
                var response = await _httpClient.PostAsJsonAsync(url, request);

                // On a success status, a body that deserializes to null becomes a parse-failure
                // result, and a body that cannot be parsed throws into the general catch.
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<DeviceActivationResultDto>();
                    return result ?? new DeviceActivationResultDto { Success = false, ErrorMessage = "解析服务器响应失败" };
                }
                else
                {
                    // HTTP 400/404 等明确拒绝或非成功状态, 优先解析服务器返回的 JSON 错误详情
                    try
                    {
                        // On error statuses the server's JSON is returned only if it carries an
                        // ErrorMessage. Otherwise, or when the body is not valid JSON, the message
                        // is built from the status code and reason phrase; for example, a 404
                        // yields "HTTP 404" with its reason.
                        var result = await response.Content.ReadFromJsonAsync<DeviceActivationResultDto>();
                        if (result != null && !string.IsNullOrEmpty(result.ErrorMessage))
                        {
                            return result;
                        }
                    }
                    catch { }
                    return new DeviceActivationResultDto { Success = false, ErrorMessage = $"激活失败 (HTTP {(int)response.StatusCode}): {response.ReasonPhrase}" };
                }
            }
            catch (HttpRequestException ex)
            {
                return new DeviceActivationResultDto
                {
                    Success = false,
                    ErrorMessage = $"无法连接到云端服务器 ({ServerUrl})，请检查教室网络连接。详细: {ex.Message}"
                };
            }
            catch (TaskCanceledException)
            {
                // Requests that run past the client's 15-second timeout end up here.
                return new DeviceActivationResultDto { Success = false, ErrorMessage = "请求云端服务器超时，请检查外网环境后重试。" };
            }
            catch (Exception ex)
            {
                return new DeviceActivationResultDto { Success = false, ErrorMessage = $"激活过程发生异常: {ex.Message}" };
            }
        }

        /// <summary>
        /// 获取首个物理网卡 MAC 地址
        /// </summary>
        private static string GetFirstMacAddress()
        {
            try
            {
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up &&
                                         n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                if (nic != null)
                {
                    var bytes = nic.GetPhysicalAddress().GetAddressBytes();
                    return string.Join(":", bytes.Select(b => b.ToString("X2")));
                }
            }
            catch { }
            return "00:00:00:00:00:00";
        }
    }
}
