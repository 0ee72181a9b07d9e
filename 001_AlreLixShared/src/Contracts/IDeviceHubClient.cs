/*
 * Declares three async callbacks a device client implements to receive notifications, remote
 * commands and configuration JSON.
 */
using System.Threading.Tasks;
using AlreLix.Shared.Models;

namespace AlreLix.Shared.Contracts;

public interface IDeviceHubClient
{
    Task ReceiveNotification(NotificationDto notification);
    Task ReceiveRemoteCommand(DeviceCommandDto command);
    Task ReceiveConfigUpdate(string configJson);
}
