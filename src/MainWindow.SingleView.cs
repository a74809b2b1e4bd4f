/*
 * Switches the window between a one-panel view of a chosen channel and the earlier multi-panel
 * grid. Entering saves the page size and page, rebuilds the grid with one panel and stops all live
 * streams. It then either restarts playback on that channel over the stored time range or starts
 * live view, and rebinds the detector in live mode. Exiting restores the saved page size and page,
 * rebuilds the grid and calls the live-view start handler. The toggle button either stops or
 * starts playback, depending on `_isPlaybackActive`.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;

namespace HikvisionDVRViewer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tek kanal görünümü moduna geç
        /// </summary>
        private void ShowSingleChannelView(int channelNumber)
        {
            // Without a connection nothing changes, so the saved grid state and the mode flag stay
            // as they were.
            if (!_dvrManager.IsConnected) return;
            
            // Pre-zoom durumunu kaydet
            _preZoomCamerasPerPage = _camerasPerPage;
            // These are saved before `_camerasPerPage` is overwritten, so `ExitSingleViewMode` can
            // return to the same grid, e.g. page 2 of a 9-panel layout.
            _preZoomPage = _currentPage;
            
            _isSingleViewMode = true;
            _zoomedChannel = channelNumber;
            
            // Grid'i tek panele geçir
            _camerasPerPage = 1;
            // Rebuilding with 1 leaves a single panel keyed 1, which the next lookup needs; if
            // that lookup fails, the mode flags stay set but no stream starts.
            CreateVideoGrid(1);
            
            // Panel'i al ve render et
            if (_videoPanels.TryGetValue(1, out var panel))
            {
                // Önce mevcut tüm live view'ları durdur
                _dvrManager.StopAllLiveViews();
                // The set is cleared along with the streams, so it only lists channels started
                // after this point.
                _activeLiveChannels.Clear();
                
                // Playback modundaysa, seçilen kanalda yeniden başlat
                if (_isPlaybackActive)
                {
                    _dvrManager.StopPlayback();
                    _timelineTimer.Stop();
                    
                    // Playback reuses the stored start and end times, so only the channel changes;
                    // the timer was stopped first so it does not tick during the restart.
                    if (_dvrManager.StartPlayback(panel.Handle, channelNumber, _playbackStartTime, _playbackEndTime))
                    {
                        _currentPlaybackChannel = channelNumber;
                        _isPlaying = true;
                        lblStatus.Text = $"▶️ Oynatılıyor - Kanal {channelNumber}";
                        _timelineTimer.Start();
                        
                        // Seçili kanalı güncelle
                        _selectedChannel = _channels.FirstOrDefault(c => c.Number == channelNumber);
                        if (_selectedChannel != null)
                        {
                            lstChannels.SelectedItem = _selectedChannel;
                        }
                        
                        // Kayıt segmentlerini yükle
                        _ = System.Threading.Tasks.Task.Run(() => 
                        {
                            try 
                            {
                                _recordingSegments = _dvrManager.FindRecordFiles(
                                    channelNumber, 
                                    _playbackStartTime, 
                                    _playbackEndTime);
                                
                                Dispatcher.Invoke(() => DrawTimeline());
                            }
                            catch (Exception ex)
                            {
                                // Önceki kanalın segmentleri gösterilmez, hata durum çubuğunda bildirilir
                                Dispatcher.Invoke(() =>
                                {
                                    // Clearing the segments keeps the timeline from showing the
                                    // previous channel's recordings.
                                    _recordingSegments = null;
                                    DrawTimeline();
                                    lblStatus.Text = $"⚠️ Kanal {channelNumber} kayıt listesi alınamadı: {ex.Message}";
                                });
                            }
                        });
                    }
                    else
                    {
                        // Playback was already stopped above, so on failure the panel stays empty
                        // and only the status reports it.
                        lblStatus.Text = $"❌ Kanal {channelNumber} kayıt oynatılamadı";
                    }
                }
                else
                {
                    // Canlı görüntü
                    if (_dvrManager.StartLiveView(panel.Handle, channelNumber, true))
                    {
                        // Only successful starts are recorded, so the set lists channels that are
                        // actually streaming.
                        _activeLiveChannels.Add(channelNumber);
                        lblStatus.Text = $"Tek görünüm - Kanal {channelNumber}";
                    }
                }
            }
            
            // Yeni paneller için yolo bağla (sadece canlı modda)
            if (_isMotionDetectionActive && _multiCameraDetector != null && !_isPlaybackActive)
            {
                // The panel was just recreated, so the detector is bound to it again, but only in
                // live mode.
                RebindYoloForCurrentPage();
            }

            UpdateUI();
        }
        
        /// <summary>
        /// Tek görünüm modundan çık
        /// </summary>
        private void ExitSingleViewMode()
        {
            // This guard stops a second call from rebuilding the grid from stale saved values.
            if (!_isSingleViewMode) return;
            
            _isSingleViewMode = false;
            // -1 marks that no channel is zoomed.
            _zoomedChannel = -1;
            
            // Önceki grid ve sayfa durumunu geri yükle
            _camerasPerPage = _preZoomCamerasPerPage;
            _currentPage = _preZoomPage;
            // The grid is rebuilt before the live-view handler runs, so streams start on the
            // restored panels.
            CreateVideoGrid(_camerasPerPage);
            
            // Canlı görüntüyü yeniden başlat
            BtnStartLiveView_Click(null, null);
            
            // Tek görünümden çıkınca panelleri YOLO'ya tekrar bağla
            if (_isMotionDetectionActive && _multiCameraDetector != null && !_isPlaybackActive)
            {
                RebindYoloForCurrentPage();
            }
        }
        
        /// <summary>
        /// When playback is active this stops it; otherwise it starts playback by time range.
        /// </summary>
        private void BtnTogglePlayback_Click(object sender, RoutedEventArgs e)
        {
            if (_isPlaybackActive)
            {
                BtnStopPlayback_Click(sender, e);
            }
            else
            {
                BtnPlayByTime_Click(sender, e);
            }
        }
    }
}
