/*
 * Implements recorded-video playback for the main window: a time-range search for recordings on
 * the selected channel, playback in a single video cell, speed and pause controls, and a canvas
 * timeline that can be dragged to seek. Starting playback fills the shared fields
 * _playbackStartTime, _playbackEndTime, _recordingSegments and _currentPlaybackTime, and
 * DrawTimeline and the drag handlers read them. _isPlaybackActive gates every control handler, and
 * _isPlaying tracks pause state. _isDraggingTimeline makes the timer tick stand aside while the
 * user drags, so the tick does not overwrite the preview cursor and time label. Stopping restores
 * the default multi-camera live view.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace HikvisionDVRViewer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Validates the channel, dates and times, then searches for recordings before starting
    /// anything. An async void handler has no caller to receive exceptions, so the catch block is
    /// the only place where failures here are reported.
    /// </summary>
    private async void BtnPlayByTime_Click(object sender, RoutedEventArgs e)
    {
        if (!_dvrManager.IsConnected || _selectedChannel == null)
        {
            MessageBox.Show("⚠️ Lütfen önce bir kanal seçin!\n\n" +
                "💡 Sol taraftaki kanal listesinden seçim yapın.",
                "Kanal Seçilmedi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            int selectedChannelNumber = _selectedChannel.Number;

            if (dpStartDate.SelectedDate == null || dpEndDate.SelectedDate == null)
            {
                MessageBox.Show("Lütfen tarih seçin!", "Uyarı",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both fields must parse as TimeSpan values; if either fails, nothing below runs and
            // the previous playback range stays unchanged.
            if (!TimeSpan.TryParse(txtStartTime.Text, out TimeSpan start) ||
                !TimeSpan.TryParse(txtEndTime.Text, out TimeSpan end))
            {
                MessageBox.Show("Saat formatı hatalı! Doğru format: HH:mm:ss",
                    "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Adds the parsed time of day to midnight of each picked date, so start and end may
            // fall on different days. For example, 08:00 on one day and 10:30 on the same day
            // gives a 2.5-hour range.
            _playbackStartTime = dpStartDate.SelectedDate.Value.Date + start;
            _playbackEndTime = dpEndDate.SelectedDate.Value.Date + end;

            if (_playbackEndTime <= _playbackStartTime)
            {
                MessageBox.Show("Bitiş zamanı başlangıç zamanından sonra olmalıdır!",
                    "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // FindRecordFiles runs synchronously on the UI thread, so the wait cursor stays until
            // it returns. The catch block also clears the cursor in case the search throws.
            Mouse.OverrideCursor = Cursors.Wait;
            lblStatus.Text = $"🔍 Kanal {selectedChannelNumber} için kayıtlar aranıyor...";

            _recordingSegments = _dvrManager.FindRecordFiles(selectedChannelNumber, _playbackStartTime, _playbackEndTime);

            Mouse.OverrideCursor = null;

            if (_recordingSegments == null || _recordingSegments.Count == 0)
            {
                MessageBox.Show(
                    $"❌ Kanal {selectedChannelNumber} için belirtilen tarih aralığında kayıt bulunamadı!\n\n" +
                    $"📅 Aralık: {_playbackStartTime:dd.MM.yyyy HH:mm} - {_playbackEndTime:dd.MM.yyyy HH:mm}\n\n" +
                    "💡 Farklı bir tarih aralığı veya kanal deneyin.",
                    "Kayıt Bulunamadı", MessageBoxButton.OK, MessageBoxImage.Information);

                lblStatus.Text = $"❌ Kanal {selectedChannelNumber} için kayıt bulunamadı";
                return;
            }

            MessageBox.Show(
                $"✅ {_recordingSegments.Count} adet kayıt bulundu!\n\n" +
                $"📹 Kanal: {selectedChannelNumber}\n" +
                $"📅 Aralık: {_playbackStartTime:dd.MM.yyyy HH:mm} - {_playbackEndTime:dd.MM.yyyy HH:mm}\n\n" +
                $"▶️ Kayıt oynatma başlatılıyor...",
                "Kayıtlar Bulundu", MessageBoxButton.OK, MessageBoxImage.Information);

            // Live views are stopped and the grid shrinks to a single cell before playback takes
            // over a video panel.
            _dvrManager.StopAllLiveViews();
            _activeLiveChannels.Clear();
            _camerasPerPage = 1;
            CreateVideoGrid(1);
            // Yields for 100 ms so the newly built grid can exist before its panel handle is
            // passed to the SDK.
            await System.Threading.Tasks.Task.Delay(100);

            // Playback uses the panel keyed 1. If that key is missing, the handler ends with no
            // message and no status change.
            if (_videoPanels.TryGetValue(1, out var videoPanel))
            {
                bool success = _dvrManager.StartPlayback(videoPanel.Handle, selectedChannelNumber,
                    _playbackStartTime, _playbackEndTime);

                if (success)
                {
                    _currentPlaybackChannel = selectedChannelNumber;
                    _isPlaying = true;
                    _currentPlaybackTime = _playbackStartTime;
                    _currentSpeed = 1;

                    // State is set only after StartPlayback reports success, so a failed start
                    // leaves the timer stopped and the timeline hidden.
                    _timelineTimer.Start();
                    grpTimeline.Visibility = Visibility.Visible;
                    // Runs at Loaded priority so the timeline canvas, which was just made visible,
                    // has been laid out first. DrawTimeline returns early while ActualWidth or
                    // ActualHeight is zero.
                    await Dispatcher.InvokeAsync(() => DrawTimeline(), System.Windows.Threading.DispatcherPriority.Loaded);

                    btnPlayPause.Content = "⏸ Duraklat";
                    lblStatus.Text = $"▶️ Oynatılıyor - Kanal {selectedChannelNumber}";
                    lblPlaySpeed.Text = "Hız: x1";

                    _isPlaybackActive = true;
                    btnTogglePlayback.Content = "⏹ Durdur";
                    btnTogglePlayback.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(244, 67, 54));

                    UpdateUI();
                }
                else
                {
                    // Reads the last error from whichever SDK matches the manager's runtime type,
                    // and also uses that SDK's error-message lookup.
                    bool isDahua = _dvrManager is DahuaDVRManager;
                    uint error = isDahua ? DahuaSDK.CLIENT_GetLastError() : HikvisionSDK.NET_DVR_GetLastError();
                    MessageBox.Show(
                        $"❌ Kayıt oynatma başarısız!\n\n" +
                        $"📹 Kanal: {selectedChannelNumber}\n" +
                        $"⚠️ Hata Kodu: {error}\n" +
                        $"📝 Açıklama: {(isDahua ? DahuaSDK.GetErrorMessage(error) : HikvisionSDK.GetErrorMessage(error))}",
                        "Oynatma Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
                    lblStatus.Text = $"❌ Oynatma başarısız - Kanal {selectedChannelNumber}";
                }
            }
        }
        catch (Exception ex)
        {
            Mouse.OverrideCursor = null;
            MessageBox.Show($"Kayıt oynatma hatası:\n\n{ex.Message}",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            lblStatus.Text = "❌ Kayıt oynatma hatası";
        }
    }

    /// <summary>
    /// Tears down playback and rebuilds the default live layout. All playback flags are cleared
    /// before the grid is recreated, and the timer is stopped so no tick redraws a hidden timeline.
    /// </summary>
    private void BtnStopPlayback_Click(object sender, RoutedEventArgs e)
    {
        if (!_isPlaybackActive)
            return;

        _dvrManager.StopPlayback();
        _isPlaybackActive = false;
        _isPlaying = false;
        _isDraggingTimeline = false;
        _timelineTimer.Stop();

        grpTimeline.Visibility = Visibility.Collapsed;
        lblStatus.Text = "⏹️ Kayıt durduruldu";

        _isSingleViewMode = false;
        _zoomedChannel = -1;
        _camerasPerPage = _defaultStartupView;
        _currentPage = 1;
        CalculateTotalPages();
        mnuMainView.Header = $"Görünüm ({_camerasPerPage}) ▾";
        UpdateViewCheckmarks();
        UpdatePageInfo();

        CreateVideoGrid(_camerasPerPage);

        if (_dvrManager.IsConnected)
        {
            // Reuses the live-view button handler with null arguments to restart live cameras in
            // the rebuilt grid.
            BtnStartLiveView_Click(null, null);
        }

        btnTogglePlayback.Content = "▶️ Kaydı Oynat";
        btnTogglePlayback.Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(76, 175, 80));

        UpdateUI();
    }

    /// <summary>
    /// Polls the device for its current playback position. Ticks are ignored while the user drags
    /// the timeline or while playback is paused; a null time from the device leaves the label and
    /// drawing as they were.
    /// </summary>
    private void TimelineTimer_Tick(object? sender, EventArgs e)
    {
        if (_isDraggingTimeline)
            return;

        if (!_isPlaybackActive || !_isPlaying)
            return;

        DateTime? currentTime = _dvrManager.GetCurrentPlaybackTime();
        if (currentTime.HasValue)
        {
            _currentPlaybackTime = currentTime.Value;
            lblCurrentTime.Text = _currentPlaybackTime.ToString("HH:mm:ss");
            DrawTimeline();
        }
    }

    /// <summary>
    /// Rebuilds the whole timeline from scratch on each call. From top to bottom it draws recording
    /// bars starting at y=5 with height minus 30, tick lines from height minus 25 to height minus
    /// 5, labels at height minus 20, and a red position cursor. Clearing the canvas also removes
    /// any preview cursor.
    /// </summary>
    private void DrawTimeline()
    {
        timelineCanvas.Children.Clear();

        double width = timelineCanvas.ActualWidth;
        double height = timelineCanvas.ActualHeight;

        if (width <= 0 || height <= 0)
            return;

        TimeSpan totalDuration = _playbackEndTime - _playbackStartTime;
        if (totalDuration.TotalSeconds <= 0)
            return;

        var background = new System.Windows.Shapes.Rectangle
        {
            Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(240, 240, 240)),
            Width = width,
            Height = height
        };
        System.Windows.Controls.Canvas.SetLeft(background, 0);
        System.Windows.Controls.Canvas.SetTop(background, 0);
        timelineCanvas.Children.Add(background);

        if (_recordingSegments != null)
        {
            double barHeight = height - 30;

            foreach (var segment in _recordingSegments)
            {
                // Skips segments entirely outside the range and clips the rest to it. For example,
                // with a range of 08:00–10:00 and a width of 600, a segment from 08:30 to 09:00
                // maps to startX 150 and endX 300.
                if (segment.StartTime >= _playbackEndTime || segment.EndTime <= _playbackStartTime)
                    continue;

                DateTime actualStart = segment.StartTime < _playbackStartTime ?
                    _playbackStartTime : segment.StartTime;
                DateTime actualEnd = segment.EndTime > _playbackEndTime ?
                    _playbackEndTime : segment.EndTime;

                TimeSpan startOffset = actualStart - _playbackStartTime;
                TimeSpan endOffset = actualEnd - _playbackStartTime;

                double startX = (startOffset.TotalSeconds / totalDuration.TotalSeconds) * width;
                double endX = (endOffset.TotalSeconds / totalDuration.TotalSeconds) * width;
                double barWidth = endX - startX;

                // Very short segments are widened to 2 pixels so they remain visible.
                if (barWidth < 2)
                    barWidth = 2;

                var rect = new System.Windows.Shapes.Rectangle
                {
                    Fill = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(76, 175, 80)),
                    Width = barWidth,
                    Height = barHeight,
                    Stroke = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(56, 142, 60)),
                    StrokeThickness = 1
                };

                System.Windows.Controls.Canvas.SetLeft(rect, startX);
                System.Windows.Controls.Canvas.SetTop(rect, 5);
                timelineCanvas.Children.Add(rect);
            }
        }

        // Uses two intervals per started hour, spread evenly over the actual range. For example, a
        // 2.5-hour range rounds up to 3 hours, giving 6 intervals of 25 minutes each and 7 ticks.
        // Any positive duration yields at least 2 intervals, so the division below never uses
        // zero.
        int intervalCount = (int)Math.Ceiling(totalDuration.TotalHours) * 2;

        for (int i = 0; i <= intervalCount; i++)
        {
            double x = (i / (double)intervalCount) * width;

            var line = new System.Windows.Shapes.Line
            {
                X1 = x,
                Y1 = height - 25,
                X2 = x,
                Y2 = height - 5,
                Stroke = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(150, 150, 150)),
                StrokeThickness = 1
            };
            timelineCanvas.Children.Add(line);

            // Each label shows the time at its tick, spread over the whole range like x.
            DateTime time = _playbackStartTime + totalDuration * (i / (double)intervalCount);
            var label = new System.Windows.Controls.TextBlock
            {
                Text = time.ToString("HH:mm"),
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.Normal,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(80, 80, 80))
            };

            // Measures the label with unbounded size to get its width, then centres it on the
            // tick.
            label.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double textWidth = label.DesiredSize.Width;

            System.Windows.Controls.Canvas.SetLeft(label, x - textWidth / 2);
            System.Windows.Controls.Canvas.SetTop(label, height - 20);
            timelineCanvas.Children.Add(label);
        }

        // Places the cursor in proportion to the current time and clamps it to the canvas, so a
        // device time outside the range pins the cursor to an edge.
        TimeSpan currentOffset = _currentPlaybackTime - _playbackStartTime;
        double cursorX = (currentOffset.TotalSeconds / totalDuration.TotalSeconds) * width;

        if (cursorX < 0) cursorX = 0;
        if (cursorX > width) cursorX = width;

        if (_timelineCursor != null)
        {
            timelineCanvas.Children.Remove(_timelineCursor);
        }

        _timelineCursor = new System.Windows.Shapes.Line
        {
            X1 = cursorX,
            Y1 = 0,
            X2 = cursorX,
            Y2 = height - 25,
            Stroke = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(244, 67, 54)),
            StrokeThickness = 3
        };
        timelineCanvas.Children.Add(_timelineCursor);
    }

    /// <summary>
    /// Opens the RTSP window without blocking. Setting Owner keeps it tied to the main window.
    /// </summary>
    private void BtnOpenRtsp_Click(object sender, RoutedEventArgs e)
    {
        var rtspWindow = new RtspViewerWindow { Owner = this };
        rtspWindow.Show();
    }

    /// <summary>
    /// Toggles between pause and resume. _isPlaying, the button text and the status change only
    /// when the SDK call succeeds.
    /// </summary>
    private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (!_isPlaybackActive)
            return;

        if (_isPlaying)
        {
            if (_dvrManager.PausePlayback())
            {
                _isPlaying = false;
                btnPlayPause.Content = "▶ Devam";
                lblStatus.Text = $"⏸ Duraklatıldı - Kanal {_currentPlaybackChannel}";
            }
        }
        else if (_dvrManager.ResumePlayback())
        {
            _isPlaying = true;
            btnPlayPause.Content = "⏸ Duraklat";
            lblStatus.Text = $"▶️ Oynatılıyor - Kanal {_currentPlaybackChannel}";
        }
    }

    /// <summary>
    /// Doubles the displayed speed only if the device accepts FastForward. The value is kept
    /// locally and is not read back from the device.
    /// </summary>
    private void BtnFastForward_Click(object sender, RoutedEventArgs e)
    {
        if (_isPlaybackActive && _dvrManager.FastForward())
        {
            _currentSpeed *= 2;
            lblPlaySpeed.Text = $"Hız: x{_currentSpeed:0.##}";
        }
    }

    /// <summary>
    /// FastRewind geri sarmaz, hızı yarıya indirir.
    /// </summary>
    private void BtnSlowDown_Click(object sender, RoutedEventArgs e)
    {
        if (_isPlaybackActive && _dvrManager.FastRewind())
        {
            _currentSpeed /= 2;
            lblPlaySpeed.Text = $"Hız: x{_currentSpeed:0.##}";
        }
    }

    /// <summary>
    /// Resets both the device and the displayed speed to normal.
    /// </summary>
    private void BtnNormalSpeed_Click(object sender, RoutedEventArgs e)
    {
        if (_isPlaybackActive && _dvrManager.PlayNormalSpeed())
        {
            _currentSpeed = 1;
            lblPlaySpeed.Text = "Hız: x1";
        }
    }

    /// <summary>
    /// Zaman çizelgesinde basılı tutup sürükleme: oynatma duraklar, önizleme imleci fareyi izler.
    /// </summary>
    private void TimelineCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_isPlaybackActive)
            return;

        // Remembers whether playback was running so that releasing the mouse can restore it. Mouse
        // capture keeps move and release events coming even if the pointer leaves the canvas.
        _isDraggingTimeline = true;
        _wasPlayingBeforeDrag = _isPlaying;
        if (_isPlaying && _dvrManager.PausePlayback())
            _isPlaying = false;

        timelineCanvas.CaptureMouse();
        UpdatePreviewCursor(e.GetPosition(timelineCanvas).X);
    }

    private void TimelineCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_isDraggingTimeline)
            UpdatePreviewCursor(e.GetPosition(timelineCanvas).X);
    }

    /// <summary>
    /// Bırakınca genişliğin yüzdesi kadar ileri/geri atlar ve sürükleme öncesi oynuyorsa devam eder.
    /// </summary>
    private void TimelineCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Ignores a release without a matching press on the canvas, for example when playback was
        // inactive at press time.
        if (!_isDraggingTimeline)
            return;

        _isDraggingTimeline = false;
        timelineCanvas.ReleaseMouseCapture();

        double width = timelineCanvas.ActualWidth;
        if (width > 0)
        {
            // Converts the release position into a whole percentage of the range, clamped to
            // 0–100. For example, x=450 on a 600-wide canvas gives 0.75, which becomes 75. With an
            // 08:00–10:00 range, the estimated time becomes 09:30.
            double ratio = Math.Clamp(e.GetPosition(timelineCanvas).X / width, 0, 1);
            if (_dvrManager.SetPlaybackPosition((int)Math.Round(ratio * 100)))
            {
                _currentPlaybackTime = _playbackStartTime + TimeSpan.FromTicks((long)((_playbackEndTime - _playbackStartTime).Ticks * ratio));
                lblCurrentTime.Text = _currentPlaybackTime.ToString("HH:mm:ss");
            }
        }

        // Resumes only if playback was running before the drag, and does so even when the seek was
        // rejected.
        if (_wasPlayingBeforeDrag && _dvrManager.ResumePlayback())
            _isPlaying = true;

        // Clears the preview reference; the following redraw clears the canvas, which also removes
        // the preview line.
        _previewCursor = null;
        DrawTimeline();
    }

    /// <summary>
    /// Moves the blue preview line to x, clamped to the canvas, and shows the time at that point.
    /// The line is recreated if a redraw has removed it from the canvas.
    /// </summary>
    private void UpdatePreviewCursor(double x)
    {
        double width = timelineCanvas.ActualWidth;
        double height = timelineCanvas.ActualHeight;
        if (width <= 0 || height <= 0)
            return;

        x = Math.Clamp(x, 0, width);
        if (_previewCursor == null || !timelineCanvas.Children.Contains(_previewCursor))
        {
            _previewCursor = new System.Windows.Shapes.Line
            {
                Stroke = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(33, 150, 243)),
                StrokeThickness = 2
            };
            timelineCanvas.Children.Add(_previewCursor);
        }

        _previewCursor.X1 = x;
        _previewCursor.X2 = x;
        _previewCursor.Y1 = 0;
        _previewCursor.Y2 = height - 25;

        var previewTime = _playbackStartTime + TimeSpan.FromTicks((long)((_playbackEndTime - _playbackStartTime).Ticks * (x / width)));
        lblCurrentTime.Text = previewTime.ToString("HH:mm:ss");
    }
}
