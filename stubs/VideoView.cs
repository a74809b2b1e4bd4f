// Stand-in for LibVLCSharp.WPF's VideoView, which no package registry here serves.
// A WPF control that hosts a native (Windows Forms) window and hands its handle to the
// MediaPlayer, so libVLC draws the video into it.
using System;
using System.Windows.Forms.Integration;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    public class VideoView : WindowsFormsHost
    {
        private readonly System.Windows.Forms.Panel _videoPanel;
        private MediaPlayer? _mediaPlayer;

        public VideoView()
        {
            _videoPanel = new System.Windows.Forms.Panel
            {
                BackColor = System.Drawing.Color.Black,
                Dock = System.Windows.Forms.DockStyle.Fill
            };
            Child = _videoPanel;
        }

        public MediaPlayer? MediaPlayer
        {
            get => _mediaPlayer;
            set
            {
                _mediaPlayer = value;
                if (_mediaPlayer != null)
                    _mediaPlayer.Hwnd = _videoPanel.Handle;
            }
        }
    }
}
