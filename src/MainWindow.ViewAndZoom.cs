/*
 * Handles the viewer's layout state: the checked view-size menu items, the default start-up
 * layout, paging through camera pages, button enabling, and a single-channel zoom that can be
 * undone. The start-up default is stored in CONFIG_FILE as a plain integer: it is read into
 * _defaultStartupView and written back from the default menu. Page and zoom changes update the
 * shared _camerasPerPage and _currentPage fields, rebuild the grid through CreateVideoGrid,
 * restart live streams through the live-view button handler, and then call
 * RebindYoloForCurrentPage when detection is active and no playback is running. Zoom saves the
 * previous layout in _preZoomCamerasPerPage and _preZoomPage, and ExitZoomMode restores it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Drawing;
using System.Net.Http;
using System.Text.Json;
using System.IO;

namespace HikvisionDVRViewer
{
    public partial class MainWindow : Window
    {
        private void MnDefault_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.Tag != null)
            {
                // The menu item's Tag holds the camera count for that layout, for example 16 for
                // the 4x4 item.
                int tag = int.Parse(mi.Tag.ToString()!);
                // SaveStartupConfig catches its own exceptions, so the result is checked below by
                // comparing _defaultStartupView with the tag. The checkmarks are refreshed from
                // that field, not from the tag.
                SaveStartupConfig(tag);
                UpdateDefaultCheckmarks();
                if (_defaultStartupView != tag)
                {
                    MessageBox.Show("❌ Varsayılan başlangıç görünümü kaydedilemedi.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                MessageBox.Show($"✅ Varsayılan başlangıç görünümü {tag} kamera olarak ayarlandı.\n" +
                                "Uygulamayı bir sonraki açışınızda bu görünümle başlayacak.",
                                "Ayarlar Kaydedildi", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void LoadStartupConfig()
        {
            try
            {
                if (System.IO.File.Exists(CONFIG_FILE))
                {
                    string content = System.IO.File.ReadAllText(CONFIG_FILE);
                    // int.TryParse accepts surrounding whitespace, so a trailing newline in the
                    // file is fine. Non-numeric content, or a missing file, keeps the current
                    // default. Any integer is accepted, but one outside the eight menu sizes
                    // leaves every default item unchecked.
                    if (int.TryParse(content, out int val))
                    {
                        _defaultStartupView = val;
                    }
                }
            }
            catch (Exception ex)
            {
                // Read failures go only to debug output, and the window starts with whatever
                // default it already had.
                System.Diagnostics.Debug.WriteLine($"Config okuma hatası: {ex.Message}");
            }
        }

        private void SaveStartupConfig(int count)
        {
            try
            {
                // If the write fails the in-memory default is left unchanged, so the checkmarks
                // still reflect the old value and the caller reports the failure.
                System.IO.File.WriteAllText(CONFIG_FILE, count.ToString());
                _defaultStartupView = count;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Config kaydetme hatası: {ex.Message}");
            }
        }

        /// <summary>
        /// All eight items are cleared first so at most one stays checked. The items are
        /// null-checked so the method can run when an item is absent. A _camerasPerPage value that
        /// matches no case leaves all eight unchecked.
        /// </summary>
        private void UpdateViewCheckmarks()
        {
            if (view1 != null) view1.IsChecked = false;
            if (view4 != null) view4.IsChecked = false;
            if (view8 != null) view8.IsChecked = false;
            if (view16 != null) view16.IsChecked = false;
            if (view32 != null) view32.IsChecked = false;
            if (view36 != null) view36.IsChecked = false;
            if (view48 != null) view48.IsChecked = false;
            if (view64 != null) view64.IsChecked = false;

            switch (_camerasPerPage)
            {
                case 1: if (view1 != null) view1.IsChecked = true; break;
                case 4: if (view4 != null) view4.IsChecked = true; break;
                case 8: if (view8 != null) view8.IsChecked = true; break;
                case 16: if (view16 != null) view16.IsChecked = true; break;
                case 32: if (view32 != null) view32.IsChecked = true; break;
                case 36: if (view36 != null) view36.IsChecked = true; break;
                case 48: if (view48 != null) view48.IsChecked = true; break;
                case 64: if (view64 != null) view64.IsChecked = true; break;
            }
        }

        /// <summary>
        /// Works the same way as UpdateViewCheckmarks, but for the default start-up menu, driven by
        /// _defaultStartupView.
        /// </summary>
        private void UpdateDefaultCheckmarks()
        {
            if (def1 != null) def1.IsChecked = false;
            if (def4 != null) def4.IsChecked = false;
            if (def8 != null) def8.IsChecked = false;
            if (def16 != null) def16.IsChecked = false;
            if (def32 != null) def32.IsChecked = false;
            if (def36 != null) def36.IsChecked = false;
            if (def48 != null) def48.IsChecked = false;
            if (def64 != null) def64.IsChecked = false;

            switch (_defaultStartupView)
            {
                case 1: if (def1 != null) def1.IsChecked = true; break;
                case 4: if (def4 != null) def4.IsChecked = true; break;
                case 8: if (def8 != null) def8.IsChecked = true; break;
                case 16: if (def16 != null) def16.IsChecked = true; break;
                case 32: if (def32 != null) def32.IsChecked = true; break;
                case 36: if (def36 != null) def36.IsChecked = true; break;
                case 48: if (def48 != null) def48.IsChecked = true; break;
                case 64: if (def64 != null) def64.IsChecked = true; break;
            }
        }

        private void BtnPrevPage_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens on the first page. For example, page 2 of 3 moves to page 1, and
            // UpdatePageInfo then disables the previous button.
            if (_currentPage > 1)
            {
                _currentPage--;
                // Page labels and buttons are refreshed before the grid is rebuilt for the new
                // page.
                UpdatePageInfo();
                
                CreateVideoGrid(_camerasPerPage);
                
                // Eğer daha önce çalışıyorsa ve playback yoksa otomatik başlat
                if (_dvrManager.IsConnected && !_isPlaybackActive)
                {
                    // The live-view button handler is reused with null arguments to start streams
                    // for the cameras on the new page.
                    BtnStartLiveView_Click(null, null);
                }
                else
                {
                    lblStatus.Text = $"Sayfa {_currentPage} gösteriliyor";
                }

                if (_isMotionDetectionActive && _multiCameraDetector != null && !_isPlaybackActive)
                {
                    RebindYoloForCurrentPage();
                }
            }
        }

        private void BtnNextPage_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens on the last page. For example, page 2 of 3 moves to page 3, and the
            // next button is then disabled.
            if (_currentPage < _totalPages)
            {
                _currentPage++;
                UpdatePageInfo();

                CreateVideoGrid(_camerasPerPage);
                
                // Eğer daha önce çalışıyorsa ve playback yoksa otomatik başlat
                if (_dvrManager.IsConnected && !_isPlaybackActive)
                {
                    BtnStartLiveView_Click(null, null);
                }
                else
                {
                    lblStatus.Text = $"Sayfa {_currentPage} gösteriliyor";
                }

                if (_isMotionDetectionActive && _multiCameraDetector != null && !_isPlaybackActive)
                {
                    RebindYoloForCurrentPage();
                }
            }
        }

        private void UpdatePageInfo()
        {
            lblPageInfo.Text = $"Sayfa {_currentPage}/{_totalPages}";

            // 32 ve üzeri kamera görünümünde sayfalama gizli/pasif
            bool pagingAvailable = _camerasPerPage < 32;
            btnPrevPage.IsEnabled = pagingAvailable && _currentPage > 1;
            btnNextPage.IsEnabled = pagingAvailable && _currentPage < _totalPages;
        }

        private void UpdateUI()
        {
            bool connected = _dvrManager.IsConnected;
            // Live view can only be started while connected and outside playback.
            btnStartLiveView.IsEnabled = connected && !_isPlaybackActive;
            // Open RTSP her zaman aktif olmalı
            btnOpenRtsp.IsEnabled = true;
        }

        private void LstChannels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not a ChannelInfo, such as null after the list is cleared,
            // leaves _selectedChannel unchanged.
            if (lstChannels.SelectedItem is ChannelInfo channel)
            {
                _selectedChannel = channel;
                UpdateUI();
            }
        }

        private void LstChannels_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (lstChannels.SelectedItem is ChannelInfo channel)
            {
                ShowSingleChannelView(channel.Number);
            }
        }


        #region Zoom (Tek Kamera Tam Boyut)

        /// <summary>
        /// Verilen kanala tıklayınca o kamerayı tam boyutta (1x1) gösterir.
        /// Zoom ekranına geçerken mevcut sayfa ve görünüm sayısı kaydedilir,
        /// çift tıklayınca geri dönülür.
        /// </summary>
        private void ZoomToChannel(int channelNumber)
        {
            // Henüz bağlanılmamışsa hiçbir şey yapma
            if (!_dvrManager.IsConnected) return;

            // Playback aktifse, zoom sadece o kanalın en büyük hali olsun,
            // tarih araması vs. bozulmasın.
            if (_isPlaybackActive)
            {
                // In playback the zoom state is not recorded, so ExitZoomMode returns early for
                // this case.
                ShowSingleChannelView(channelNumber);
                return;
            }

            // İlk zoom'da geri dönüş için mevcut durumu kaydet
            if (!_isSingleViewMode)
            {
                // The layout is saved only on the first zoom, so zooming to another channel while
                // already zoomed keeps the original layout. For example, zooming channel 5 from 16
                // per page on page 2 saves 16 and 2, zooming channel 7 next keeps them, and
                // exiting restores 16 per page on page 2.
                _preZoomCamerasPerPage = _camerasPerPage;
                _preZoomPage = _currentPage;
            }

            _isSingleViewMode = true;
            _zoomedChannel = channelNumber;
            _camerasPerPage = 1;

            // Tüm canlı akışları durdur (gerçek SDK durdurma)
            CreateVideoGrid(1);
            // After all streams stop, the active-channel set is cleared so it matches the streams
            // that are now running: none.
            _dvrManager.StopAllLiveViews();
            _activeLiveChannels.Clear();

            // Sadece tıklanan kanalın canlı akışını 1x1 panele bağla
            if (_videoPanels.TryGetValue(1, out var panel))
            {
                bool isEnabled = true;
                // A channel with no entry in _channelEnabledStates counts as enabled.
                if (_channelEnabledStates.TryGetValue(channelNumber, out bool enabled))
                    isEnabled = enabled;

                if (isEnabled)
                {
                    bool success = _dvrManager.StartLiveView(panel.Handle, channelNumber, true);
                    if (success)
                    {
                        // The channel is recorded as active only when the stream starts, so a
                        // failed start leaves the set empty.
                        _activeLiveChannels.Add(channelNumber);
                    }
                }
                else
                {
                    // A disabled channel gets a black panel, and Invalidate forces the panel to
                    // repaint.
                    panel.BackColor = System.Drawing.Color.Black;
                    panel.Invalidate();
                }
            }

            lblStatus.Text = $"🔍 Zoom - Kanal {channelNumber} (Çıkmak için çift tıklayın)";

            // Tam boyut kamerada SADECE seçili kanal YOLO'ya gönderilsin
            if (_isMotionDetectionActive && _multiCameraDetector != null && !_isPlaybackActive)
            {
                RebindYoloForCurrentPage();
            }

        }

        /// <summary>
        /// Zoom (Tek Kamera) modundan çıkıp bir önceki ekrana döner.
        /// </summary>
        private void ExitZoomMode()
        {
            // Returns at once unless ZoomToChannel set single-view mode, so the saved pre-zoom
            // values are only used after they have been filled.
            if (!_isSingleViewMode) return;

            _camerasPerPage = _preZoomCamerasPerPage;
            _currentPage = _preZoomPage;
            _isSingleViewMode = false;
            // -1 marks that no channel is zoomed.
            _zoomedChannel = -1;

            // The page labels and buttons are refreshed for the restored layout before the grid is
            // rebuilt.
            UpdatePageInfo();
            CreateVideoGrid(_camerasPerPage);

            if (_dvrManager.IsConnected)
            {
                // Unlike the paging handlers, this restarts live view whenever the DVR is
                // connected, without checking playback.
                BtnStartLiveView_Click(null, null);
            }

            if (_isMotionDetectionActive && _multiCameraDetector != null && !_isPlaybackActive)
            {
                RebindYoloForCurrentPage();
            }

            lblStatus.Text = "↩️ Ana ekrana dönüldü";
        }

        #endregion

    }
}
