/*
 * Lets the user pick a channel, shows its live view in a Windows Forms panel hosted in WPF, and
 * collects clicked points as a polygon stored in 0..1 fractions of the panel size. Choosing a
 * channel stops the previous live view, starts the new one through the dynamic DVR manager and
 * loads that channel's saved ROI from RoiManager as the starting points. Each click adds a point
 * and draws at once, while the Paint handler redraws from the same list whenever the panel
 * repaints. Saving goes through RoiManager.SaveRoi, and closing the window stops the live view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Point = System.Windows.Point;

namespace HikvisionDVRViewer
{
    /// <summary>
    /// Seçilen kanalın canlı görüntüsü üzerinde tıklayarak ROI poligonu çizilir ve RoiManager'a kaydedilir.
    /// </summary>
    public partial class RoiEditorWindow : Window
    {
        /// <summary>
        /// Dynamic, so StartLiveView and StopLiveView are bound at run time and a missing member
        /// only shows up when it is called.
        /// </summary>
        private readonly dynamic _dvrManager;
        private readonly int _storeId;
        private readonly System.Windows.Forms.Panel _videoPanel;
        /// <summary>
        /// Fractions of the panel width and height, the same normalized form RoiManager stores and
        /// tests against.
        /// </summary>
        private readonly List<Point> _points = new List<Point>();
        /// <summary>
        /// -1 means no channel yet; the click and save handlers do nothing until a channel is
        /// chosen.
        /// </summary>
        private int _currentChannel = -1;

        public RoiEditorWindow(dynamic dvrManager, List<ChannelInfo> channels, int storeId)
        {
            InitializeComponent();
            _dvrManager = dvrManager;
            _storeId = storeId;

            _videoPanel = new System.Windows.Forms.Panel { BackColor = System.Drawing.Color.Black, Dock = System.Windows.Forms.DockStyle.Fill };
            _videoPanel.MouseClick += VideoPanel_MouseClick;
            // Repaints and Invalidate both come back through here, so the overlay is redrawn from
            // _points each time.
            _videoPanel.Paint += (s, e) => DrawPolygon(e.Graphics);
            videoHost.Child = _videoPanel;

            cmbChannel.ItemsSource = channels;
            // Setting index 0 raises CmbChannel_SelectionChanged, which starts the first channel's
            // view.
            Loaded += (s, e) => { if (channels.Count > 0) cmbChannel.SelectedIndex = 0; };
        }

        private void CmbChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbChannel.SelectedItem is not ChannelInfo channel) return;

            // Runs while _currentChannel still holds the old number, so the previous channel's
            // view is the one stopped.
            StopEditorView();
            _currentChannel = channel.Number;
            _dvrManager.StartLiveView(_videoPanel.Handle, channel.Number, true);

            // Kanalın kayıtlı alanı varsa düzenlemeye onunla başla
            _points.Clear();
            // GetRoi returns a copy, or null when the channel has no area, which becomes an empty
            // start.
            _points.AddRange(RoiManager.GetRoi(_storeId, _currentChannel) ?? new List<Point>());
            _videoPanel.Invalidate();
        }

        private void VideoPanel_MouseClick(object? sender, System.Windows.Forms.MouseEventArgs e)
        {
            // The size check keeps the divisions below from dividing by zero.
            if (_currentChannel < 0 || _videoPanel.Width <= 0 || _videoPanel.Height <= 0) return;

            // A click at (160, 90) on a 640x360 panel is stored as (0.25, 0.25).
            _points.Add(new Point(e.X / (double)_videoPanel.Width, e.Y / (double)_videoPanel.Height));
            try
            {
                // Draws straight onto the panel for instant feedback; any drawing exception is
                // swallowed so a click never fails.
                using var g = _videoPanel.CreateGraphics();
                DrawPolygon(g);
            }
            catch { }
        }

        private void DrawPolygon(System.Drawing.Graphics g)
        {
            if (_points.Count == 0) return;

            // Fractions are scaled by the current panel size, so the polygon follows a resize.
            var pts = _points.Select(p => new System.Drawing.PointF((float)(p.X * _videoPanel.Width), (float)(p.Y * _videoPanel.Height))).ToArray();
            using var pen = new System.Drawing.Pen(System.Drawing.Color.Red, 2f);
            // Three or more points draw a closed polygon, two draw a line, and one shows only its
            // dot.
            if (pts.Length >= 3) g.DrawPolygon(pen, pts);
            else if (pts.Length == 2) g.DrawLine(pen, pts[0], pts[1]);
            // Each point gets a 6-pixel red dot centred on it.
            foreach (var p in pts)
                g.FillEllipse(System.Drawing.Brushes.Red, p.X - 3, p.Y - 3, 6, 6);
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            _points.Clear();
            _videoPanel.Invalidate();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_currentChannel < 0) return;
            // An empty list is allowed and makes SaveRoi delete the channel's area; one or two
            // points are refused.
            if (_points.Count > 0 && _points.Count < 3)
            {
                MessageBox.Show("ROI alanı için en az 3 nokta gerekir.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                RoiManager.SaveRoi(_storeId, _currentChannel, _points);
                // Setting DialogResult closes a window shown with ShowDialog.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"ROI kaydedilemedi:\n\n{ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            StopEditorView();
        }

        private void StopEditorView()
        {
            if (_currentChannel >= 0)
            {
                // Errors from stopping the view are ignored so switching channels or closing still
                // goes on.
                try { _dvrManager.StopLiveView(_currentChannel); } catch { }
            }
        }
    }
}
