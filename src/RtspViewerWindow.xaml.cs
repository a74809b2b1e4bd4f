/*
 * Hosts an RTSP viewer window that plays one live stream at a time through LibVLC. A single LibVLC
 * instance is created when the window is built, while a new MediaPlayer and VideoView are created
 * for each connection and torn down before the next one. The connect button checks the URL,
 * ConnectToRtsp rebuilds the video area and starts playback, and DisconnectRtsp releases the
 * player and view and brings back the placeholder. Template buttons only fill the URL box, and
 * closing the window releases the current connection before the shared LibVLC.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace HikvisionDVRViewer
{
    public partial class RtspViewerWindow : Window
    {
        /// <summary>
        /// Created once in InitializeVLC and stays null if initialization failed, which
        /// ConnectToRtsp checks before building a player; disposed only in Window_Closing.
        /// </summary>
        private LibVLC? _libVLC;
        /// <summary>
        /// Both this and _videoView exist only while a connection is open and are set back to null
        /// by DisconnectRtsp.
        /// </summary>
        private MediaPlayer? _mediaPlayer;
        private VideoView? _videoView;

        public RtspViewerWindow()
        {
            // Must run before InitializeVLC, because InitializeVLC writes to lblStatus, which is
            // created here.
            InitializeComponent();
            InitializeVLC();
        }

        private void InitializeVLC()
        {
            try
            {
                // LibVLC başlat (VideoLAN native library otomatik yüklenir)
                Core.Initialize();
                // Core.Initialize must have loaded the native library before this constructor
                // runs; if either call throws, the catch below leaves _libVLC null.
                _libVLC = new LibVLC();
                
                lblStatus.Text = "VLC başlatıldı - Bağlantı için hazır";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "VLC kütüphanesi başlatılamadı!\n\n" +
                    "LibVLCSharp NuGet paketlerinin kurulu olduğundan emin olun:\n" +
                    "• LibVLCSharp\n" +
                    "• LibVLCSharp.WPF\n" +
                    "• VideoLAN.LibVLC.Windows\n\n" +
                    $"Hata: {ex.Message}",
                    "VLC Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                
                lblStatus.Text = "VLC başlatılamadı";
            }
        }

        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // Trimming first means input made only of spaces counts as empty, and surrounding
            // spaces never reach the player.
            string rtspUrl = txtRtspUrl.Text.Trim();

            if (string.IsNullOrEmpty(rtspUrl))
            {
                MessageBox.Show("Lütfen geçerli bir RTSP URL girin!", 
                    "Uyarı", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Warning);
                return;
            }

            if (!rtspUrl.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("URL 'rtsp://' ile başlamalıdır!", 
                    "Uyarı", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Warning);
                return;
            }

            ConnectToRtsp(rtspUrl);
        }

        private void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            DisconnectRtsp();
        }

        private void BtnTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag is set fills the box; the Tag text becomes the URL as is.
            if (sender is Button button && button.Tag != null)
            {
                string url = button.Tag.ToString()!;
                txtRtspUrl.Text = url;
                
                MessageBox.Show(
                    "✅ Şablon URL textbox'a kopyalandı!\n\n" +
                    "📝 Şimdi:\n" +
                    "1. 'password' yerine şifrenizi yazın\n" +
                    "2. 'IP' yerine kamera IP'sini yazın\n" +
                    "3. '▶ Bağlan' butonuna tıklayın",
                    "Şablon Yüklendi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Builds a new player and view for every call; any failure after the null check is
        /// reported in the catch, which also restores the cursor.
        /// </summary>
        private void ConnectToRtsp(string rtspUrl)
        {
            try
            {
                // LibVLC null kontrolü
                if (_libVLC == null)
                {
                    MessageBox.Show(
                        "VLC kütüphanesi yüklenmedi!\n\n" +
                        "Pencereyi kapatıp yeniden açın.",
                        "VLC Hatası",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // Önceki bağlantıyı kapat
                DisconnectRtsp();

                // This overwrites the "disconnected" status that DisconnectRtsp has just set.
                lblStatus.Text = "🔄 RTSP bağlantısı kuruluyor...";
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                // VideoView oluştur
                _videoView = new VideoView
                {
                    Background = System.Windows.Media.Brushes.Black
                };

                // Placeholder text'i gizle
                txtPlaceholder.Visibility = Visibility.Collapsed;

                // İçeriği temizle ve yeni VideoView ekle
                videoContainer.Children.Clear();
                // Gizli placeholder geri eklenir; DisconnectRtsp görünür yapınca yeniden gösterilir
                videoContainer.Children.Add(txtPlaceholder);
                // The view is added after the hidden placeholder, so the placeholder and the view
                // are the only children of the container.
                videoContainer.Children.Add(_videoView);

                // MediaPlayer oluştur
                _mediaPlayer = new MediaPlayer(_libVLC)
                {
                    EnableHardwareDecoding = true,
                    FileCaching = 300,
                    NetworkCaching = 300
                };

                // VideoView'i MediaPlayer'a bağla
                _videoView.MediaPlayer = _mediaPlayer;

                // Media oluştur ve RTSP stream'i başlat
                // MediaPlayer kendi referansını tutar; bu nesne bağlantıdan sonra bırakılır
                using var media = new Media(_libVLC, rtspUrl, FromType.FromLocation);
                
                // Media seçenekleri
                media.AddOption(":network-caching=300");
                // These two options, together with the 300 ms caching values, configure
                // low-latency live playback.
                media.AddOption(":clock-jitter=0");
                media.AddOption(":clock-synchro=0");

                // Stream başlat
                _mediaPlayer.Play(media);

                // The status is set as soon as Play returns and does not depend on later stream
                // events.
                lblStatus.Text = "✅ RTSP bağlantısı aktif - Stream oynatılıyor";
                
                // Uzun URL'yi kısaltarak göster
                string displayUrl = rtspUrl.Length > 60 ? rtspUrl.Substring(0, 60) + "..." : rtspUrl;
                // For a 75-character URL, the first 60 characters are shown followed by "...".
                lblStreamInfo.Text = $"Stream: {displayUrl}";

                // Resetting the cursor on both the success path and the error path keeps the wait
                // cursor from staying on.
                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                
                MessageBox.Show(
                    $"❌ RTSP bağlantı hatası:\n\n{ex.Message}\n\n" +
                    "🔍 Kontrol edin:\n" +
                    "• URL formatı doğru mu?\n" +
                    "• Kamera erişilebilir mi? (ping test)\n" +
                    "• Kullanıcı adı/şifre doğru mu?\n" +
                    "• RTSP portu açık mı? (genelde 554)\n" +
                    "• VLC Media Player ile test edin",
                    "Bağlantı Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                lblStatus.Text = "❌ RTSP bağlantısı başarısız";
                lblStreamInfo.Text = "";
            }
        }

        /// <summary>
        /// Called before every new connection and when the window closes, so it must tolerate
        /// fields that are already null.
        /// </summary>
        private void DisconnectRtsp()
        {
            try
            {
                if (_mediaPlayer != null)
                {
                    // The player is stopped and disposed before the view is detached from it.
                    _mediaPlayer.Stop();
                    _mediaPlayer.Dispose();
                    _mediaPlayer = null;
                }

                if (_videoView != null)
                {
                    _videoView.MediaPlayer = null;
                    
                    // videoContainer'dan güvenli şekilde çıkar
                    if (videoContainer.Children.Contains(_videoView))
                    {
                        videoContainer.Children.Remove(_videoView);
                    }
                    
                    _videoView = null;
                }

                // If an earlier step throws, the catch below skips these updates and the
                // placeholder stays hidden.
                txtPlaceholder.Visibility = Visibility.Visible;
                lblStatus.Text = "⏹ RTSP bağlantısı kesildi";
                lblStreamInfo.Text = "";
            }
            catch (Exception)
            {
                // Sessiz hata - bağlantı kesme işlemi kritik değil
            }
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The current player was created from _libVLC, so it is released first and LibVLC
            // last.
            DisconnectRtsp();
            _libVLC?.Dispose();
        }
    }
}
