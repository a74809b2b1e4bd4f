/*
 * Extends the main window with paging, licence gating and the settings dialog. CalculateTotalPages
 * sets the page count from MAX_CHANNELS and the cameras-per-page layout, then keeps the current
 * page in range. CheckActivationRequired tries three checks in order: a server check for a
 * cancelled licence, an expired demo, and any local activation. When a check fails, it shows a
 * message and the ActivationWindow dialog, and it reconnects through AutoConnectDvr if activation
 * then succeeds. BtnSettings_Click runs that check before it opens SettingsWindow. It then reloads
 * the saved settings and rebuilds the DVR manager when the brand changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Timer = System.Windows.Threading.DispatcherTimer;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WinForms = System.Windows.Forms;
using OpenCvSharp;
using OpenCvSharp.Extensions;


namespace HikvisionDVRViewer
{
    public partial class MainWindow : System.Windows.Window
    {

        #region Pagination Methods
        
        private void CalculateTotalPages()
        {
            // With 32 or more cameras per page, no pagination needed
            if (_camerasPerPage >= 32)
            {
                // A layout of 32 or more puts everything on one page, so the page is reset to the
                // first.
                _totalPages = 1;
                _currentPage = 1;
            }
            else
            {
                // The cast to double keeps the fraction so that Ceiling can round up; integer
                // division would truncate it. For example, 20 channels at 9 per page gives 20/9 =
                // 2.22, which becomes 3 pages.
                _totalPages = (int)Math.Ceiling((double)MAX_CHANNELS / _camerasPerPage);
            }
            
            // Sayfa indeksini geçerli aralıkta tut
            if (_currentPage > _totalPages) 
            {
                // After a switch to a larger layout, the page count can drop below the page being
                // viewed. For example, a viewer on page 4 moves back to page 2 when only 2 pages
                // remain.
                _currentPage = _totalPages;
            }
            
            // This runs only after both values are final, so the display shows the clamped page.
            UpdatePageInfo();
        }

        #endregion

        // Returns true if operation can proceed, false if aktivasyon gerekli ve iptal edildi.
        // Hem yerel lisans dosyasını, hem de sunucudan gerçek zamanlı lisans (iptal) kontrolü yapar.
        private bool CheckActivationRequired()
        {
            // ÖNCELİK 1: Sunucudan gerçek zamanlı kontrol → "İptal Et" görülür
            try
            {
                // Task.Run moves the server call onto a thread-pool thread, and GetResult blocks
                // the UI thread until it returns. An exception here or anywhere later in this
                // block, including inside the dialog and the recheck, is caught below and falls
                // through to the local checks.
                var serverResult = System.Threading.Tasks.Task.Run(() => ActivationWindow.CheckLicenseWithServer()).GetAwaiter().GetResult();
                // Only the "cancelled" reason takes this path. Any other invalid result also drops
                // to the local checks.
                if (!serverResult.IsValid && serverResult.Reason == "cancelled")
                {
                    _licenceCancelled = true;
                    try
                    {
                        // The teardown runs only while connected, so the message and dialog below
                        // still appear when no DVR is attached.
                        if (_dvrManager != null && _dvrManager.IsConnected)
                        {
                            // Stop motion detection before disconnecting
                            if (_isMotionDetectionActive)
                            {
                                // Motion detection is stopped before the disconnect. Its errors
                                // are swallowed so the disconnect still happens.
                                try { StopMotionDetection(); } catch { }
                            }
                            _dvrManager.Disconnect();
                            _channels.Clear();
                            _activeLiveChannels?.Clear();
                            _channelEnabledStates.Clear(); // Clear so reconnect supplies fresh states
                            lblStatus.Text = "Lisans iptal edildi — bağlantı kesildi";
                            btnConnectDisconnect.Content = "🔌 Bağlan";
                            btnConnectDisconnect.Background = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(76, 175, 80));
                            UpdateUI();
                            // The grid is rebuilt at the current layout now that no channels
                            // remain.
                            CreateVideoGrid(_camerasPerPage);
                        }
                    }
                    catch { }
                    // This message is shown even if the teardown above failed, because that
                    // failure was swallowed.
                    System.Windows.MessageBox.Show(
                        "🚫 Lisansınız Yönetici Tarafından İptal Edildi!\n\nLisansınızı yeniden etkinleştirmek için yetkili satıcınızdan tekrar kod isteyin.",
                        "Lisans İptal Edildi", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Show activation window; re-connect if they supply a valid new code
                    var actWin = new ActivationWindow() { Owner = this };
                    actWin.ShowDialog();
                    // Re-check after window closes
                    var recheck = System.Threading.Tasks.Task.Run(() => ActivationWindow.CheckLicenseWithServer()).GetAwaiter().GetResult();
                    // The decision rests on a second server check, not on the local licence file,
                    // so a code that the server still rejects does not count.
                    if (recheck.IsValid)
                    {
                        _licenceCancelled = false;
                        _demoExpiredShown = false;
                        AutoConnectDvr();
                        return true;
                    }
                    // Returning false leaves _licenceCancelled set, so the calling action is
                    // abandoned.
                    return false;
                }
            }
            catch (Exception) { /* ağ yoksa yerel kontrole düş */ }

            // ÖNCELİK 2: Deneme süresi dolmuş mu?
            if (ActivationWindow.IsDemoExpired())
            {
                System.Windows.MessageBox.Show(
                    "⏰ Deneme sürümünüzün süresi dolmuştur.\n\nDevam etmek için yetkili satıcınızdan aktivasyon kodu alın.",
                    "Deneme Süresi Doldu",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                var win = new ActivationWindow() { Owner = this };
                win.ShowDialog();
                // The dialog is modal, so IsActivated reads whatever state it left behind.
                if (ActivationWindow.IsActivated())
                {
                    _demoExpiredShown = false;
                    AutoConnectDvr();
                    return true;
                }
                return false;
            }

            // ÖNCELİK 3: Herhangi bir aktivasyon var mı (tam lisans veya aktif deneme)
            if (ActivationWindow.IsActivated())
            {
                // A full licence or an unexpired demo passes without any dialog or reconnect.
                return true;
            }

            // Hiçbir şeye sahip değil
            System.Windows.MessageBox.Show(
                "Aktivasyon kodu girmek zorundasınız.\n\nYetkili satıcınızdan kodunuzu talep edin.",
                "Aktivasyon Gerekli",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            var newWin = new ActivationWindow() { Owner = this };
            newWin.ShowDialog();
            if (ActivationWindow.IsActivated())
            {
                _demoExpiredShown = false;
                AutoConnectDvr();
                return true;
            }
            // The user closed the dialog without activating, so the caller's action is cancelled.
            return false;
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens only after the licence gate passes, and that gate may itself show
            // dialogs and reconnect.
            if (!CheckActivationRequired()) return;
            try
            {
                var settingsWindow = new SettingsWindow { Owner = this };
                
                var result = settingsWindow.ShowDialog();
                // ShowDialog returns a nullable bool. Only an explicit true applies the settings;
                // cancelling or closing the window does nothing.
                if (result == true)
                {
                    // Load updated settings
                    var settings = DvrSettingsManager.Load();
                    if (settings != null)
                    {
                        // Check if brand changed (requires new driver)
                        string newBrand = settings.Brand ?? "Hikvision";
                        // A missing brand counts as "Hikvision", so settings with no brand do not
                        // force a driver swap while that brand is current.
                        if (newBrand != _currentBrand)
                        {
                            // Disconnect from old DVR
                            if (_dvrManager.IsConnected)
                            {
                                _dvrManager.StopAllLiveViews();
                                _dvrManager.Disconnect();
                            }
                            // Cleanup runs even when not connected, so the old driver is released
                            // before InitializeDvrManager replaces the manager.
                            _dvrManager.Cleanup();
                            
                            // Update brand
                            _currentBrand = newBrand;
                            
                            // Reinitialize DVR Manager with new brand driver
                            InitializeDvrManager();
                            
                            // Update UI
                            btnConnectDisconnect.Content = "🔌 Bağlan";
                            // The button is reset to its connect state because the new manager
                            // starts disconnected.
                            btnConnectDisconnect.Background = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(76, 175, 80));
                        }
                        
                        _currentStoreId = settings.StoreId;
                        // An empty store name is shown as "Bilinmeyen Şube".
                        _currentStoreName = string.IsNullOrEmpty(settings.StoreName) ? "Bilinmeyen Şube" : settings.StoreName;
                        _currentBrand = newBrand;
                        // The status line is refreshed from the saved settings, whether or not the
                        // brand changed.
                        txtConnectionStatus.Text = $"📷 {_currentBrand} | {settings.IpAddress}:{settings.Port} | {_currentStoreName}";
                    }
                }
            }
            catch (Exception)
            {
                // Ignore settings window errors
            }
        }

    }
}
