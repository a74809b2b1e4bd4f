/*
 * Builds the time-scheduled AI alarm on top of the main window's DVR connection, channel state and
 * live view. BtnAlarmSettings_Click collects a schedule from AlarmSettingsWindow, adds the DVR
 * address and current view mode, and replaces _activeSchedule, asking first if one already exists.
 * StartAiAlarmFromSchedule and StopAiAlarmScheduled turn motion detection on and off, keep
 * _isAlarmRunningFromSchedule in step, and switch off or restore the channels in the schedule's
 * CamerasToDisable list. UI work goes through Dispatcher.Invoke, and most failures are only
 * written to the debug log. The options menu also switches auto login on or off, depending on
 * whether AUTO_LOGIN_FILE exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace HikvisionDVRViewer
{
    public partial class MainWindow
    {
        // AI Alarm Scheduled Start/Stop Helper Methods
        private void StartAiAlarmFromSchedule()
        {
            // Starts the scheduled alarm in a fixed order: connect if needed, bring the window
            // forward, pick single or multi view, start detection, set the flag, disable the
            // listed channels, then update the button and status.
            try
            {
                // 1. DVR Bağlantı Kontrolü ve Bağlan
                if (!_dvrManager.IsConnected)
                {
                    // The login comes from saved settings, but the IP and port come from the
                    // schedule. If no settings are found, empty strings are still passed to
                    // Connect.
                    var settings = DvrSettingsManager.Load();
                    string user = settings?.Username ?? string.Empty;
                    string pass = settings?.Password ?? string.Empty;

                    var result = _dvrManager.Connect(_activeSchedule.DvrIp, _activeSchedule.DvrPort, user, pass);
                    // Item1 is the success flag. On failure the method returns before any window,
                    // detection or flag change, so _isAlarmRunningFromSchedule stays false.
                    if (!result.Item1)
                    {
                        return;
                    }
                }

                // 2. Pencereyi öne al ve odakla
                base.Dispatcher.Invoke(() =>
                {
                    // The state is read before Show and checked again after it, so a window that
                    // was minimized, or is minimized once shown, is restored to Normal.
                    var prevState = WindowState;
                    base.Show();
                    if (prevState == System.Windows.WindowState.Minimized || WindowState == System.Windows.WindowState.Minimized)
                    {
                        WindowState = System.Windows.WindowState.Normal;
                    }
                    base.Activate();
                    // Setting Topmost on and then straight off lifts the window above others
                    // without leaving it always on top.
                    base.Topmost = true;
                    base.Topmost = false;
                });

                // 3. Çoklu kamera mı yoksa tek kamera mı
                if (_activeSchedule.IsSingleCamera && _activeSchedule.SelectedCameraId.HasValue)
                {
                    // Tekli görünüm - seçili kameraya geç
                    ZoomToChannel(_activeSchedule.SelectedCameraId.Value);
                }
                else
                {
                    // Çoklu kamera - ana sayfaya geç
                    BtnHome_Click(null, null);
                }

                // Kameraların hepsini veya seçilenleri AI için dinle
                StartMotionDetectionForAllActiveCameras();
                // The flag is set only after detection has started. StopAiAlarmScheduled clears
                // it, and BtnAlarmSettings_Click reads it to stop a running alarm before a
                // schedule is replaced.
                _isAlarmRunningFromSchedule = true;

                // Zamanlı AI için istediğimiz kameraları arkaplanda (boşa) kapat
                DisableScheduledCameras();

                // Alarm butonu visual state'ini güncelle
                base.Dispatcher.Invoke(() =>
                {
                    // Invoke runs synchronously on the UI thread, so these control updates are
                    // safe whichever thread calls this method.
                    lblStatus.Text = "AI Alarm Active (Scheduled)";
                    UpdateAlarmButtonState(true);
                });
            }
            catch (Exception ex)
            {
                // Every exception ends here, including a null _activeSchedule. Steps that already
                // ran, such as a started detection, are not undone.
                System.Diagnostics.Debug.WriteLine($"Zamanlanmış alarm başlatma genel hatası: {ex.Message}");
            }
        }

        /// <summary>
        /// Undoes StartAiAlarmFromSchedule in this order: stop detection, clear the flag, re-enable
        /// the channels of the current _activeSchedule, then reset the button and status. Errors
        /// are only logged.
        /// </summary>
        private void StopAiAlarmScheduled()
        {
            try
            {
                StopMotionDetection();
                _isAlarmRunningFromSchedule = false;

                // Eski ekranların açılması
                EnableScheduledCameras();

                // Buton visual state'ini güncelle
                base.Dispatcher.Invoke(() =>
                {
                    lblStatus.Text = "AI Alarm Stopped (Scheduled)";
                    UpdateAlarmButtonState(false);
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Zamanlanmış alarm durdurma hatası: {ex.Message}");
            }
        }

        /// <summary>
        /// Switches off each listed channel on the UI thread, then redraws the live view once for
        /// the whole batch.
        /// </summary>
        private void DisableScheduledCameras()
        {
            try
            {
                // With no schedule or an empty list, the method returns without refreshing the
                // live view.
                if (_activeSchedule == null || _activeSchedule.CamerasToDisable == null || _activeSchedule.CamerasToDisable.Count == 0)
                    return;

                base.Dispatcher.Invoke(() =>
                {
                    foreach (int ch in _activeSchedule.CamerasToDisable)
                    {
                        // Channel ids missing from _channelEnabledStates, or already off, are
                        // skipped. For example, with {3, 5} where 5 is unknown, only channel 3 is
                        // turned off and removed from _activeLiveChannels.
                        if (_channelEnabledStates.ContainsKey(ch) && _channelEnabledStates[ch])
                        {
                            // Kanal kapatıldı
                            _channelEnabledStates[ch] = false;
                            _activeLiveChannels.Remove(ch);
                        }
                    }
                    // Kapandıktan sonra Live View ekranını tekrar refresh et
                    BtnStartLiveView_Click(null, null);
                });
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"DisableScheduledCameras hata: {ex.Message}"); }
        }

        /// <summary>
        /// Mirrors DisableScheduledCameras over the same CamerasToDisable list. It should therefore
        /// run before _activeSchedule changes, or a different set would be restored.
        /// </summary>
        private void EnableScheduledCameras()
        {
            try
            {
                if (_activeSchedule == null || _activeSchedule.CamerasToDisable == null || _activeSchedule.CamerasToDisable.Count == 0)
                    return;

                base.Dispatcher.Invoke(() =>
                {
                    // Only known channels that are currently off are set back to true. The refresh
                    // below runs even if no flag changed.
                    foreach (int ch in _activeSchedule.CamerasToDisable)
                    {
                        // Kapatılmış kanalların _channelEnabledStates'ini başta true'ya çekiyoruz ki ekran eski haline geldiğinde 
                        // LiveView videosu beklediği gibi genişlesin
                        if (_channelEnabledStates.ContainsKey(ch) && !_channelEnabledStates[ch])
                        {
                            _channelEnabledStates[ch] = true;
                        }
                    }
                    // Aktive sonrası Live View ekranını tekrar refresh et
                    BtnStartLiveView_Click(null, null);
                });
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"EnableScheduledCameras hata: {ex.Message}"); }
        }

        /// <summary>
        /// Turns day numbers into a comma-separated label, with 0 as Sunday through 6 as Saturday,
        /// keeping the order given.
        /// </summary>
        private string GetDayNames(int[] days)
        {
            // All seven days must be present and distinct. {1,1,2,3,4,5,6} has length 7 but only 6
            // distinct values, so it is listed day by day.
            if (days.Length == 7 && days.Distinct().Count() == 7)
                return "Tüm Günler";

            var dayNames = new System.Collections.Generic.List<string>();
            foreach (var d in days)
            {
                string name;
                switch (d)
                {
                    case 0:
                        name = "Pazar";
                        break;
                    case 1:
                        name = "Pazartesi";
                        break;
                    case 2:
                        name = "Sali";
                        break;
                    case 3:
                        name = "Carsamba";
                        break;
                    case 4:
                        name = "Persembe";
                        break;
                    case 5:
                        name = "Cuma";
                        break;
                    case 6:
                        name = "Cumartesi";
                        break;
                    default:
                        // Values outside 0 to 6 are not rejected. 9 is shown as "9".
                        name = d.ToString();
                        break;
                }
                dayNames.Add(name);
            }

            return string.Join(", ", dayNames);
        }

        /// <summary>
        /// Sets the button text and colors directly, so the callers here wrap it in
        /// Dispatcher.Invoke.
        /// </summary>
        private void UpdateAlarmButtonState(bool isActive)
        {
            if (isActive)
            {
                btnToggleAIAlarm.Content = "AI Alarm Durdur";
                btnToggleAIAlarm.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54));
                btnToggleAIAlarm.Foreground = System.Windows.Media.Brushes.White;
            }
            else
            {
                btnToggleAIAlarm.Content = "AI Alarm Başlat";
                btnToggleAIAlarm.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
                btnToggleAIAlarm.Foreground = System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Opens the schedule dialog, adds DVR and view details to the result, resolves any clash
        /// with the existing schedule, installs it and runs an immediate schedule check.
        /// </summary>
        private void BtnAlarmSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The channel count falls back in steps. With 16 live channels it is 16. If
                // disconnected with 8 known channel states, it is 8. With no states either, it is
                // 32.
                int channelCount = _dvrManager?.IsConnected == true && _dvrManager.ChannelCount > 0 ? _dvrManager.ChannelCount : 0;

                if (channelCount == 0)
                {
                    channelCount = _channelEnabledStates.Count > 0 ? _channelEnabledStates.Count : 32;
                }

                var alarmWindow = new AlarmSettingsWindow(channelCount);
                // Only an accepted dialog with a non-null schedule changes anything. Cancel leaves
                // the current schedule untouched.
                if (alarmWindow.ShowDialog() == true)
                {
                    var schedule = alarmWindow.GetSchedule();
                    if (schedule != null)
                    {
                        // DVR IP ve port ekle
                        var dvrSettings = DvrSettingsManager.Load();
                        schedule.DvrIp = dvrSettings?.IpAddress ?? "";
                        // A missing or non-numeric port, such as "abc", becomes 8000.
                        schedule.DvrPort = int.TryParse(dvrSettings?.Port, out var port) ? port : 8000;

                        // Tekli görünüm bilgisi ekle
                        schedule.IsSingleCamera = _isSingleViewMode && _zoomedChannel > 0;
                        // The two fields can disagree. In single view with _zoomedChannel 0,
                        // IsSingleCamera is false but SelectedCameraId is 0, and
                        // StartAiAlarmFromSchedule then uses multi view, since it needs both.
                        schedule.SelectedCameraId = _isSingleViewMode ? _zoomedChannel : (int?)null;
                        schedule.Source = "Masaüstü"; // Direkt desktop'ta oluşturuldu
                        schedule.CreatedAt = DateTime.Now; // Oluşturulma zamanı

                        // ⚠️ ÖNEMLİ: Mevcut bir zamanlayıcı varsa bildirim göster
                        if (_activeSchedule != null)
                        {
                            // The prompt appears only when a schedule already exists. Answering No
                            // returns with the old schedule and any running alarm untouched.
                            var replaceConfirm = System.Windows.MessageBox.Show(
                                $"⚠️ MEVCUT BİR ZAMANLAYICI VAR!\n\n" +
                                $"📱 Mevcut Kaynak: {_activeSchedule.Source}\n" +
                                $"🕐 Mevcut Saat: {_activeSchedule.StartTime}-{_activeSchedule.EndTime}\n" +
                                $"⏰ Oluşturulma: {_activeSchedule.CreatedAt:dd.MM.yyyy HH:mm:ss}\n\n" +
                                $"🖥️ Yeni Kaynak: Masaüstü\n" +
                                $"🕐 Yeni Saat: {schedule.StartTime}-{schedule.EndTime}\n" +
                                $"⏰ Oluşturulma: {schedule.CreatedAt:dd.MM.yyyy HH:mm:ss}\n\n" +
                                $"Eski zamanlayıcıyı iptal edip yeni zamanlayıcıyı aktif etmek istiyor musunuz?",
                                "Zamanlayıcı Çakışması",
                                System.Windows.MessageBoxButton.YesNo,
                                System.Windows.MessageBoxImage.Question);

                            if (replaceConfirm == System.Windows.MessageBoxResult.No)
                            {
                                // ❌ Kullanıcı mevcut zamanlayıcıyı korumak istiyor - yeni zamanlayıcı aktifleşmedi
                                System.Windows.MessageBox.Show(
                                    $"✅ Mevcut zamanlayıcı korundu.\n\n" +
                                    $"Aktif: {_activeSchedule.Source} - {_activeSchedule.StartTime}-{_activeSchedule.EndTime}",
                                    "Bilgi",
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Information);
                                return;
                            }
                        }

                        // Eski zamanlayıcının çalışan alarmı önce durdurulur; kapattığı kameralar
                        // kendi listesiyle geri açılır
                        if (_isAlarmRunningFromSchedule) StopAiAlarmScheduled();

                        // Replacing the schedule happens after the stop, so the old channel list
                        // has already been restored. CheckScheduledAlarms then evaluates the new
                        // one right away instead of waiting for its next call.
                        _activeSchedule = schedule;

                        // Zamanlamayı hemen kontrol et
                        CheckScheduledAlarms(null, null);

                        // Zaman bilgisi gösterimi
                        string dayNames = GetDayNames(schedule.DaysOfWeek.ToArray());
                        // The mode text reads SelectedCameraId only when single mode holds.
                        string modeText = schedule.IsSingleCamera ? $"Kamera {schedule.SelectedCameraId} Tekli Görünüm" : "Çoklu Kamera";

                        System.Windows.MessageBox.Show(
                            $"✅ YENİ AI ALARM ZAMANLAYICISI!" + Environment.NewLine + Environment.NewLine +
                            $"📱 Kaynak: Masaüstü" + Environment.NewLine +
                            $"🏢 Cihaz: Masaüstü Zamanlayıcı" + Environment.NewLine +
                            $"📡 DVR: {schedule.DvrIp}:{schedule.DvrPort}" + Environment.NewLine +
                            $"🕐 Başlangıç: {schedule.StartTime}" + Environment.NewLine +
                            $"🕐 Bitiş: {schedule.EndTime}" + Environment.NewLine +
                            $"📅 Günler: {dayNames}" + Environment.NewLine +
                            $"📹 Mod: {modeText}",
                            "AI Alarm Zamanlayıcı",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);

                        lblStatus.Text = $"Zamanlayıcı kuruldu (Masaüstü): {schedule.StartTime}-{schedule.EndTime}";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in this handler, including one from the dialog or the schedule
                // check, is shown to the user rather than logged.
                System.Windows.MessageBox.Show(
                    $"⚠️ Zamanlayıcı ayarlama hatası:\n\n{ex.Message}",
                    "Hata",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }


        private void BtnOptions_Click(object sender, RoutedEventArgs e)
        {
            // The handler works only when sent by a Button, since that button's ContextMenu is
            // opened.
            var btn = sender as Button;
            if (btn == null) return;

            if (mnuAutoLoginToggle != null)
            {
                // The menu label is read from whether the file exists at the moment the menu
                // opens. MnAutoLoginToggle_Click makes the same check, so the label matches the
                // action taken.
                if (File.Exists(AUTO_LOGIN_FILE))
                {
                    mnuAutoLoginToggle.Header = "Otomatik Girişi Kapat";
                    mnuAutoLoginToggle.Icon = new TextBlock { Text = "🔒" };
                }
                else
                {
                    mnuAutoLoginToggle.Header = "Otomatik Girişi Aç";
                    mnuAutoLoginToggle.Icon = new TextBlock { Text = "🔓" };
                }
            }

            if (btn.ContextMenu != null)
            {
                // Setting PlacementTarget anchors the context menu to the button when it is opened
                // on a left click.
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        private void MnAutoLoginToggle_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Whether AUTO_LOGIN_FILE exists decides the direction of the toggle. There is no
                // separate stored flag.
                bool isAutoLoginEnabled = File.Exists(AUTO_LOGIN_FILE);
                if (isAutoLoginEnabled)
                {
                    // Otomatik girişi kapat
                    App.DeleteAutoLogin();
                    System.Windows.MessageBox.Show("✅ Otomatik giriş özelliği KAPATILDI.\n\nUygulamayı bir sonraki açışınızda kullanıcı adı ve şifre ekranı gelecektir.",
                        "Bilgi", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    // Mevcut kullanıcı bilgilerini al ve otomatik girişi aç
                    var settings = DvrSettingsManager.Load();
                    string user = settings?.Username ?? "";
                    string pass = settings?.Password ?? "";

                    // Turning auto login on needs both a saved username and password. If either is
                    // empty, nothing is saved.
                    if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
                    {
                        System.Windows.MessageBox.Show("Kullanıcı adı veya şifre boşken otomatik giriş açılamaz.",
                            "Hata", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        return;
                    }

                    // The credentials saved are the ones DvrSettingsManager holds now, not values
                    // typed into any form.
                    App.SaveAutoLogin(true, user, pass);
                    System.Windows.MessageBox.Show($"✅ Otomatik giriş özelliği AÇILDI.\n\nKullanıcı: {user}\nUygulama bir sonraki açılışta direkt ana ekrana gelecek.",
                        "Bilgi", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Hata oluştu: {ex.Message}", "Hata", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }


    }
}
