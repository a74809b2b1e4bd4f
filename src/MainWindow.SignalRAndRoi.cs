/*
 * Connects the main window to a SignalR alarm hub, reacts to schedule, start and stop commands
 * from the mobile app, and draws region-of-interest polygons over the live video grid.
 * InitializeSignalRAsync creates the client, wires up the WebRTC relay manager and the event
 * handlers, then keeps trying to connect every five seconds on a background task until
 * registration succeeds. Every SignalR handler moves its work onto the UI thread with
 * Dispatcher.Invoke, because it touches controls and shared fields such as _activeSchedule,
 * _channelEnabledStates and _mobileCamerasToRestore. A start command can disable cameras and delay
 * the alarm by eight seconds, and a stop command re-enables cameras from that same list. The ROI
 * code rebuilds one transparent Canvas overlay per grid cell from RoiManager's normalized points
 * and redraws it when the cell's host is resized.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace HikvisionDVRViewer
{
    /// <summary>
    /// ANA PENCERE - SAFE ALARM AI 
    /// Canlı Görüntü, AI Alarm Sistemi, ROI Editör, SignalR & WebRTC Entegrasyonu
    /// </summary>
    public partial class MainWindow : Window
    {
        // === SignalR BAŞLATMA ===
        private async Task InitializeSignalRAsync()
        {
            // Everything up to launching the retry task runs synchronously. Any exception here is
            // only logged, and the method still completes normally.
            try
            {
                string signalRUrl = $"{API_BASE_URL}/alarmHub";
                Console.WriteLine("🔵 SignalR bağlanılıyor...");

                _signalRClient = new SignalRAlarmClient(signalRUrl);

                // Settings may be null, in which case the client gets an empty IP. When
                // _currentStoreId is not positive, the store ID falls back to "1".
                var settings = DvrSettingsManager.Load();
                _signalRClient.SetDvrInfo(_currentStoreId > 0 ? _currentStoreId.ToString() : "1", _currentStoreName, settings?.IpAddress ?? "", 554);

                if (_signalRClient != null)
                {
                    // An existing relay manager is reused. On every call it is pointed at the DVR
                    // target again and bound to the new client.
                    if (_webRtcRelayManager == null)
                    {
                        _webRtcRelayManager = new WebRtcStreamManager();
                    }
                    
                    _webRtcRelayManager.SetDvrTarget(settings?.IpAddress ?? "192.168.5.238", 554);
                    _webRtcRelayManager.SetSignalRClient(_signalRClient);
                }
                
                Console.WriteLine("🔵 Event handler'lar bağlanıyor...");

                // Handlers are attached before ConnectAsync starts, so messages that arrive right
                // after the connection opens already have a subscriber.
                _signalRClient.OnScheduleReceived += SignalR_OnScheduleReceived;
                _signalRClient.OnStartCommandReceived += SignalR_OnStartCommandReceived;
                _signalRClient.OnStopCommandReceived += SignalR_OnStopCommandReceived;

                // Mobil stream isteği geldiğinde eventi dinle
                _signalRClient.OnStreamStartRequested += OnWebRtcStreamStartRequested;

                _signalRClient.OnMobileDisconnected += (sender, mobileConnId) =>
                {
                };

                // The store ID is computed once here, so every retry registers under the same
                // value even if _currentStoreId changes later.
                string storeIdStr = _currentStoreId > 0
                    ? _currentStoreId.ToString()
                    : "1";

                Console.WriteLine("🔵 ConnectAsync çağrılıyor...");

                // This task is fire-and-forget, so the method returns before any connection
                // exists. The loop exits only after a successful connect followed by desktop
                // registration. A ConnectAsync that does not throw but leaves IsConnected false is
                // retried as well.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        try
                        {
                            await _signalRClient.ConnectAsync();
                            if (_signalRClient.IsConnected)
                            {
                                await _signalRClient.RegisterDesktopAsync(storeIdStr);
                                Console.WriteLine($"✅ SignalR bağlandı ve Desktop kaydedildi (StoreId={storeIdStr})");
                                // The status label is updated through the dispatcher because this
                                // code runs on a thread-pool thread.
                                await Dispatcher.InvokeAsync(() =>
                                {
                                    lblStatus.Text = $"✅ SignalR bağlandı (Şube: {_currentStoreName})";
                                });
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"⚠️ SignalR ilk bağlantı başarısız, 5 sn sonra tekrar: {ex.Message}");
                        }
                        // The loop waits five seconds before the next attempt, whether the last
                        // attempt threw or simply did not connect.
                        await Task.Delay(5000);
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ SignalR başlatma hatası: {ex.Message}");
                Console.WriteLine($"StackTrace: {ex.StackTrace}");
            }

            await Task.CompletedTask;
        }

        private void SignalR_OnScheduleReceived(object sender, AlarmScheduleData schedule)
        {
            // Dispatcher.Invoke is synchronous, so the SignalR caller is blocked until the
            // schedule is fully processed, including any conflict warning box the user has to
            // close.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // Missing Source and CreatedAt values are filled in so the conflict check and
                    // the messages always have something to show. A schedule without a timestamp
                    // is treated as created now, which lets it replace any earlier one.
                    if (string.IsNullOrEmpty(schedule.Source))
                    {
                        schedule.Source = "Mobil";
                    }

                    if (schedule.CreatedAt == default(DateTime))
                    {
                        schedule.CreatedAt = DateTime.Now;
                    }

                    if (_activeSchedule != null)
                    {
                        // Only a strictly newer schedule replaces the active one. For example, if
                        // the active schedule was created at 10:00:05, an incoming one from
                        // 10:00:05 or 10:00:00 is rejected with a warning, while one from 10:00:06
                        // is accepted.
                        if (schedule.CreatedAt <= _activeSchedule.CreatedAt)
                        {
                            MessageBox.Show(
                                $"⚠️ Çakışan Zamanlayıcı Tespit Edildi!\n\n" +
                                $"Mevcut: {_activeSchedule.Source} - {_activeSchedule.CreatedAt:HH:mm:ss}\n" +
                                $"Yeni: {schedule.Source} - {schedule.CreatedAt:HH:mm:ss}\n\n" +
                                $"En yeni zamanlayıcı aktif tutuldu: {_activeSchedule.Source}",
                                "Zamanlayıcı Çakışması",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // Eski zamanlayıcının çalışan alarmı önce durdurulur; kapattığı kameralar
                    // kendi listesiyle geri açılır
                    if (_isAlarmRunningFromSchedule) StopAiAlarmScheduled();

                    // The schedule is replaced only after the old scheduled alarm has been
                    // stopped. The immediate check that follows then evaluates the new schedule
                    // without waiting for the timer.
                    _activeSchedule = schedule;

                    // İlk kez hemen kontrol et
                    CheckScheduledAlarms(null, null);

                    // Mesaj kutusu göster
                    string dayNames = GetDayNames(schedule.DaysOfWeek.ToArray());

                    // Mod tipini belirle
                    string modeInfo;
                    // Single-camera mode needs both the flag and a camera ID. A flag set without
                    // an ID is shown as multi-camera.
                    if (schedule.IsSingleCamera && schedule.SelectedCameraId.HasValue)
                    {
                        modeInfo = $"Kamera {schedule.SelectedCameraId.Value} Tekli Görünüm";
                    }
                    else
                    {
                        modeInfo = "Çoklu Kamera";
                    }

                    // Durum güncelle
                    lblStatus.Text = $"Zamanlayıcı alındı ({schedule.Source}): {schedule.StoreName}";

                    string message = $"✅ YENİ AI ALARM ZAMANLAYICISI!" + Environment.NewLine + Environment.NewLine +
                                   $"📱 Kaynak: {schedule.Source}" + Environment.NewLine +
                                   $"🏢 Cihaz: {schedule.StoreName}" + Environment.NewLine +
                                   $"📡 DVR: {schedule.DvrIp}:{schedule.DvrPort}" + Environment.NewLine +
                                   $"🕐 Başlangıç: {schedule.StartTime}" + Environment.NewLine +
                                   $"🕐 Bitiş: {schedule.EndTime}" + Environment.NewLine +
                                   $"📅 Günler: {dayNames}" + Environment.NewLine +
                                   $"📹 Mod: {modeInfo}";

                    // Mesaj kutusunu ayrı thread'de göster (oyalanmasın)
                    _ = Task.Run(() =>
                    {
                        // The Task.Run hop queues the information box behind the current
                        // dispatcher work. The handler therefore finishes and releases the SignalR
                        // caller before the box opens.
                        Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(
                                message,
                                "AI Alarm Zamanlayıcı",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        });
                    });
                }
                catch (Exception ex)
                {
                    // Errors only reach the status bar. If the failure happened after the
                    // assignment above, the new schedule is already active.
                    lblStatus.Text = $"❌ Zamanlayıcı işlenemedi: {ex.Message}";
                }
            });
        }

        private void SignalR_OnStartCommandReceived(object sender, StartAlarmCommandData command)
        {
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // Console'a yaz
                    Console.WriteLine($"🔴🔴🔴 START COMMAND METODU ÇAĞRILDI! 🔴🔴🔴");
                    Console.WriteLine($"Cihaz: {command.StoreName}");
                    Console.WriteLine($"DVR IP: {command.DvrIp}");
                    Console.WriteLine($"▶️ AI Alarm başlatma komutu alındı!");

                    // DVR bağlı mı kontrol et
                    if (!_dvrManager.IsConnected)
                    {
                        MessageBox.Show(
                            $"⚠️ DVR'ye bağlı değilsiniz!\n\n" +
                            $"Lütfen önce DVR'ye bağlanın.",
                            "DVR Bağlantısı Gerekli",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // Komutta kapatılacak kameralar varsa önce onları kapat
                    if (command.CamerasToDisable != null && command.CamerasToDisable.Count > 0)
                    {
                        // The list is copied so it does not depend on the command object. The stop
                        // handler reads this field to know which cameras to switch back on.
                        _mobileCamerasToRestore = new List<int>(command.CamerasToDisable);

                        foreach (int camId in command.CamerasToDisable)
                        {
                            // Camera IDs that are unknown to _channelEnabledStates are skipped
                            // here, but they stay in the restore list.
                            if (_channelEnabledStates.ContainsKey(camId))
                            {
                                _channelEnabledStates[camId] = false;
                                _activeLiveChannels.Remove(camId);
                            }
                        }


                        // Restarting live view applies the disabled states before the alarm
                        // begins.
                        BtnStartLiveView_Click(null, null);
                        lblStatus.Text = $"⏳ Kameralar kapatıldı, alarm 8 sn sonra başlıyor...";

                        // This captures the current list instance. The stop handler clears this
                        // same instance in place, which is how a stop that arrives within the
                        // eight seconds prevents the delayed start.
                        var camerasToRestore = _mobileCamerasToRestore;
                        // ContinueWith runs on a pool thread, so the start is sent back to the UI
                        // thread through the dispatcher.
                        _ = Task.Delay(TimeSpan.FromSeconds(8)).ContinueWith(_ =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                // Bu arada durdurma komutu listeyi boşalttıysa alarm başlatılmaz
                                if (camerasToRestore.Count > 0) _StartMobileAlarm(command);
                            });
                        });
                    }
                    else
                    {
                        // When there are no cameras to disable, the alarm starts immediately.
                        _StartMobileAlarm(command);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"❌ Başlatma komutu işleme hatası: {ex.Message}");
                    MessageBox.Show($"❌ AI Alarm başlatma hatası:\n\n{ex.Message}",
                        "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        /// <summary>
        /// Shared by the immediate and the delayed paths of the start command. It runs on the UI
        /// thread in both cases, because it calls click handlers and sets labels.
        /// </summary>
        private void _StartMobileAlarm(StartAlarmCommandData command)
        {
            // Eğer mobilden gelen komutta Tekli Kamera ise, o kameranın modunu aç
            if (command.IsSingleCamera && command.SelectedCameraId.HasValue)
            {
                // Single-camera mode needs both the flag and an ID, the same rule the schedule
                // handler uses. Otherwise the view returns to the full grid.
                ZoomToChannel(command.SelectedCameraId.Value);
            }
            else
            {
                // Çoklu Kamera ise grid görünüme dön
                BtnHome_Click(null, null);
            }

            // AI tespitini başlat
            if (!_isMotionDetectionActive)
            {
                // This guard keeps a repeated start command from restarting detection that is
                // already running.
                BtnStartMotionDetection_Click(null, null);
            }

            // modeInfo is computed once and reused for the status label and the dialog, so both
            // always describe the same mode.
            string modeInfo = command.IsSingleCamera && command.SelectedCameraId.HasValue
                ? $"Tekli Kamera {command.SelectedCameraId}"
                : "Tüm Kameralar (Grid Görünüm)";

            lblStatus.Text = $"▶️ AI Alarm: {command.StoreName} - {modeInfo}";

            // Bilgi mesajı göster (ayrı thread)
            _ = Task.Run(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        $"✅ AI ALARM BAŞLATILDI!\n\n" +
                        $"🏢 Cihaz: {command.StoreName}\n" +
                        $"📡 DVR: {command.DvrIp}:{command.DvrPort}\n" +
                        $"📹 Mod: {modeInfo}\n\n" +
                        $"🤖 AI tespit sistemi aktif",
                        "AI Alarm Başlatıldı",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                });
            });
        }

        private void SignalR_OnStopCommandReceived(object sender, StopAlarmCommandData command)
        {
            Dispatcher.Invoke(() =>
            {
                try
                {
                    Console.WriteLine($"⏹️ AI Alarm durdurma komutu alındı!");

                    // AI tespitini durdur
                    if (_isMotionDetectionActive)
                    {
                        // Detection is stopped before any cameras are re-enabled.
                        BtnStopMotionDetection_Click(null, null);
                    }

                    // Kameraları geri aç (mobilden kapatılanlar varsa onlar, yoksa zamanlayıcı ile kapatılanlar)
                    if (_mobileCamerasToRestore.Count > 0)
                    {
                        // Cameras disabled from the mobile app take priority. Cameras disabled by
                        // a schedule are restored only when this list is empty.
                        foreach (int camId in _mobileCamerasToRestore)
                        {
                            if (_channelEnabledStates.ContainsKey(camId))
                            {
                                _channelEnabledStates[camId] = true;
                            }
                        }
                        // Clearing the list in place also makes any pending delayed start skip its
                        // _StartMobileAlarm call.
                        _mobileCamerasToRestore.Clear();
                        BtnStartLiveView_Click(null, null);
                    }
                    else
                    {
                        // Zamanlayıcı ile kapatılanları geri aç
                        EnableScheduledCameras();
                    }

                    // Bilgi mesajı göster
                    MessageBox.Show(
                        $"⏹️ AI ALARM DURDURULDU!\n\n" +
                        $"Mobil uygulama tarafından durdurma komutu alındı.",
                        "AI Alarm Durduruldu",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    // The status text is set after the dialog closes, because MessageBox.Show
                    // blocks until the user dismisses it.
                    lblStatus.Text = $"⏹️ AI Alarm durduruldu (Flutter)";
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"❌ Durdurma komutu işleme hatası: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// SignalR bağlantı kurulduktan sonra Desktop'ı WebRTC için kaydet
        /// </summary>
        private async Task RegisterDesktopForWebRtcAsync()
        {
            try
            {
                // Does nothing when there is no client or it is not yet connected, and failures
                // are swallowed. The initial retry loop performs the same registration, with the
                // same store-ID fallback, once a connection is made.
                if (_signalRClient != null && _signalRClient.IsConnected)
                {
                    string storeIdStr = _currentStoreId > 0
                        ? _currentStoreId.ToString()
                        : "1";
                    await _signalRClient.RegisterDesktopAsync(storeIdStr);
                    Console.WriteLine($"✅ Desktop WebRTC için kaydedildi (StoreId={storeIdStr}, DVR bağlantısı sonrası)");
                }
            }
            catch (Exception)
            {
            }
        }

        private void AttachDvrFrameCallbackForWebRtc()
        {
        }

        private void OnDvrRawFrameReceived(int channel, byte[] frameData)
        {
        }

        /// <summary>
        /// Mobil uygulama stream istediğinde durumu güncelle
        /// </summary>
        private void OnWebRtcStreamStartRequested(object sender, int cameraId)
        {
            try
            {
                Console.WriteLine($"📡 Mobil stream isteği: Kamera {cameraId} (SignalR Relay)");

                // InvokeAsync is not awaited, so the handler returns immediately and the label
                // updates later on the UI thread.
                Dispatcher.InvokeAsync(() =>
                {
                    lblStatus.Text = $"📡 SignalR Relay stream aktif - Kamera {cameraId}";
                });
            }
            catch (Exception)
            {
            }
        }



        private void BtnRoiEditor_Click(object sender, RoutedEventArgs e)
        {
            // The admin check runs before the DVR check, so a non-admin sees the permission
            // message even when the DVR is disconnected.
            if (!_isAdmin)
            {
                MessageBox.Show("Bu özellik sadece admin tarafından kullanılabilir.", "Yetki Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!_dvrManager.IsConnected)
            {
                MessageBox.Show("ROI düzenleyici için DVR'ye bağlı olmanız gerekir.", "DVR Bağlantısı Gerekli", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Tüm kanalları geç (_channels ObservableCollection'dan List<ChannelInfo>'a dönüştür)
            List<ChannelInfo> activeChannels = _channels.ToList();
            RoiEditorWindow roiEditor = new RoiEditorWindow(
                _dvrManager,
                activeChannels,
                _currentStoreId
            );
            roiEditor.Owner = this;
            // ShowDialog blocks until the editor closes. Overlays are redrawn only when it returns
            // true.
            bool? result = roiEditor.ShowDialog();

            if (result == true)
            {
                // ROI alanlarını tüm kameralar için grid üzerine çiz
                DrawRoiOverlaysOnGrid();
                lblStatus.Text = "✅ ROI alanı kaydedildi";
            }
        }

        /// <summary>
        /// ROI alanlarını tüm kameralar için grid üzerine çiz
        /// </summary>
        public void DrawRoiOverlaysOnGrid()
        {
            try
            {
                // Without a grid there is nothing to draw on. The old overlays are left in
                // _roiOverlays until a later call can remove them.
                if (_mainVideoGrid == null) return;

                // Önceki overlay'leri temizle
                foreach (var overlay in _roiOverlays.Values)
                {
                    if (_mainVideoGrid.Children.Contains(overlay))
                        _mainVideoGrid.Children.Remove(overlay);
                }
                // The dictionary is cleared even for overlays that were no longer in the grid.
                // Clearing it also makes every older resize handler detach itself the next time it
                // fires.
                _roiOverlays.Clear();

                // ROI kaydı yoksa çık
                if (RoiManager.GetAll().Count == 0) return;

                // Tüm hücreleri (Border > Grid > WindowsFormsHost) gez ve ROI çiz
                foreach (var child in _mainVideoGrid.Children.Cast<UIElement>().ToList())
                {
                    // Only cells shaped as Border, then Grid, then WindowsFormsHost, whose host
                    // Tag is an int channel number, are matched. Overlays added during this loop
                    // are skipped because the ToList snapshot was taken before the loop started.
                    if (child is Border cell && cell.Child is Grid cellGrid &&
                        cellGrid.Children.OfType<System.Windows.Forms.Integration.WindowsFormsHost>().FirstOrDefault() is { Tag: int ch } host)
                    {
                        // ROI points are looked up by the current store and the host's channel, so
                        // switching stores shows a different set of polygons.
                        List<Point> roiPoints = RoiManager.GetRoi(_currentStoreId, ch);
                        // A polygon needs at least three points. Channels with fewer points, or
                        // with no ROI at all, get no overlay.
                        if (roiPoints == null || roiPoints.Count < 3) continue;

                        // Bu video container'ı için overlay Canvas'ı oluştur
                        Canvas overlay = new Canvas()
                        {
                            Background = System.Windows.Media.Brushes.Transparent,
                            IsHitTestVisible = false  // Mouse click'leri geçirir
                        };

                        // Overlay'i host'un hücresiyle aynı satır ve sütuna yerleştir
                        Grid.SetRow(overlay, Grid.GetRow(cell));
                        // The overlay takes the cell's row and column. Because it is added after
                        // the cell, it renders on top of it.
                        Grid.SetColumn(overlay, Grid.GetColumn(cell));
                        _mainVideoGrid.Children.Add(overlay);
                        // Keyed by channel. The resize handler compares this entry with its own
                        // overlay to decide whether it is still current.
                        _roiOverlays[ch] = overlay;

                        // Host boyut değiştiğinde ROI'yi tekrar çiz; yerine yenisi çizilmiş overlay'in
                        // işleyicisi kendini kaldırır
                        SizeChangedEventHandler? redraw = null;
                        redraw = (s, e2) =>
                        {
                            // Once a later redraw replaces or removes this channel's overlay, the
                            // stale handler unsubscribes itself the next time the host resizes.
                            if (_roiOverlays.GetValueOrDefault(ch) != overlay) { host.SizeChanged -= redraw; return; }
                            DrawRoiOnOverlay(overlay, roiPoints, host.ActualWidth, host.ActualHeight);
                        };
                        host.SizeChanged += redraw;

                        // Anında çiz
                        DrawRoiOnOverlay(overlay, roiPoints, host.ActualWidth, host.ActualHeight);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Verilen Canvas üzerine ROI poligonu ve köşe noktalarını çiz
        /// </summary>
        private void DrawRoiOnOverlay(Canvas overlay, List<Point> normalizedPoints, double width, double height)
        {
            // Clearing first means repeated resize calls replace the shapes instead of stacking
            // new ones on top.
            overlay.Children.Clear();

            if (normalizedPoints == null || normalizedPoints.Count < 3)
                return;

            // The size is zero before the host has been laid out. The overlay then stays empty
            // until a SizeChanged event redraws it.
            if (width <= 0 || height <= 0) return;

            // ROI poligonu
            var polygon = new Polygon
            {
                Stroke = System.Windows.Media.Brushes.Red,
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(30, 255, 0, 0)),
                StrokeThickness = 2,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 5, 3 }
            };

            foreach (var pt in normalizedPoints)
            {
                // Points are fractions of the host size in the range 0 to 1. For example, (0.25,
                // 0.5) on a 640×360 host maps to (160, 180).
                polygon.Points.Add(new System.Windows.Point(
                    pt.X * width,
                    pt.Y * height
                ));
            }
            overlay.Children.Add(polygon);

            // Köşe noktaları
            foreach (var pt in normalizedPoints)
            {
                var ellipse = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = System.Windows.Media.Brushes.Red,
                    Stroke = System.Windows.Media.Brushes.White,
                    StrokeThickness = 1
                };
                // The offset of 3 is half the 6-pixel marker, so each dot is centered on its
                // vertex. A vertex at (160, 180) gets a top-left corner of (157, 177).
                Canvas.SetLeft(ellipse, pt.X * width - 3);
                Canvas.SetTop(ellipse, pt.Y * height - 3);
                overlay.Children.Add(ellipse);
            }
        }
    }
}
