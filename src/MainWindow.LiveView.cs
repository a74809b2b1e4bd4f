/*
 * Starts live video for the main window's panels and returns the view to its startup layout. The
 * live-view handler either streams one zoomed channel into panel 1 or streams every channel of the
 * current page. Before starting anything, it stops playback timing, stops all running streams and
 * clears the active-channel set. Channels marked disabled are painted black instead of streamed.
 * The home handler resets paging and zoom, rebuilds the grid and then reuses the live-view handler
 * when connected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms; // WinForms Panel için
using System.Drawing;

namespace HikvisionDVRViewer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns without changing any state unless the DVR manager reports a connection.
        /// </summary>
        private void BtnStartLiveView_Click(object sender, RoutedEventArgs e)
        {
            if (!_dvrManager.IsConnected) return;
            
            // Both conditions are needed: the home handler sets the zoomed channel to -1, so a
            // later call falls through to the page branch.
            if (_isSingleViewMode && _zoomedChannel > 0)
            {
                // Switch to single channel view
                _isPlaybackActive = false;
                _timelineTimer.Stop();
                grpTimeline.Visibility = Visibility.Collapsed;
                // Stopping every stream and clearing the set first keeps _activeLiveChannels
                // limited to channels whose StartLiveView call in this pass returned true.
                _dvrManager.StopAllLiveViews();
                _activeLiveChannels.Clear();
                
                // Attach zoomed channel to panel 1
                if (_videoPanels.TryGetValue(1, out var singlePanel))
                {
                    // Check if channel is enabled
                    bool isEnabled = true;
                    // A channel with no entry in the enable map counts as enabled.
                    if (_channelEnabledStates.TryGetValue(_zoomedChannel, out bool enabled))
                    {
                        isEnabled = enabled;
                    }
                    
                    if (isEnabled)
                    {
                        // The true argument asks for the high-quality stream in single view, and
                        // the channel is recorded only if the start succeeded.
                        if (_dvrManager.StartLiveView(singlePanel.Handle, _zoomedChannel, true)) // Single view = high quality
                            _activeLiveChannels.Add(_zoomedChannel);
                    }
                    else
                    {
                        singlePanel.BackColor = System.Drawing.Color.Black;
                        // Safe fallback: Skip disabled channel preview to prevent DVR crash
                        try
                        {
                            // Clearing right away, besides setting BackColor and invalidating,
                            // blanks the panel at once; drawing failures are swallowed so the
                            // handler keeps going.
                            using (var graphics = singlePanel.CreateGraphics())
                            {
                                graphics.Clear(System.Drawing.Color.Black);
                            }
                        }
                        catch { /* Ignore graphics errors */ }
                        singlePanel.Invalidate();
                    }
                }
                
                lblStatus.Text = $"Canlı yayın aktif - Kanal {_zoomedChannel} (Zoom)";
                
                // ✅ Apply plate-only detection to single view channel
                if (_isMotionDetectionActive && _multiCameraDetector != null && !_isPlaybackActive)
                {
                    // Rebinding runs only after the streams above were started, and only when
                    // detection is on and a detector exists.
                    RebindYoloForCurrentPage();
                }
            }
            else
            {
                _isSingleViewMode = false;
                _isPlaybackActive = false;
                _timelineTimer.Stop();
                grpTimeline.Visibility = Visibility.Collapsed;
                _dvrManager.StopAllLiveViews();
                _activeLiveChannels.Clear();
                
                // Page 2 with 9 cameras per page gives firstChannel 10 and, below, lastChannel
                // min(18, MAX_CHANNELS).
                int firstChannel = (_currentPage - 1) * _camerasPerPage + 1;
                int lastChannel;
                
                // For 64-camera setup, always use sequential channel mapping
                if (_camerasPerPage >= 32)
                {
                    // With 32 or more per page the range always runs to MAX_CHANNELS, whatever the
                    // page; for example page 2 at 32 per page covers 33 to MAX_CHANNELS.
                    lastChannel = MAX_CHANNELS; // Always 64 for 64-camera setup
                }
                else
                {
                    lastChannel = Math.Min(firstChannel + _camerasPerPage - 1, MAX_CHANNELS);
                }

                // Clear disabled panels and start live view for enabled channels
                for (int ch = firstChannel; ch <= lastChannel; ch++)
                {
                    // Calculate correct panel ID based on layout mode
                    int panelId;
                    // Large layouts use the channel number as the panel id. Smaller ones are
                    // page-relative, so channel 10 on page 2 of a 9-grid goes to panel 1.
                    if (_camerasPerPage >= 32)
                    {
                        // 64-CAMERA: Sequential channel to panel mapping
                        panelId = ch;
                    }
                    else
                    {
                        // 4/9/16 CAMERA: Normal panel mapping
                        panelId = ch - firstChannel + 1;
                    }
                    
                    // A channel with no panel under the computed id is skipped silently and is not
                    // counted.
                    if (_videoPanels.TryGetValue(panelId, out var panel))
                    {
                        // KANAL DURUMU KONTROL ET
                        bool isEnabled = true;
                        if (_channelEnabledStates.TryGetValue(ch, out bool enabled))
                        {
                            isEnabled = enabled;
                        }
                        
                        // KANAL DEVRE DIŞI İSE SİYAH PANEL GÖSTER
                        bool isZoomMode = false;
                        
                        if (!isEnabled)
                        {
                            panel.BackColor = System.Drawing.Color.Black;
                            // Safe fallback: Skip disabled channel preview to prevent DVR crash
                            try
                            {
                                using (var graphics = panel.CreateGraphics())
                                {
                                    graphics.Clear(System.Drawing.Color.Black);
                                }
                            }
                            catch { /* Ignore graphics errors */ }
                            panel.Invalidate();
                        }
                        else
                        {
                            // isZoomMode is always false here, so grid panels never request the
                            // high-quality stream.
                            if (_dvrManager.StartLiveView(panel.Handle, ch, isZoomMode)) // Panel ID'ye göre kalite (zoom false)
                                _activeLiveChannels.Add(ch);
                        }
                    }
                }

                // The count is only the successful starts, so it can be lower than the size of the
                // channel range.
                lblStatus.Text = $"Canlı yayın aktif - Kanal {firstChannel}-{lastChannel} ({_activeLiveChannels.Count} aktif)";
                
                // ✅ Apply plate-only detection to current page channels
                if (_isMotionDetectionActive && _multiCameraDetector != null && !_isPlaybackActive)
                {
                    RebindYoloForCurrentPage();
                }
            }
        }

        private void BtnHome_Click(object sender, RoutedEventArgs e)
        {
            // Playback is stopped and its timer halted before the layout is reset, so the
            // live-view call below starts from a clean state.
            if (_isPlaybackActive)
            {
                _dvrManager.StopPlayback();
                _isPlaybackActive = false;
                _isPlaying = false;
                _timelineTimer.Stop();
                grpTimeline.Visibility = Visibility.Collapsed;
            }

            _isSingleViewMode = false;
            _zoomedChannel = -1;
            _camerasPerPage = _defaultStartupView;
            _currentPage = 1;
            // This must follow the reset of _camerasPerPage so the page count and page info match
            // the startup layout.
            CalculateTotalPages();
            mnuMainView.Header = $"Görünüm ({_camerasPerPage}) ▾";
            UpdateViewCheckmarks();
            UpdatePageInfo();
            UpdateUI();
            // The grid is rebuilt before live view restarts so the panels for the new layout exist
            // when streams are attached.
            CreateVideoGrid(_camerasPerPage);

            // Otomatik canlı izlemeyi geri getir
            if (_dvrManager.IsConnected)
            {
                // Null sender and args are fine because the handler reads neither.
                BtnStartLiveView_Click(null, null);
            }
        }
    }
}
