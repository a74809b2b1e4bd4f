/*
 * Runs the AI alarm: it builds one multi-camera detector from the saved DVR settings, binds it to
 * the video panels visible on the current page, and reacts to its alarm and camera-crossing events
 * on the UI dispatcher. Two start paths exist. StartMotionDetection calls StartAll on the UI
 * thread and reports each outcome in a dialog, while StartMotionDetectionForAllActiveCameras, used
 * by the start button, runs StartAll on a background task and sets _isMotionDetectionActive only
 * after it returns. That flag, _multiCameraDetector, _alarmCount and _lastAlarmTime are the shared
 * state. StopMotionDetection unsubscribes and disposes the detectors before clearing the flag, and
 * RebindYoloForCurrentPage stops, rebinds and restarts a running detector after the page or layout
 * changes. Person alarms are posted as JSON to the server API, and a startup helper shows a
 * version message once and then runs the activation check.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Timers;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using LibVLCSharp.Shared;
using Timer = System.Timers.Timer;

using static System.Linq.Enumerable;
using static System.Convert;
using static System.Environment;
using Color = System.Windows.Media.Color;
using WpfPanel = System.Windows.Controls.Panel;
using WinFormsPanel = System.Windows.Forms.Panel;
using Size = System.Drawing.Size;
using Point = System.Windows.Point;
namespace HikvisionDVRViewer
{
    public partial class MainWindow : Window
    {
        #region AI Alarm Sistemi

        /// <summary>
        /// AI Alarm sistemini başlatır ve tüm kameralarda hareket algılama yapar
        /// </summary>
        private void StartMotionDetection(int channel)
        {
            // The checks run in this order: model file, already active, DVR settings. Each failure
            // shows a box and returns before a detector is created. The channel argument is used
            // only in the final status text.
            try
            {
                // 1️⃣ Model varlığı kontrolü (başlamadan önce)
                if (!File.Exists(YOLO_MODEL_PATH))
                {
                    MessageBox.Show(
                        $"❌ AI MODEL DOSYASI BULUNAMADI!\n\n" +
                        $"📁 Aranan dosya: yolo26m.onnx\n" +
                        $"📂 Aranan konum: {YOLO_MODEL_PATH}\n\n" +
                        "📞 Yetkili satıcınız ile irtibata geçin:\n📧 Gmail: destek@vendor.example",
                        "Model Dosyası Eksik",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                }

                // 2️⃣ Kontrol: Zaten çalışıyor mu?
                if (_isMotionDetectionActive)
                {
                    // Without this guard a second start would overwrite _multiCameraDetector,
                    // losing the reference that StopMotionDetection needs to unsubscribe and
                    // dispose the running detector.
                    MessageBox.Show(
                        "⚠️ AI Alarm sistemi zaten çalışıyor!\n\nÖnce mevcut alarmu durdurun.",
                        "Sistem Zaten Aktif",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                // 3️⃣ DVR ayarlarını al
                var dvrSettings = DvrSettingsManager.Load();
                // A null settings object and null fields both become empty strings, so a missing
                // settings file falls into the same check as an empty IP. Only IP and user are
                // required; an empty password passes.
                string ip = dvrSettings?.IpAddress ?? "";
                string user = dvrSettings?.Username ?? "";
                string password = dvrSettings?.Password ?? "";

                if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(user))
                {
                    MessageBox.Show(
                        "⚠️ DVR bağlantı bilgileri eksik!\n\nLütfen önce DVR'a bağlanın.",
                        "Bağlantı Bilgisi Eksik",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                // 4️⃣ Loading göster
                Mouse.OverrideCursor = Cursors.Wait;
                // The wait cursor set above is cleared both on success and in the catch, so a
                // thrown error does not leave it stuck.
                lblStatus.Text = "🤖 AI Alarm sistemi başlatılıyor...";

                // 4️⃣ Tüm DVR kanallarını izlemeye hazırla (dinamik)
                int[] allChannels = Enumerable.Range(1, MAX_CHANNELS).ToArray();

                // 5️⃣ Multi-camera YOLO detector oluştur
                // 🔥 Mağaza adı ve ID'sini geçir
                _multiCameraDetector = new MultiCameraYoloDetector(
                    ip: ip,
                    username: user,
                    password: password,
                    modelPath: YOLO_MODEL_PATH,
                    channels: allChannels,
                    storeName: _currentStoreName,
                    storeId: _currentStoreId
                );

                // 6️⃣ Tüm VideoView panellerini detector'a bağla
                // Kameraların sayfa aralığında olduğunu hesapla
                // 🔥 32 kamera (4x8) modunda channel indexing farklı çalışır
                
                int startChannel = (_currentPage - 1) * _camerasPerPage + 1;
                
                // 🔥 16'lı için: Sayfa 1 → Channel 1-16, Sayfa 2 → Channel 17-32
                // 🔥 32'lik için: 4x8 grid → Channel 1-32 direkt (sayfalama yok channel index)
                int endChannel;
                // Example with 16 per page on page 2: startChannel = (2 - 1) * 16 + 1 = 17 and
                // endChannel = min(17 + 16 - 1, MAX_CHANNELS) = 32. With 32 or more per page,
                // endChannel is MAX_CHANNELS whatever the page.
                if (_camerasPerPage >= 32)
                {
                    // 32 kamera 4x8 için: Tüm 32 kamera aynı anda görülebilir
                    endChannel = MAX_CHANNELS;
                }
                else
                {
                    endChannel = Math.Min(startChannel + _camerasPerPage - 1, MAX_CHANNELS);
                }

                // logicalChannel is the DVR channel number, while _videoPanels is keyed by the
                // panel's position on the page starting at 1. On page 2 of 16, channel 17 maps to
                // panel 1 and channel 32 to panel 16. In the 32-per-page layout the two numbers
                // are the same.
                for (int logicalChannel = startChannel; logicalChannel <= endChannel; logicalChannel++)
                {
                    // 🔥 channelIndex: Panel array'in index'i (DVR channel numarası değil)
                    int channelIndex;
                    if (_camerasPerPage >= 32)
                    {
                        // 32 kamera: direkt logicalChannel = panel index
                        channelIndex = logicalChannel;
                    }
                    else
                    {
                        // 16 kamera: logicalChannel'dan normalize et
                        channelIndex = logicalChannel - startChannel + 1;
                    }
                    
                    // A channel with no panel under its index gets no SetPanelForChannel call at
                    // all here.
                    if (_videoPanels.TryGetValue(channelIndex, out var panel))
                    {
                        // YOLO detector'a panel'i bağla - Hangi kameralarda alarm aktif
                        bool isChannelEnabled = true; // Varsayılan: aktif
                        // Enabled state is looked up by DVR channel, not panel index. A channel
                        // missing from _channelEnabledStates counts as enabled.
                        if (_channelEnabledStates.TryGetValue(logicalChannel, out bool enabled))
                        {
                            isChannelEnabled = enabled;
                        }
                        
                        // 🔥 Enabled ise panel'i ekle, disabled ise null (pasif)
                        _multiCameraDetector.SetPanelForChannel(
                            logicalChannel, 
                            isChannelEnabled ? panel : null);
                    }
                }

                // 7️⃣ AI Alarm tetiklendiğinde bildirim al
                _multiCameraDetector.OnCameraAlarm += OnMultiCameraAlarm;

                // 8️⃣ Kameralar arası geçiş tespit edildiğinde bildirim al
                _multiCameraDetector.OnObjectCrossedCameras += OnObjectCrossedCameras;

                // 9️⃣ Tüm kameralarda AI Alarm'ı başlat
                _multiCameraDetector.StartAll();

                // 🔟 Durumu güncelle
                _isMotionDetectionActive = true;
                // Counters are reset only when StartAll has returned without throwing, so a failed
                // start keeps the previous count.
                _alarmCount = 0;
                _lastAlarmTime = DateTime.MinValue;

                // 1️⃣1️⃣ UI güncelle
                Mouse.OverrideCursor = null;
                MessageBox.Show(
                    "✅ AI ALARM SİSTEMİ BAŞLATILDI!\n\n" +
                    $"📹 Toplam: {MAX_CHANNELS} kanal kapasitesi izleniyor\n" +
                    "🤖 AI Motor: YOLOv8n\n" +
                    "🎯 Tespit: İnsan, Kedi, Köpek\n\n" +
                    "🚨 Hareket algılandığında bildirim alacaksınız.",
                    "AI Alarm Aktif",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                // The status names the channel argument, even though every channel on the page was
                // bound above.
                lblStatus.Text = $"🤖 AI Alarm aktif - Kanal {channel} izleniyor";
            }
            catch (Exception ex)
            {
                // The failure may come after the wait cursor was set, so it is cleared here before
                // the dialog.
                Mouse.OverrideCursor = null;
                MessageBox.Show(
                    $"❌ AI ALARM BAŞLATMA HATASI!\n\n" +
                    $"{ex.Message}",
                    "Başlatma Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                lblStatus.Text = "❌ AI Alarm başlatılamadı";
            }
        }

        /// <summary>
        /// Otomatik olarak aktif tüm kameralerda AI Alarm'ı başlatır (DVR RTSP Aç'tan sonra)
        /// </summary>
        private void StartMotionDetectionForAllActiveCameras()
        {
            // Unlike the manual start, only a missing model shows a box. An active alarm or
            // missing DVR settings return silently, so an automatic start after opening the
            // streams asks nothing of the user.
            try
            {
                // YOLO model dosyası kontrolü
                if (!File.Exists(YOLO_MODEL_PATH))
                {
                    MessageBox.Show(
                        $"❌ AI MODEL DOSYASI BULUNAMADI!\n\n" +
                        $"📁 Aranan dosya: yolo26m.onnx\n" +
                        $"📂 Aranan konum: {YOLO_MODEL_PATH}\n\n" +
                        "📞 Yetkili satıcınız ile irtibata geçin:\n📧 Gmail: destek@vendor.example",
                        "Model Dosyası Eksik",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                }

                // Zaten çalışıyor mu?
                if (_isMotionDetectionActive)
                {
                    return;
                }

                // DVR ayarlarını al
                var dvrSettings = DvrSettingsManager.Load();
                string ip = dvrSettings?.IpAddress ?? "";
                string user = dvrSettings?.Username ?? "";
                string password = dvrSettings?.Password ?? "";

                if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(user))
                {
                    return;
                }

                // Arka planda hâlâ başlatılan önceki detector bırakılır; olayları iki kez gelmez
                if (_multiCameraDetector != null) StopMotionDetection();

                // Status güncelle
                lblStatus.Text = "🤖 AI Alarm sistemi başlatılıyor (Otomatik)...";

                // DVR'daki tüm kanalları izlemeye hazırla (dinamik)
                int[] allChannels = Enumerable.Range(1, MAX_CHANNELS).ToArray();

                // Multi-camera YOLO detector oluştur
                _multiCameraDetector = new MultiCameraYoloDetector(
                    ip: ip,
                    username: user,
                    password: password,
                    modelPath: YOLO_MODEL_PATH,
                    channels: allChannels,
                    storeName: _currentStoreName,
                    storeId: _currentStoreId
                );

                // Single view mode'da zoom edilmiş kamera için panel ataması
                if (_isSingleViewMode && _zoomedChannel > 0)
                {
                    // Zoom mode'da channel 1'in panel'i zoom edilmiş kanala (_zoomedChannel) bağlanır
                    if (_videoPanels.TryGetValue(1, out var panel))
                    {
                        // In zoom mode the single visible panel is keyed 1 in _videoPanels, but it
                        // shows _zoomedChannel. For example, zooming on channel 7 binds panel 1 to
                        // DVR channel 7, and the enabled flag is read for 7.
                        bool isChannelEnabled = true;
                        if (_channelEnabledStates.TryGetValue(_zoomedChannel, out bool enabled))
                        {
                            isChannelEnabled = enabled;
                        }
                        
                        if (isChannelEnabled)
                        {
                            _multiCameraDetector.SetPanelForChannel(_zoomedChannel, panel);
                        }
                        else
                        {
                            _multiCameraDetector.SetPanelForChannel(_zoomedChannel, null);
                        }
                    }
                    
                    // AI Alarm'ı başlat (zoom modunda sadece 1 kamera izlenir)
                    _multiCameraDetector.OnCameraAlarm += OnMultiCameraAlarm;
                    _multiCameraDetector.OnObjectCrossedCameras += OnObjectCrossedCameras;
                    
                    // StartAll runs on the thread pool so the window stays responsive. The active
                    // flag, counters and button are set back on the UI thread only after it
                    // returns, so until then _isMotionDetectionActive is false.
                    Task.Run(() =>
                    {
                    // On failure StopMotionDetection runs first and writes its own status text.
                    // The error status is set after it so the error text is the one left showing.
                    try { _multiCameraDetector.StartAll(); }
                    catch (Exception ex) { Dispatcher.Invoke(() => { StopMotionDetection(); lblStatus.Text = $"❌ AI Alarm başlatılamadı: {ex.Message}"; }); return; }

                    Dispatcher.Invoke(() =>
                    {
                        _isMotionDetectionActive = true;
                        _alarmCount = 0;
                        _lastAlarmTime = DateTime.MinValue;
                        UpdateAlarmButtonState(true);
                        lblStatus.Text = $"🤖 AI Alarm aktif - Kanal {_zoomedChannel} (Zoom)";
                    });
                    });
                    // Returning here keeps the grid binding below from also running in zoom mode.
                    return;
                }

                // Multi Camera Grid mode - sayfadaki tüm kameraları bağla
                
                // 🔥 32 kamera (4x8) modunda channel indexing farklı çalışır
                int startChannel = (_currentPage - 1) * _camerasPerPage + 1;
                // Same paging arithmetic as StartMotionDetection: page 3 of 9 gives start 19 and
                // end min(27, MAX_CHANNELS).
                int endChannel;
                if (_camerasPerPage >= 32)
                {
                    // 32 kamera 4x8 için: Tüm 32 kamera aynı anda görülebilir
                    endChannel = MAX_CHANNELS;
                }
                else
                {
                    endChannel = Math.Min(startChannel + _camerasPerPage - 1, MAX_CHANNELS);
                }

                // Each logical channel is mapped to its panel index as in the manual start.
                // Channels whose panel is not in _videoPanels are skipped without a
                // SetPanelForChannel call.
                for (int logicalChannel = startChannel; logicalChannel <= endChannel; logicalChannel++)
                {
                    // 🔥 channelIndex: Panel array'in index'i (DVR channel numarası değil)
                    int channelIndex;
                    if (_camerasPerPage >= 32)
                    {
                        // 32 kamera: direkt logicalChannel = panel index
                        channelIndex = logicalChannel;
                    }
                    else
                    {
                        // 16 kamera: logicalChannel'dan normalize et
                        channelIndex = logicalChannel - startChannel + 1;
                    }

                    // Disabled channels are passed a null panel rather than skipped, so the
                    // detector is still told about them.
                    if (_videoPanels.TryGetValue(channelIndex, out var panel))
                    {
                        bool isChannelEnabled = true; // Varsayılan: aktif
                        if (_channelEnabledStates.TryGetValue(logicalChannel, out bool enabled))
                        {
                            isChannelEnabled = enabled;
                        }

                        // 🔥 Enabled ise panel'i ekle, disabled ise null (pasif)
                        if (isChannelEnabled)
                        {
                            _multiCameraDetector.SetPanelForChannel(logicalChannel, panel);
                        }
                        else
                        {
                            _multiCameraDetector.SetPanelForChannel(logicalChannel, null);
                        }
                    }
                }

                // AI Alarm tetiklendiğinde bildirim al
                _multiCameraDetector.OnCameraAlarm += OnMultiCameraAlarm;
                _multiCameraDetector.OnObjectCrossedCameras += OnObjectCrossedCameras;

                // Tüm kameralerde AI Alarm'ı başlat
                Task.Run(() =>
                {
                    // The surrounding catch covers only the synchronous part, so a failed start is
                    // handled here: the detector is released and the user is told.
                    try { _multiCameraDetector.StartAll(); }
                    catch (Exception ex) { Dispatcher.Invoke(() => { StopMotionDetection(); lblStatus.Text = $"❌ AI Alarm başlatılamadı: {ex.Message}"; }); return; }

                    // Marshalled back because the flag, counters and button belong to the UI
                    // thread. Dispatcher.Invoke holds the pool thread until the update is done.
                    Dispatcher.Invoke(() =>
                    {
                        _isMotionDetectionActive = true;
                        _alarmCount = 0;
                        _lastAlarmTime = DateTime.MinValue;
                        UpdateAlarmButtonState(true);
                        // The status reports the channel capacity, not how many panels were bound.
                        lblStatus.Text = $"🤖 AI Alarm aktif - {MAX_CHANNELS} kanal kapasitesi (GPU)";
                    });
                });
            }
            catch (Exception ex)
            {
                // Only the synchronous setup reaches this catch, and the exception text is not
                // shown.
                lblStatus.Text = "❌ AI Alarm başlatılamadı";
            }
        }

        /// <summary>
        /// AI Alarm sistemini durdurur
        /// </summary>
        private void StopMotionDetection()
        {
            // Tears down both the older single-camera _yoloDetector and the multi-camera detector.
            // It can be called when neither exists: the null checks skip them, and the flag and
            // button are still reset. The background start path calls it through the dispatcher
            // when StartAll fails.
            try
            {
                // Eski YOLO detector'ı durdur
                if (_yoloDetector != null)
                {
                    _yoloDetector.OnAlarm -= OnMotionDetected;
                    _yoloDetector.Dispose();
                    _yoloDetector = null;
                }

                // Multi-camera YOLO detector'ı durdur
                if (_multiCameraDetector != null)
                {
                    // Handlers are removed before Dispose, so events the detector raises
                    // afterwards no longer reach this window.
                    _multiCameraDetector.OnCameraAlarm -= OnMultiCameraAlarm;
                    _multiCameraDetector.OnObjectCrossedCameras -= OnObjectCrossedCameras;
                    _multiCameraDetector.Dispose();
                    // Clearing the field is what RebindYoloForCurrentPage and the start button
                    // check to see that no detector exists.
                    _multiCameraDetector = null;
                }

                // Durumu güncelle
                _isMotionDetectionActive = false;

                // UI güncelle
                UpdateAlarmButtonState(false);
                // StartMotionDetectionForAllActiveCameras writes its own error status right after
                // this call, which replaces this text on a failed start.
                lblStatus.Text = "⏹️ AI Alarm durduruldu";
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// AI Alarm tetiklendiğinde gösterilen uyarı
        /// </summary>
        private void OnMotionDetected(List<DetectionResult> detections)
        {
            // This handler serves the single-camera detector's OnAlarm. Dispatcher.Invoke blocks
            // the calling detector thread until the whole body returns, including the modal box
            // below, so that thread waits until the user closes it.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // Alarm sayacını artır
                    _alarmCount++;
                    _lastAlarmTime = DateTime.Now;

                    // Detection listesi oluştur
                    string detectionList = $"🚨 AI ALARM #{_alarmCount}\n\n";
                    detectionList += $"🕐 Zaman: {DateTime.Now:dd.MM.yyyy HH:mm:ss}\n\n";
                    detectionList += "🎯 TESPİT EDİLEN:\n\n";

                    int counter = 1;
                    foreach (var detection in detections)
                    {
                        string emoji = "📦";
                        // Labels are compared case-insensitively through ToLower. Any label other
                        // than person, cat or dog gets the box emoji.
                        if (detection.Label.ToLower() == "person") emoji = "🧍";
                        else if (detection.Label.ToLower() == "cat") emoji = "🐱";
                        else if (detection.Label.ToLower() == "dog") emoji = "🐕";

                        // A TrackingId of zero or less is treated as untracked, and no ID is
                        // shown.
                        string trackingInfo = detection.TrackingId > 0 ? $" [ID:{detection.TrackingId}]" : "";
                        detectionList += $"{emoji} {counter}. {GetTurkishLabel(detection.Label)}{trackingInfo}\n";
                        // Confidence is a fraction scaled to a percentage with one decimal: 0.873
                        // prints as %87.3.
                        detectionList += $"   Güven: %{detection.Confidence * 100:F1}\n";
                        // Only the top-left corner is shown, truncated toward zero: X1 = 12.9
                        // prints as 12.
                        detectionList += $"   Konum: X:{(int)detection.X1}, Y:{(int)detection.Y1}\n\n";
                        counter++;
                    }

                    detectionList += $"📊 Toplam: {detections.Count} nesne";

                    // Ses çal
                    System.Media.SystemSounds.Exclamation.Play();

                    // Uyarı penceresi göster
                    MessageBox.Show(
                        detectionList,
                        "🚨 HAREKET TESPİT!",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );

                    // Status bar'ı güncelle
                    lblStatus.Text = $"🚨 Alarm: {DateTime.Now:HH:mm:ss} - {detections.Count} nesne";
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// İngilizce nesne isimlerini Türkçeye çevirir
        /// </summary>
        private string GetTurkishLabel(string englishLabel)
        {
            // Matching is case-insensitive, and any other label is returned upper-cased; for
            // example "truck" becomes "TRUCK". A null label throws on ToLower.
            switch (englishLabel.ToLower())
            {
                case "person": return "İNSAN";
                case "cat": return "KEDİ";
                case "dog": return "KÖPEK";
                case "bird": return "KUŞ";
                case "car": return "ARABA";
                default: return englishLabel.ToUpper();
            }
        }

        /// <summary>
        /// AI Alarm tetiklendiğinde gösterilen uyarı (Multi-Camera)
        /// </summary>
        private void OnMultiCameraAlarm(int channel, List<DetectionResult> detections)
        {
            // Dispatcher.Invoke makes the detector's thread wait for this UI work, but no modal
            // box is shown here, so the wait lasts only for the string building, sound and status
            // update.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // Alarm sayacını artır
                    _alarmCount++;
                    _lastAlarmTime = DateTime.Now;

                    // Detection listesi oluştur
                    string detectionList = $"🚨 AI ALARM #{_alarmCount}\n\n";
                    detectionList += $"📹 KANAL: {channel}\n";
                    detectionList += $"🕐 Zaman: {DateTime.Now:HH:mm:ss}\n\n";
                    detectionList += "🎯 TESPİT:\n\n";

                    foreach (var detection in detections)
                    {
                        string emoji = detection.Label.ToLower() == "person" ? "🧍" :
                                      detection.Label.ToLower() == "cat" ? "🐱" :
                                      detection.Label.ToLower() == "dog" ? "🐕" : "📦";

                        string trackingInfo = detection.TrackingId > 0 ? $" [ID:{detection.TrackingId}]" : "";
                        // Confidence is rounded to a whole percent: 0.876 prints as %88.
                        detectionList += $"{emoji} {GetTurkishLabel(detection.Label)}{trackingInfo} - %{detection.Confidence * 100:F0}\n";
                    }

                    // Ses çal
                    System.Media.SystemSounds.Exclamation.Play();

                    // Popup uyarı KAPALI - Sadece log ve status bar'da göster

                    // Status bar'ı güncelle
                    lblStatus.Text = $"🚨 Alarm: Kanal {channel} - {DateTime.Now:HH:mm:ss}";
                    // Every alarm is logged to the console, whatever was detected.
                    Console.WriteLine($"[AI ALARM] Kanal {channel} - {detections.Count} nesne");

                    // API'ye alarm gönder (insan tespitinde)
                    if (detections.Any(d => d.Label.ToLower() == "person"))
                    {
                        // This line is logged before the post is attempted; the outcome is logged
                        // later inside SendAlarmToAPI.
                        Console.WriteLine($"✅ Alarm API'ye gönderildi: Kanal {channel}");
                        // The task is discarded on purpose. SendAlarmToAPI catches every exception
                        // itself, so nothing escapes from it unobserved and the dispatcher call is
                        // not held up by the network.
                        _ = SendAlarmToAPI(channel, detections);
                    }
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Alarm'ı sunucu API'sine gönderir
        /// </summary>
        private async Task SendAlarmToAPI(int channel, List<DetectionResult> detections)
        {
            // Only the first person detection is sent, even when several are present.
            try
            {
                // A list without a person returns without a request. The caller already filters
                // for this case.
                var firstDetection = detections.FirstOrDefault(d => d.Label.ToLower() == "person");
                if (firstDetection == null) return;

                // The box is sent as the top-left corner plus size, each truncated: X1 = 10.7 and
                // X2 = 110.2 give x 10 and width (int)99.5 = 99.
                var alarmData = new
                {
                    channel = channel,
                    cameraName = $"Kanal {channel}",
                    timestamp = DateTime.Now,
                    confidence = firstDetection.Confidence,
                    storeId = _currentStoreId,
                    storeName = _currentStoreName,
                    boundingBox = new
                    {
                        x = (int)firstDetection.X1,
                        y = (int)firstDetection.Y1,
                        width = (int)(firstDetection.X2 - firstDetection.X1),
                        height = (int)(firstDetection.Y2 - firstDetection.Y1)
                    }
                };

                // With default serializer options, the anonymous type's property names are written
                // exactly as declared here, and the local DateTime.Now timestamp is written in ISO
                // 8601 form.
                var json = JsonSerializer.Serialize(alarmData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // A non-success reply and a thrown error are both logged.
                var response = await _httpClient.PostAsync(
                    $"{API_BASE_URL}/api/alarm",
                    content
                );
                // A non-success status is only logged with its numeric code. There is no retry,
                // and the response body is not read.
                if (!response.IsSuccessStatusCode)
                    Console.WriteLine($"⚠️ Alarm API hatası: Kanal {channel} - {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                // Network or serialization failures end here, so the caller's discarded task
                // always completes without an exception.
                Console.WriteLine($"⚠️ Alarm API'ye gönderilemedi: Kanal {channel} - {ex.Message}");
            }
        }

        /// <summary>
        /// Kameralar arası geçiş tespit edildiğinde gösterilen bildirim
        /// </summary>
        private void OnObjectCrossedCameras(GlobalTrackedObject obj)
        {
            // Unlike the per-camera alarm, a camera crossing shows a modal box. It is queued on the
            // dispatcher, so the detector thread goes on without waiting for the user.
            _ = Dispatcher.InvokeAsync(() =>
            {
                // CameraHistory entries are joined with arrows in list order; a history of 3 then
                // 5 shows as "3 → 5". The first and last seen times are shown to the second.
                try
                {
                    string message = $"🔄 KAMERA GEÇİŞİ TESPİT!\n\n" +
                                   $"🆔 Tracking ID: {obj.GlobalId}\n" +
                                   $"👤 Nesne: {GetTurkishLabel(obj.Label)}\n\n" +
                                   $"📹 Kamera Geçmişi:\n" +
                                   $"   {string.Join(" → ", obj.CameraHistory)}\n\n" +
                                   $"⏱️ İlk görülme: {obj.FirstSeenTime:HH:mm:ss}\n" +
                                   $"⏱️ Son görülme: {obj.LastSeenTime:HH:mm:ss}";

                    // Ses çal
                    System.Media.SystemSounds.Asterisk.Play();

                    // Bildirim göster
                    MessageBox.Show(
                        message,
                        "🔄 Kameralar Arası Geçiş",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Sayfa/dizilim değişince YOLO panel bağlarını günceller.
        /// Böylece kullanıcı "AI Alarm" butonuna basmadan sayfa değiştirince de
        /// izlenen kameralar otomatik yenilenir.
        /// </summary>
        private void RebindYoloForCurrentPage()
        {
            // Does nothing unless detection is active with a detector and at least one panel
            // exists. Those checks come before StopAll, so an empty panel set does not halt a
            // running detector. SetPanelForChannel is called only for the zoomed channel or for
            // the channels on the current page.
            try
            {
                // Alarm aktif değilse çık
                if (!_isMotionDetectionActive || _multiCameraDetector == null)
                    return;

                if (_videoPanels == null || _videoPanels.Count == 0)
                    return;

                // Çalışan izlemeyi durdur
                _multiCameraDetector.StopAll();

                // Single mode: tek channel
                if (_isSingleViewMode && _zoomedChannel > 0)
                {
                    // Zoom mode binds panel 1 to _zoomedChannel, as at startup, with a null panel
                    // when that channel is disabled.
                    if (_videoPanels.TryGetValue(1, out var p1))
                    {
                        bool isChannelEnabled = true;
                        if (_channelEnabledStates.TryGetValue(_zoomedChannel, out bool enabled))
                            isChannelEnabled = enabled;

                        _multiCameraDetector.SetPanelForChannel(_zoomedChannel, isChannelEnabled ? p1 : null);
                    }

                    // Here StartAll runs synchronously on the calling UI thread, unlike the
                    // background start in StartMotionDetectionForAllActiveCameras.
                    _multiCameraDetector.StartAll();
                    return;
                }

                // Multi-view: sayfadaki görünük channel'ları yeniden bağla
                int startChannel = (_currentPage - 1) * _camerasPerPage + 1;
                int endChannel;
                if (_camerasPerPage >= 32)
                {
                    endChannel = MAX_CHANNELS;
                }
                else
                {
                    endChannel = Math.Min(startChannel + _camerasPerPage - 1, MAX_CHANNELS);
                }

                // Unlike the start methods, this loop passes null both for disabled channels and
                // for channels with no panel at their index, so each channel on the page is told
                // something.
                for (int logicalChannel = startChannel; logicalChannel <= endChannel; logicalChannel++)
                {
                    int channelIndex;
                    if (_camerasPerPage >= 32)
                        channelIndex = logicalChannel;
                    else
                        channelIndex = logicalChannel - startChannel + 1;

                    bool isChannelEnabled = true;
                    if (_channelEnabledStates.TryGetValue(logicalChannel, out bool enabled))
                        isChannelEnabled = enabled;

                    if (!isChannelEnabled)
                    {
                        _multiCameraDetector.SetPanelForChannel(logicalChannel, null);
                        continue;
                    }

                    if (_videoPanels.TryGetValue(channelIndex, out var panel))
                    {
                        _multiCameraDetector.SetPanelForChannel(logicalChannel, panel);
                    }
                    else
                    {
                        _multiCameraDetector.SetPanelForChannel(logicalChannel, null);
                    }
                }

                _multiCameraDetector.StartAll();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// AI Alarm butonu tıklama event handler - Toggle
        /// </summary>
        private void BtnToggleAIAlarm_Click(object sender, RoutedEventArgs e)
        {
            // Eğer alarm aktif ise durdur, değilse başlat
            if (_isMotionDetectionActive)
            {
                // The choice follows _isMotionDetectionActive. During a background start that flag
                // is still false, so another click goes to the start path again.
                BtnStopMotionDetection_Click(sender, e);
            }
            else
            {
                BtnStartMotionDetection_Click(sender, e);
            }
        }

        /// <summary>
        /// Motion detection butonu tıklama event handler - Başlat
        /// </summary>
        private void BtnStartMotionDetection_Click(object sender, RoutedEventArgs e)
        {
            // Eğer hiç açık kamera yoksa
            if (_activeLiveChannels.Count == 0)
            {
                // _activeLiveChannels empty means no stream is open, so nothing is created or
                // started.
                MessageBox.Show(
                    "⚠️ Hiç açık kamera yok!\n\n" +
                    "💡 İpucu:\n" +
                    "1. DVR'a bağlanın (RTSP Aç butonu)\n" +
                    "2. Kameralar yüklenecek\n" +
                    "3. Sonra AI Alarm'ı başlatın",
                    "Kamera Bulunamadı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            // Tüm aktif kameralara otomatik olarak başla
            StartMotionDetectionForAllActiveCameras();

            // Buton sender'dan al - btnStartMotionDetection veya BtnStartMotionDetection
            Button? btn = (sender as Button)
                          ?? (FindName("btnStartMotionDetection") as Button)
                          ?? (FindName("BtnStartMotionDetection") as Button)
                          ?? (FindName("btnToggleAIAlarm") as Button)
                          ?? (FindName("BtnToggleAIAlarm") as Button);

            // The sender is normally the clicked button. The FindName fallbacks try several names,
            // and btn stays null if none match.
            if (btn != null && _multiCameraDetector != null)
            {
                // The button is switched to its running look right away, before the background
                // StartAll confirms, but only if startup got as far as creating the detector.
                btn.Content = "AI Alarm Durdur";
                // Red marks the running state; the stop handler sets green.
                btn.Background = new SolidColorBrush(Color.FromRgb(244, 67, 54)); // Kırmızı
                btn.Foreground = Brushes.White;
            }
        }

        /// <summary>
        /// Motion detection durdur butonu tıklama event handler - Durdur
        /// </summary>
        private void BtnStopMotionDetection_Click(object sender, RoutedEventArgs e)
        {
            // Because the flag is set only after the background StartAll finishes, a stop click
            // during startup lands here and reports that the alarm is not running.
            if (!_isMotionDetectionActive)
            {
                MessageBox.Show(
                    "ℹ️ AI Alarm sistemi zaten çalışmıyor.",
                    "Sistem Kapalı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            // StopMotionDetection already calls UpdateAlarmButtonState(false). The lines below
            // then set this button's text and colours directly as well.
            StopMotionDetection();

            // Buton sender'dan al
            Button? btn = (sender as Button)
                          ?? (FindName("btnStartMotionDetection") as Button)
                          ?? (FindName("BtnStartMotionDetection") as Button)
                          ?? (FindName("btnToggleAIAlarm") as Button)
                          ?? (FindName("BtnToggleAIAlarm") as Button);

            if (btn != null)
            {
                btn.Content = "AI Alarm Başlat";
                // Green marks the stopped state, mirroring the red set on start.
                btn.Background = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Yeşil
                btn.Foreground = Brushes.White;
            }
        }

        #endregion
        #region Uygulama Yardımcı Metodları

        /// <summary>
        /// Uygulama başladığında güncelleme kontrolü yapar ve başarı mesajı gösterir
        /// </summary>
        private void CheckForFirstRunAfterUpdate()
        {
            // A missing file counts as "0.0", which gets the welcome text, and any other stored
            // value different from CURRENT_VERSION gets the update text. A file holding exactly
            // "0.0" is also treated as a first install.
            try
            {
                string lastVer = "0.0";
                if (File.Exists(VERSION_HISTORY_FILE))
                {
                    lastVer = File.ReadAllText(VERSION_HISTORY_FILE).Trim();
                }

                if (lastVer != CURRENT_VERSION)
                {
                    if (lastVer == "0.0")
                    {
                        MessageBox.Show(
                            "Hoş geldiniz! MelriFen v2.0 sürümüne başarıyla kuruldu.",
                            "Güncelleme Başarılı",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );
                    }
                    else
                    {
                        MessageBox.Show(
                            "TEBRİKLER! 🎉\n\nUygulamanız başarıyla v2.0 sürümüne güncellendi.\nYeni özellikleri hemen kullanmaya başlayabilirsiniz.",
                            "Güncelleme Başarılı",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );
                    }

                    // Writing the current version makes the message appear only once per version.
                    // If the read or this write throws, the catch also skips
                    // CheckActivationOnStartup, because it sits in the same try.
                    File.WriteAllText(VERSION_HISTORY_FILE, CURRENT_VERSION);
                }

                // Lisans aktivasyon kontrolü
                CheckActivationOnStartup();
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
