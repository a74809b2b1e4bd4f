/*
 * Enforces licensing and the trial period for the main window, and offers updates. At startup,
 * CheckActivationOnStartup runs its checks in this order: local file integrity, server-side
 * cancellation, local trial expiry, then activation. It stops at the first check that applies and
 * either opens an ActivationWindow or shows a warning. StartLicenseCheckTimer then drives
 * CheckLicenseStatus, which repeats the server and trial checks at most once per calendar day.
 * Cancellation and expiry both tear down a live DVR connection the same way: stop motion
 * detection, disconnect, clear the channel collections, refresh the UI and rebuild the grid.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;

namespace HikvisionDVRViewer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Must run on the UI thread, because it shows modal dialogs owned by this window and
        /// touches window state directly.
        /// </summary>
        private void CheckActivationOnStartup()
        {
            // ===== VERİ BÜTÜNLÜĞÜ KONTROLÜ =====
            var loadStatus = ActivationWindow.GetActivationStatus();
            if (loadStatus == SecureJsonHelper.LoadStatus.HashMismatch)
            {
                // Dosya yetkisiz değiştirilmişse eski veriyi sil ve yeniden aktivasyon iste
                MessageBox.Show(
                    "🚨 Güvenlik İhlali Tespit Edildi!\n\n" +
                    "'activation.json' dosyası yetkisiz olarak değiştirilmiş.\n\n" +
                    "Aktivasyon bilgileriniz sıfırlandı. Devam etmek için\n" +
                    "yetkili satıcınızdan yeni aktivasyon kodu alın.",
                    "Güvenlik Uyarısı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // Tamper edilmiş dosyayı sil
                try
                {
                    // A failed delete is swallowed, and the activation dialog still opens, so the
                    // user can re-enter a code either way.
                    string actFile = ActivationWindow.ActivationFilePath;
                    if (System.IO.File.Exists(actFile))
                        System.IO.File.Delete(actFile);
                }
                catch { }

                // ShowDialog blocks until the activation window closes, and the return then skips
                // the server and trial checks for this startup.
                var loginWindow = new ActivationWindow();
                loginWindow.Owner = this;
                loginWindow.ShowDialog();
                return;
            }

            // ===== SUNUCU ÜZERİNDEN LİSANS DOĞRULAMA =====
            // (Senkron çağrı; kilitlenmeyi önlemek için Task.Run)
            try
            {
                // GetResult blocks the UI thread until the server answers. Task.Run starts the
                // async call on a pool thread, so its continuations do not wait for the blocked
                // dispatcher. Any exception here, including a server failure, falls through to the
                // local checks below.
                var licenseCheck = Task.Run(() => ActivationWindow.CheckLicenseWithServer())
                    .GetAwaiter().GetResult();

                // Lisans sunucu tarafında iptal edilmiş
                if (!licenseCheck.IsValid && licenseCheck.Reason == "cancelled")
                {
                    // Only this startup path sets _licenceCancelled. The hourly path records
                    // cancellation in _demoExpiredShown instead.
                    _licenceCancelled = true;

                    // Bağlıysa bağlantıyı ve video akışını durdur
                    try
                    {
                        // Teardown happens only while connected. Motion detection is stopped
                        // before Disconnect, and the collections are cleared before UpdateUI and
                        // CreateVideoGrid redraw an empty layout.
                        if (_dvrManager != null && _dvrManager.IsConnected)
                        {
                            if (_isMotionDetectionActive)
                            {
                                try { StopMotionDetection(); } catch { }
                            }
                            _dvrManager.Disconnect();
                            _channels.Clear();
                            _activeLiveChannels?.Clear();
                            _channelEnabledStates.Clear();
                            UpdateUI();
                            CreateVideoGrid(_camerasPerPage);
                        }
                    }
                    catch { }

                    MessageBox.Show(
                        "🚫 Lisansınız Yönetici Tarafından İptal Edildi!\n\n" +
                        "Lisansınızı yeniden etkinleştirmek için yetkili satıcınızdan tekrar kod isteyin.",
                        "Lisans İptal Edildi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    // Yeni kod girilebilmesi için ActivationWindow açılsın
                    var activationWindow = new ActivationWindow();
                    // Unlike the tamper case, the existing activation file is left in place here
                    // before the dialog opens.
                    activationWindow.Owner = this;
                    activationWindow.ShowDialog();
                    return;
                }
            }
            catch (Exception)
            {
                // Thread/await hataları sessiz: lokal kontrole düş
            }

            // ===== LOKAL DEMO SÜRESİ KONTROLÜ =====
            if (ActivationWindow.IsDemoExpired())
            {
                // Kullanım süresi bitmiş - uyarı göster
                ShowDemoExpiredWarning();
                // When the trial is expired, no activation window opens at startup. The message
                // tells the user to enter the code through the Connect or Settings buttons.
                return; // Login açılmıyor
            }

            // This branch is reached only when the file loaded without a hash mismatch, the server
            // did not report a cancellation, and the trial is not expired.
            if (!ActivationWindow.IsActivated())
            {
                // Login ekranı
                var loginWindow = new ActivationWindow();
                loginWindow.Owner = this;
                loginWindow.ShowDialog();
            }
            else
            {
                // Demo veya aktivasyonlu - geri sayım göster
                int remaining = ActivationWindow.GetRemainingDays();
                // Warns only during the last three days. For example, a remaining value of 3 shows
                // the message, while 0 or a negative value shows nothing here.
                if (remaining <= 3 && remaining > 0)
                {
                    MessageBox.Show(
                        $"⚠️ Deneme süreniz {remaining} gün sonra sona erecek.\n\n" +
                        "Kesintisiz kullanmak için yetkili satıcınızdan lisans kodu alın.",
                        "Demo Süresi Yaklaşıyor",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Lisans sunucu tarafında iptal edilmişse kullanıcıya uyarı gösterir.
        /// </summary>
        private void ShowLicenceCancelledWarning()
        {
            // The whole teardown is wrapped so that a UI or disconnect failure cannot stop the
            // message below from appearing.
            try
            {
                if (_dvrManager != null && _dvrManager.IsConnected)
                {
                    if (_isMotionDetectionActive)
                    {
                        try { StopMotionDetection(); } catch { }
                    }
                    _dvrManager.Disconnect();
                    _channels.Clear();
                    _activeLiveChannels?.Clear();
                    _channelEnabledStates.Clear();
                    // Unlike the startup path, this also resets the status labels and returns the
                    // connect button to its disconnected text and background.
                    lblStatus.Text = "Lisans iptal edildi";
                    lblConnectionInfo.Text = "";
                    txtConnectionStatus.Text = "❌ Lisans iptal edildi";
                    btnConnectDisconnect.Content = "🔌 Bağlan";
                    btnConnectDisconnect.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
                    UpdateUI();
                    CreateVideoGrid(_camerasPerPage);
                }
            }
            catch (Exception) { }

            // Shown whether or not a connection existed.
            MessageBox.Show(
                "🚫 Lisansınız Yönetici Tarafından İptal Edildi!\n\n" +
                "Lisansınızı yeniden etkinleştirmek için\n" +
                "yetkili satıcınızdan tekrar kod isteyin.",
                "Lisans İptal Edildi",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        /// <summary>
        /// Performs the same teardown as the cancelled path, but with trial-expiry texts. It is
        /// called from startup and from the daily check.
        /// </summary>
        private void ShowDemoExpiredWarning()
        {
            try
            {
                if (_dvrManager != null && _dvrManager.IsConnected)
                {
                    if (_isMotionDetectionActive)
                    {
                        // Here StopMotionDetection has no inner try, so if it throws, the outer
                        // catch skips the rest of the teardown.
                        StopMotionDetection();
                    }
                    _dvrManager.Disconnect();
                    _channels.Clear();
                    _activeLiveChannels?.Clear();
                    _channelEnabledStates.Clear();
                    lblStatus.Text = "Demo süresi doldu — bağlantı kesildi";
                    lblConnectionInfo.Text = "";
                    txtConnectionStatus.Text = "❌ Demo süresi doldu";
                    btnConnectDisconnect.Content = "🔌 Bağlan";
                    btnConnectDisconnect.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
                    UpdateUI();
                    CreateVideoGrid(_camerasPerPage);
                }
            }
            catch (Exception) { }

            MessageBox.Show(
                "⏰ Deneme sürümünüzün süresi dolmuştur.\n\n" +
                "Uygulamayı kullanmaya devam etmek için bir abonelik planı seçin:\n\n" +
                "   • 1 Yıllık Plan\n" +
                "   • 2 Yıllık Plan\n\n" +
                "Yetkili satıcınızla iletişime geçerek aktivasyon kodunuzu alın.\n" +
                "Kod aldıktan sonra 'Bağlan' veya 'Ayarlar' butonuna basarak kodu girebilirsiniz.",
                "Deneme Süresi Doldu",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Interval is one hour, but CheckLicenseStatus acts only after the date changes. For
        /// example, a timer started at 10:00 on day D returns early on every tick until the first
        /// tick on day D+1.
        /// </summary>
        private void StartLicenseCheckTimer()
        {
            _licenseCheckTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromHours(1) // Saatte bir kontrol
            };
            _licenseCheckTimer.Tick += (s, e) => CheckLicenseStatus();
            _licenseCheckTimer.Start();
            // Seeding with today marks the startup check as today's check, so the first
            // timer-driven check happens on the next calendar day.
            _lastLicenseCheckDate = DateTime.Today;
        }

        /// <summary>
        /// Declared async void so the timer's Tick handler can fire it and forget it. The outer try
        /// keeps any exception from escaping to the dispatcher.
        /// </summary>
        private async void CheckLicenseStatus()
        {
            try
            {
                // Her saat kontrol yerine, gün değiştiğinde bir kez sunucudan iptal edilmiş mi diye kontrol et
                if (DateTime.Today <= _lastLicenseCheckDate) return;
                // Updated before the server call, so a failed call is not retried until the
                // following day.
                _lastLicenseCheckDate = DateTime.Today;

                try
                {
                    var licenseCheck = await ActivationWindow.CheckLicenseWithServer();

                    // The reason must equal "cancelled" exactly, which is an ordinal,
                    // case-sensitive comparison. The same _demoExpiredShown flag guards both the
                    // cancellation and expiry warnings, so once either one has been shown, neither
                    // repeats while the app runs.
                    if (!licenseCheck.IsValid && licenseCheck.Reason == "cancelled" && !_demoExpiredShown)
                    {
                        _demoExpiredShown = true;
                        // Dispatcher.Invoke runs the teardown and dialog on the UI thread,
                        // wherever the await resumed.
                        this.Dispatcher.Invoke(() =>
                        {
                            // Bağlıysa kesin bağlantıyı ve video akışını durdur
                            if (_isMotionDetectionActive)
                            {
                                try { StopMotionDetection(); } catch { }
                            }

                            ShowLicenceCancelledWarning();
                        });
                        // Skips today's local trial check after a cancellation has been handled.
                        return;
                    }
                }
                catch (Exception)
                {
                    // Thread/await hataları sessiz: lokal kontrol sonraki adımda geçer
                }

                // An expired trial whose warning was already shown does nothing, so the expiry
                // dialog appears at most once per session from this timer.
                if (ActivationWindow.IsDemoExpired())
                {
                    if (!_demoExpiredShown)
                    {
                        _demoExpiredShown = true;
                        // UI thread'de çalıştır
                        this.Dispatcher.Invoke(() =>
                        {
                            // Oynatılıyorsa durdur
                            if (_isMotionDetectionActive)
                            {
                                try { StopMotionDetection(); } catch { }
                            }

                            ShowDemoExpiredWarning();
                        });
                        return;
                    }
                }
                else
                {
                    // Because this code runs at most once per day, the countdown message appears
                    // at most daily during the last three days, in addition to the startup
                    // message.
                    int remaining = ActivationWindow.GetRemainingDays();
                    if (remaining <= 3 && remaining > 0)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(
                                $"⚠️ Deneme süreniz {remaining} gün sonra sona erecek.\n\n" +
                                "Kesintisiz kullanmak için yetkili satıcınızdan lisans kodu alın.",
                                "Demo Süresi Yaklaşıyor",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        });
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Async void with a catch-all, so callers cannot await it. Network errors, the five-second
        /// timeout, or a malformed CURRENT_VERSION all end silently without any prompt.
        /// </summary>
        private async void CheckForUpdates()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // Cache atlamak için URL sonuna rastgele zaman damgası ekleyelim
                    string timeStampUrl = $"{VERSION_URL}?t={DateTime.Now.Ticks}";
                    
                    // Yanıt gelmezse beklemeyi sınırlamak için timeout
                    client.Timeout = TimeSpan.FromSeconds(5);
                    // The Ticks query value changes on every call, so intermediate caches treat
                    // each request as a new URL.
                    string latestVersionStr = await client.GetStringAsync(timeStampUrl);
                    latestVersionStr = latestVersionStr.Trim();
                    
                    Version current = new Version(CURRENT_VERSION);
                    // Version compares each component numerically. For example, current 1.2.0
                    // against remote 1.10.0 gives 10 > 2, so the update is offered. A remote
                    // string that fails to parse, or is equal or older, shows nothing.
                    if (Version.TryParse(latestVersionStr, out Version? latest) && latest > current)
                    {
                        var result = MessageBox.Show(
                            $"YENİ GÜNCELLEME MEVCUT!\n\n" +
                            $"Mevcut Sürüm: v{CURRENT_VERSION}\n" +
                            $"Yeni Sürüm: v{latestVersionStr}\n\n" +
                            $"Otomatik indirip kurmak ister misiniz?",
                            "Güncelleme Bulundu",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        // UseShellExecute hands SETUP_URL to the shell, which opens it with the
                        // default handler. The application then shuts down right away, without
                        // waiting for the download.
                        if (result == MessageBoxResult.Yes)
                        {
                            // Tarayıcıda indirme linkini aç (Setup)
                            Process.Start(new ProcessStartInfo { FileName = SETUP_URL, UseShellExecute = true });
                            Application.Current.Shutdown();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Sessizce yut; uygulama açılışını bozma
            }
        }
    }
}
