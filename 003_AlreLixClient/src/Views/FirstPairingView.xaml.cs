/*
 * Shows a registration QR code, built once from UnboundDeviceView.RegisterUrl, and refreshes the
 * first-activation pairing code through the DeviceStatusViewModel held in DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AlreLix.Client.Services;
using AlreLix.Client.ViewModels;
using AlreLix.Shared.Models;

namespace AlreLix.Client.Views
{
    public partial class FirstPairingView : UserControl
    {
        private IpcClient? _ipcClient;

        public DeviceStatusViewModel? ViewModel => DataContext as DeviceStatusViewModel;

        public FirstPairingView()
        {
            InitializeComponent();
            // 教师注册入口二维码（与 UnboundDeviceView 同一固定地址）
            RegisterQrImage.Source = QrCodeImageService.GenerateQrBitmap(UnboundDeviceView.RegisterUrl, 20);
        }

        public void Initialize(IpcClient? ipcClient)
        {
            _ipcClient = ipcClient;
        }

        private async void OnRefreshCodeClick(object sender, RoutedEventArgs e)
        {
            // The click does nothing if there is no view model, no client from Initialize, or a
            // request already running, so repeated clicks start nothing new.
            if (ViewModel == null || _ipcClient == null || ViewModel.IsRequestingCode)
            {
                return;
            }
            try
            {
                await ViewModel.ExecuteManualRefreshAsync(_ipcClient, PairingPurpose.FirstActivation);
            }
            catch (Exception ex)
            {
                // Failures are only logged; this view shows nothing for them.
                App.LogClient($"FirstPairingView refresh code error: {ex.Message}");
            }
        }
    }
}
