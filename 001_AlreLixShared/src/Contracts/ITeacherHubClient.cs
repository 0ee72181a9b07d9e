/*
 * Declares five async callbacks a teacher-side client implements to receive device status,
 * acknowledgement receipts, health reports, broadcast notifications and command results.
 */
using System.Threading.Tasks;
using AlreLix.Shared.Models;

namespace AlreLix.Shared.Contracts;

public interface ITeacherHubClient
{
    Task OnDeviceStatusChanged(DeviceStatusDto status);
    Task OnAckReceiptReceived(AckReceiptDto receipt);
    Task OnHealthReportReceived(DeviceHealthReportDto report);
    Task OnNewNotificationBroadcast(NotificationDto notification);
    Task OnDeviceCommandStatusChanged(DeviceCommandResultDto result);
}
