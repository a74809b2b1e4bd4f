/*
 * Builds the camera wall and changes how many cameras show per page. CreateVideoGrid first
 * disposes and clears the previous cells, then lays out a grid of bordered cells. Each cell holds
 * a WinForms panel, whose native handle is where StartLiveView draws, and a hover popup with an
 * ON/OFF toggle for that channel. Panels go into _videoPanels keyed by slot, while the host Tag,
 * the toggle and the double-click use the DVR channel number. MnView_Click pauses the detector
 * bridge, recomputes paging and rebuilds the grid, then restarts live view or redraws the playback
 * timeline.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace HikvisionDVRViewer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds cameraCount cells and also reads _currentPage, _camerasPerPage, _isSingleViewMode
        /// and _zoomedChannel, so those must be set before it is called.
        /// </summary>
        private void CreateVideoGrid(int cameraCount)
        {
            // The old cells, rows, columns and panel map are all cleared, so the panel map holds
            // only the cells built here. The old hosts are disposed with their native panels.
            foreach (var oldHost in _mainVideoGrid.Children.OfType<Border>().Select(b => b.Child).OfType<Grid>()
                         .SelectMany(g => g.Children.OfType<WindowsFormsHost>()).ToList())
                oldHost.Dispose();
            _mainVideoGrid.Children.Clear();
            _mainVideoGrid.RowDefinitions.Clear();
            _mainVideoGrid.ColumnDefinitions.Clear();
            _videoPanels.Clear();

            int rows, cols;
            // Maps the camera count to a layout; for example, 8 gives 2 rows of 4. Counts not
            // listed, such as 9, fall back to 3 rows of 6, which is 18 slots.
            switch (cameraCount)
            {
                case 1: rows = 1; cols = 1; break;
                case 4: rows = 2; cols = 2; break;
                case 8: rows = 2; cols = 4; break;
                case 16: rows = 4; cols = 4; break;
                case 32: rows = 6; cols = 6; break;
                case 36: rows = 6; cols = 6; break;
                case 48: rows = 8; cols = 6; break;
                case 64: rows = 8; cols = 8; break;
                default: rows = 3; cols = 6; break;
            }

            for (int i = 0; i < rows; i++) _mainVideoGrid.RowDefinitions.Add(new RowDefinition());
            for (int i = 0; i < cols; i++) _mainVideoGrid.ColumnDefinitions.Add(new ColumnDefinition());

            // First channel on the current page: page 3 at 16 per page gives (3-1)*16+1 = 33.
            int startChannel = (_currentPage - 1) * _camerasPerPage + 1;

            for (int i = 0; i < cameraCount; i++)
            {
                // Cells fill left to right, then downward: with 4 columns, i = 5 goes to row 1,
                // column 1.
                int row = i / cols;
                int col = i % cols;

                Border cellBorder = new Border
                {
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(1),
                    Background = Brushes.Black
                };

                int actualChannel;
                // In zoom mode every cell built here shows the zoomed channel instead of a page
                // channel.
                if (_isSingleViewMode && _zoomedChannel > 0)
                {
                    actualChannel = _zoomedChannel;
                }
                else
                {
                    actualChannel = startChannel + i;
                }

                // A slot past MAX_CHANNELS still gets an empty black border so the layout keeps
                // its shape, but it gets no panel, so _videoPanels has no entry for it.
                if (actualChannel > MAX_CHANNELS)
                {
                    Grid.SetRow(cellBorder, row);
                    Grid.SetColumn(cellBorder, col);
                    _mainVideoGrid.Children.Add(cellBorder);
                    continue;
                }

                // The panel map is keyed by the 1-based slot on the page, not by the channel
                // number.
                int uiKey = i + 1;

                WindowsFormsHost videoHost = new WindowsFormsHost { Tag = actualChannel };
                System.Windows.Forms.Panel winFormsPanel = new System.Windows.Forms.Panel { BackColor = System.Drawing.Color.Black, Dock = System.Windows.Forms.DockStyle.Fill };
                videoHost.Child = winFormsPanel;
                _videoPanels[uiKey] = winFormsPanel;

                // Copied into a local on each pass so each cell's handler keeps its own channel.
                int channelForClick = actualChannel;
                winFormsPanel.DoubleClick += (s, e) =>
                {
                    // In single view a double-click leaves zoom; otherwise it zooms into this
                    // cell's channel.
                    Dispatcher.Invoke(() =>
                    {
                        if (_isSingleViewMode) ExitZoomMode(); else ZoomToChannel(channelForClick);
                    });
                };

                Popup overlayPopup = new Popup
                {
                    PlacementTarget = cellBorder,
                    Placement = PlacementMode.Top,
                    HorizontalOffset = 0,
                    VerticalOffset = 0,
                    AllowsTransparency = true,
                    PopupAnimation = PopupAnimation.Fade,
                    StaysOpen = true,
                    IsOpen = false
                };

                Border popupContent = new Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(140, 0, 0, 0)),
                    CornerRadius = new CornerRadius(0, 0, 0, 5),
                    Padding = new Thickness(4)
                };

                bool isChannelEnabled;
                // A channel with no stored state counts as enabled, and the click handler uses the
                // same default, so the first click turns it off.
                if (!_channelEnabledStates.TryGetValue(actualChannel, out isChannelEnabled)) isChannelEnabled = true;

                Button btnToggle = new Button
                {
                    Content = isChannelEnabled ? "ON" : "OFF",
                    Width = 40,
                    Height = 20,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Cursor = Cursors.Hand,
                    Background = isChannelEnabled ? Brushes.Green : Brushes.Red,
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(0)
                };
                
                // Flips the stored state and updates the button. Turning a channel on starts its
                // stream on this panel only when connected and not in playback, and the last
                // argument is true only when this is the zoomed channel. Turning it off clears the
                // panel and refreshes live view.
                btnToggle.Click += (s, e) =>
                {
                    bool currentState;
                    if (!_channelEnabledStates.TryGetValue(actualChannel, out currentState)) currentState = true;
                    bool newState = !currentState;
                    _channelEnabledStates[actualChannel] = newState;
                    btnToggle.Content = newState ? "ON" : "OFF";
                    btnToggle.Background = newState ? Brushes.Green : Brushes.Red;

                    if (newState)
                    {
                        if (_dvrManager.IsConnected && !_isPlaybackActive)
                        {
                            if (_dvrManager.StartLiveView(winFormsPanel.Handle, actualChannel, (_isSingleViewMode && _zoomedChannel == actualChannel)))
                            {
                                // Only a start that returned true is added to the active set.
                                _activeLiveChannels.Add(actualChannel);
                            }
                        }
                    }
                    else
                    {
                        _activeLiveChannels.Remove(actualChannel);
                        winFormsPanel.BackColor = System.Drawing.Color.Black;
                        
                        // Siyah ekran overlay kalıntısını temizlemek için panel yüzeyini zorla temizle
                        try
                        {
                            // If drawing on the panel throws, the error is swallowed and the
                            // Invalidate and Update below still repaint it.
                            using (var g = winFormsPanel.CreateGraphics())
                            {
                                g.Clear(System.Drawing.Color.Black);
                            }
                        }
                        catch { }
                        
                        winFormsPanel.Invalidate();
                        winFormsPanel.Update();
                        
                        if (_dvrManager.IsConnected && !_isPlaybackActive)
                        {
                            // In single view every stream is stopped; otherwise live view is
                            // restarted through the same handler as the start button.
                            if (_isSingleViewMode) _dvrManager.StopAllLiveViews(); else BtnStartLiveView_Click(null, null);
                        }
                    }

                    // Rebinds the detector so it follows the changed set of channels.
                    if (_isMotionDetectionActive && _multiCameraDetector != null && !_isPlaybackActive) RebindYoloForCurrentPage();
                };

                popupContent.Child = btnToggle;
                overlayPopup.Child = popupContent;

                // The popup opens only while connected and outside playback. Relative placement
                // with an offset of the cell's current width minus 55 puts the button near the
                // cell's top right corner.
                winFormsPanel.MouseEnter += (s, e) =>
                {
                    if (!_dvrManager.IsConnected || _isPlaybackActive) return;

                    Dispatcher.Invoke(() =>
                    {
                        overlayPopup.Placement = PlacementMode.Relative;
                        overlayPopup.HorizontalOffset = cellBorder.ActualWidth - 55;
                        overlayPopup.VerticalOffset = 0;
                        overlayPopup.IsOpen = true;
                    });
                };

                winFormsPanel.MouseLeave += (s, e) =>
                {
                    // The 150 ms delay gives the pointer time to move from the native panel onto
                    // the popup; the popup closes only if the pointer is over neither the button
                    // nor its border.
                    Dispatcher.Invoke(async () =>
                    {
                        await Task.Delay(150);
                        if (!btnToggle.IsMouseOver && !popupContent.IsMouseOver)
                        {
                            overlayPopup.IsOpen = false;
                        }
                    });
                };

                popupContent.MouseLeave += (s, e) =>
                {
                    // Leaving the popup itself closes it at once.
                    overlayPopup.IsOpen = false;
                };

                Grid cellGrid = new Grid();
                cellGrid.Children.Add(videoHost);
                // The popup is a child of the cell grid, and a WPF Popup opens in its own window,
                // so it shows over the WinForms host.
                cellGrid.Children.Add(overlayPopup);

                cellBorder.Child = cellGrid;

                Grid.SetRow(cellBorder, row);
                Grid.SetColumn(cellBorder, col);
                _mainVideoGrid.Children.Add(cellBorder);
            }

            // Once the rebuild is done, a running detector is rebound to the new panels, except in
            // playback.
            if (_isMotionDetectionActive && _multiCameraDetector != null && !_isPlaybackActive) RebindYoloForCurrentPage();
        }

        /// <summary>
        /// Does nothing before the window has loaded or in single view. The Tag holds the new
        /// per-page count as text; int.Parse throws if it is not a whole number.
        /// </summary>
        private async void MnView_Click(object sender, RoutedEventArgs e)
        {
            if (!_isWindowLoaded || _isSingleViewMode) return;

            if (sender is MenuItem clickedMenuItem && clickedMenuItem.Tag != null)
            {
                int newPerPage = int.Parse(clickedMenuItem.Tag.ToString());
                // The header text is updated even when the count has not changed.
                mnuMainView.Header = $"Görünüm ({newPerPage}) ▾";

                if (newPerPage == _camerasPerPage) return;

                // Cancelling the previous token only stops a change still waiting in its 120 ms
                // delay; that change ends in the TaskCanceledException caught below.
                _viewChangeCts?.Cancel();
                CancellationTokenSource cts = new CancellationTokenSource();
                _viewChangeCts = cts;

                try
                {
                    // The detector bridge is paused before the old panels are disposed, and the
                    // finally block lifts the pause.
                    DvrYoloBridge.SetGlobalPause(true);
                    await Task.Delay(120, cts.Token);

                    _camerasPerPage = newPerPage;
                    CalculateTotalPages();
                    UpdateViewCheckmarks();

                    // Yielding at Background priority lets pending input and rendering run before
                    // the grid is rebuilt.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                    CreateVideoGrid(_camerasPerPage);

                    // During playback the timeline is redrawn instead of starting live view.
                    if (_isPlaybackActive) DrawTimeline();
                    else if (_dvrManager.IsConnected)
                    {
                        await Dispatcher.Yield(DispatcherPriority.Background);
                        BtnStartLiveView_Click(null, null);
                    }

                    // Rebinds the detector again after live view has been restarted.
                    if (_isMotionDetectionActive && _multiCameraDetector != null && !_isPlaybackActive) RebindYoloForCurrentPage();
                }
                catch (TaskCanceledException) { }
                finally
                {
                    // The pause is lifted by the latest change only, whether it finished or threw;
                    // a change cancelled by a newer one leaves it to that one.
                    if (_viewChangeCts == cts) DvrYoloBridge.SetGlobalPause(false);
                }
            }
        }
    }
}
