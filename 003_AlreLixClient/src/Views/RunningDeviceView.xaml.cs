/*
 * Gives the running-device screen a refresh button that asks the DeviceStatusViewModel in
 * DataContext for a new AddTeacher pairing code, using the client passed to Initialize.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AlreLix.Client.Services;
using AlreLix.Client.ViewModels;
using AlreLix.Shared.Models;

namespace AlreLix.Client.Views
{
    public partial class RunningDeviceView : UserControl
    {
        private IpcClient? _ipcClient;

        public DeviceStatusViewModel? ViewModel => DataContext as DeviceStatusViewModel;

        public RunningDeviceView()
        {
            InitializeComponent();
        }

        public void Initialize(IpcClient? ipcClient)
        {
            _ipcClient = ipcClient;
        }

        private async void OnRefreshCodeClick(object sender, RoutedEventArgs e)
        {
            // The click does nothing with no view model, no client, or a request in flight; errors
            // are only logged.
            if (ViewModel == null || _ipcClient == null || ViewModel.IsRequestingCode)
            {
                return;
            }
            try
            {
                await ViewModel.ExecuteManualRefreshAsync(_ipcClient, PairingPurpose.AddTeacher);
            }
            catch (Exception ex)
            {
                App.LogClient($"RunningDeviceView refresh code error: {ex.Message}");
            }
        }
    }
}
