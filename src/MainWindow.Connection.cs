/*
 * Handles the window's single connect/disconnect button, choosing the branch from whether the DVR
 * manager reports a live connection. Disconnecting stops motion detection, leaves single-view and
 * playback modes, clears the channel collections and rebuilds an empty grid on page one.
 * Connecting loads the saved settings, connects, builds a channel list with every channel enabled,
 * then lays out pages, starts live view and registers for WebRTC. A wait cursor covers the
 * attempt, and the finally block clears it and refreshes the UI on every path.
 */
using System;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.Http;
using Microsoft.AspNetCore.SignalR.Client;
using System.Runtime.CompilerServices;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using DrawingImaging = System.Drawing.Imaging;
using DrawingText = System.Drawing.Text;
using WinFormsScreen = System.Windows.Forms.Screen;
using System.Collections.Concurrent;

namespace HikvisionDVRViewer
{
    public partial class MainWindow : Window
    {
        private void BtnConnectDisconnect_Click(object sender, RoutedEventArgs e)
        {
            // The activation check runs first, so nothing changes when it fails.
            if (!CheckActivationRequired())
                return;
            try
            {
                if (_dvrManager.IsConnected)
                {
                    if (_isMotionDetectionActive)
                    {
                        // Motion detection is stopped while the connection is still open, before
                        // Disconnect runs.
                        StopMotionDetection();
                    }
                    
                    _isSingleViewMode = false;
                    _isPlaybackActive = false;
                    _timelineTimer.Stop();
                    grpTimeline.Visibility = Visibility.Collapsed;
                    
                    _dvrManager.Disconnect();
                    // All three channel collections are emptied so the rebuilt grid starts with no
                    // channels.
                    _channels.Clear();
                    _activeLiveChannels.Clear();
                    _channelEnabledStates.Clear();
                    lblStatus.Text = "Bağlantı kesildi";
                    lblConnectionInfo.Text = "";
                    txtConnectionStatus.Text = "Bağlantı kesildi";
                    btnConnectDisconnect.Content = "🔌 Bağlan";
                    btnConnectDisconnect.Background = new SolidColorBrush(WpfColor.FromRgb(76, 175, 80));
                    
                    // Both counters go back to 1 so the page label and grid show a single empty
                    // page.
                    _currentPage = 1;
                    _totalPages = 1;
                    UpdatePageInfo();
                    UpdateUI();
                    CreateVideoGrid(_camerasPerPage);
                }
                else
                {
                    var settings = DvrSettingsManager.Load();
                    
                    if (settings == null || string.IsNullOrEmpty(settings.IpAddress))
                    {
                        System.Windows.MessageBox.Show(
                            "DVR ayarları bulunamadı!\n\nÖnce ⚙\uFE0F Ayarlar butonundan DVR bilgilerini girin.",
                            "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    
                    // A missing or non-numeric port such as "" or "abc" falls back to 8000, while
                    // the status text further down still shows settings.Port as typed.
                    int port = int.TryParse(settings.Port, out int p) ? p : 8000;
                    var result = _dvrManager.Connect(settings.IpAddress, port, settings.Username, settings.Password);
                    
                    // Item1 is the success flag and Item2 the message shown on failure.
                    if (result.Item1)
                    {
                        // A reported count of zero or less falls back to MAX_CHANNELS; a DVR
                        // reporting 16 gives channels 1 to 16.
                        int channelCount = _dvrManager.ChannelCount > 0 ? _dvrManager.ChannelCount : MAX_CHANNELS;

                        _channels.Clear();
                        _channelEnabledStates.Clear();
                        // Numbering starts at 1, and the enabled-state keys match each
                        // ChannelInfo.Number.
                        for (int i = 1; i <= channelCount; i++)
                        {
                            _channels.Add(new ChannelInfo { Number = i, Name = $"Kanal {i}" });
                            _channelEnabledStates[i] = true;
                        }
                        lblStatus.Text = "DVR'a bağlanıldı (" + _currentBrand + ")";
                        lblConnectionInfo.Text = $"IP: {settings.IpAddress} | {_currentBrand} | {channelCount} Kanal";
                        txtConnectionStatus.Text = $"✅ {_currentBrand} | {settings.IpAddress}:{settings.Port} | {_currentStoreName}";
                        btnConnectDisconnect.Content = "🔌 Bağlantıyı Kes";
                        btnConnectDisconnect.Background = new SolidColorBrush(WpfColor.FromRgb(244, 67, 54));

                        // The page is reset before CalculateTotalPages and CreateVideoGrid so the
                        // grid opens on the first page.
                        _currentPage = 1;
                        CalculateTotalPages();
                        CreateVideoGrid(_camerasPerPage);
                        // The live-view handler is called directly with null sender and args, so
                        // it must not depend on them.
                        BtnStartLiveView_Click(null, null);
                        // The call is not awaited, so this handler returns without waiting for
                        // registration to finish.
                        RegisterDesktopForWebRtcAsync();
                    }
                    else
                    {
                        System.Windows.MessageBox.Show($"Bağlantı başarısız: {result.Item2}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                        lblStatus.Text = "Bağlantı başarısız";
                        txtConnectionStatus.Text = $"❌ {result.Item2}";
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from loading settings, connecting or building the UI land here, and the
                // status labels keep their earlier text.
                System.Windows.MessageBox.Show($"Bağlantı hatası: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The finally block also runs after the early return for missing settings, before
                // any wait cursor was set.
                System.Windows.Input.Mouse.OverrideCursor = null;
                UpdateUI();
            }
        }
    }
}
