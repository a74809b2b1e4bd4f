/*
 * Holds the main window's startup, connection, shutdown and scheduled-alarm logic. The constructor
 * picks a DVR manager by the saved brand, binds the channel list, and creates the timeline and
 * schedule timers and the single-frame YOLO detector. Window_Loaded then builds the video grid
 * from the startup view, loads DVR settings, auto-connects when the licence checks pass, and loads
 * the saved alarm schedule. A five-second schedule timer compares the current "HH:mm" time with
 * _activeSchedule. It brings the window forward just before the start time and starts or stops the
 * scheduled AI alarm, tracked by _isAlarmRunningFromSchedule and _windowBroughtToFront.
 * Window_Closing detaches and disposes the detectors, stops the timers and disposes the SignalR
 * client.
 */
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Net.Mail;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Forms = System.Windows.Forms;
using System.Drawing;
using System.IO;
using Path = System.IO.Path;
using System.Threading;

namespace HikvisionDVRViewer
{
    public partial class MainWindow : Window
    {
        // Dynamic type to support both DVRManager and DahuaDVRManager
        private dynamic _dvrManager;
        /// <summary>
        /// Bound to lstChannels in the constructor, so the Clear and Add calls in AutoConnectDvr
        /// show up in the list without rebinding.
        /// </summary>
        private ObservableCollection<ChannelInfo> _channels;
        private Grid _mainVideoGrid;
        private CancellationTokenSource _viewChangeCts;
        private bool _isAdmin;
        private int _currentStoreId = 0;

        /// <summary>
        /// Fallback channel count used when the connected manager reports a ChannelCount of zero or
        /// less.
        /// </summary>
        private const int MAX_CHANNELS = 64;
        private bool _isWindowLoaded = false;
        private ChannelInfo _selectedChannel;
        private bool _isSingleViewMode = false;
        
        // Playback specific members
        private DateTime _playbackStartTime;
        private DateTime _playbackEndTime;
        private bool _isPlaybackActive = false;
        private bool _isPlaying = false;
        private DispatcherTimer _timelineTimer;
        private DateTime _currentPlaybackTime;
        private bool _isDraggingTimeline = false;
        private bool _wasPlayingBeforeDrag = false;
        private Line _timelineCursor;
        private Line _previewCursor;
        private List<RecordingSegment> _recordingSegments;
        private int _currentPlaybackChannel = 0;
        
        // YOLO Motion Detection
        private YoloDetector _yoloDetector;
        private MultiCameraYoloDetector _multiCameraDetector;
        private bool _isMotionDetectionActive = false;
        private int _alarmCount = 0;
        private readonly Dictionary<int, Canvas> _roiOverlays = new Dictionary<int, Canvas>();
        /// <summary>
        /// Starts as "Hikvision" and is overwritten from saved settings by both
        /// InitializeDvrManager and LoadDvrSettings; it appears in status texts and picks the
        /// manager type.
        /// </summary>
        private string _currentBrand = "Hikvision";  // Current DVR brand
        private string _currentStoreName = "Bilinmeyen Şube";  // Current store name
        /// <summary>
        /// Copied into _camerasPerPage in Window_Loaded right after LoadStartupConfig, so the grid
        /// is first built with this size.
        /// </summary>
        private int _defaultStartupView = 36; // Default: 36. Can be updated in Settings and next app run.
        
        // Zamanlanmış alarm bilgileri
        private AlarmScheduleData _activeSchedule = null;
        /// <summary>
        /// Set while a schedule-driven alarm runs; CheckScheduledAlarms reads it to choose between
        /// starting and stopping, so a run is never started twice.
        /// </summary>
        private bool _isAlarmRunningFromSchedule = false;
        
        // Pagination State
        private int _currentPage = 1;
        private int _totalPages = 1;
        private int _camerasPerPage = 36;
        private readonly HashSet<int> _activeLiveChannels = new HashSet<int>();
        
        // Custom Grid State
        private readonly Dictionary<int, Forms.Panel> _videoPanels = new Dictionary<int, Forms.Panel>();
        /// <summary>
        /// Keyed by 1-based channel number; AutoConnectDvr clears it and marks every channel of a
        /// new connection as enabled.
        /// </summary>
        private readonly Dictionary<int, bool> _channelEnabledStates = new Dictionary<int, bool>(); // Track enabled/disabled state of each channel
        private float _currentSpeed = 1.0f;
        
        // Single camera zoom state
        private int _zoomedChannel = -1;
        private int _preZoomCamerasPerPage = 16;
        private int _preZoomPage = 1;
        /// <summary>
        /// Five-second timer that drives CheckScheduledAlarms for the whole lifetime of the window.
        /// </summary>
        private DispatcherTimer _scheduleCheckTimer;
        
        // Alarm kapatma ile eş zamanlı kaydetme/otomatik PDF kontrolü - çift tetiklenmeyi önle
        private DateTime _lastAlarmTime = DateTime.MinValue;
        
        // Alarm sırasında kapatılan cihazların ID'leri (restore için)
        private List<int> _mobileCamerasToRestore = new List<int>();
        
        //Program Açıldığında update kontrol et.
        private const string VERSION_URL = "https://app-updates.example/version.txt"; 
        private const string SETUP_URL = "https://app-updates.example/Kurulum.exe"; 
        /// <summary>
        /// Shown in the window title as "v" plus this value.
        /// </summary>
        private const string CURRENT_VERSION = "2.0";
        
        // Licence
        private DispatcherTimer _licenseCheckTimer;
        private bool _demoExpiredShown = false;
        /// <summary>
        /// When set, AutoConnectDvr returns before any connection attempt.
        /// </summary>
        private bool _licenceCancelled = false;  // Kullanıcı vazgeçti, üründe kal
        
        // API Base URL - Licence sistemi için
        private static readonly string API_BASE_URL = BackendConfig.BaseUrl;
        private DateTime _lastLicenseCheckDate = DateTime.MinValue;
        private readonly HttpClient _httpClient = new HttpClient();

        // SignalR — Merkezi Calisma Sunucu (Sube Desktop)
        private SignalRAlarmClient _signalRClient;
        private WebRtcStreamManager _webRtcRelayManager;
        /// <summary>
        /// One-shot latch so the pre-start bring-to-front in CheckScheduledAlarms runs once per
        /// approach; it is cleared when the alarm starts or on a day that is not in the schedule.
        /// </summary>
        private bool _windowBroughtToFront = false;

        /// <summary>
        /// Order matters: the DVR manager exists before anything can connect, and the timers and
        /// detector exist before Loaded fires.
        /// </summary>
        public MainWindow(bool isAdmin = false)
        {
            InitializeComponent();
            _isAdmin = isAdmin;
            this.Title = $"Safe Alarm AI - v{CURRENT_VERSION}";

            // Must run before Window_Loaded, because AutoConnectDvr calls methods on _dvrManager.
            InitializeDvrManager();

            _channels = new ObservableCollection<ChannelInfo>();
            lstChannels.ItemsSource = _channels;

            // Timeline timer
            _timelineTimer = new DispatcherTimer();
            // The timeline is advanced every 500 ms while the timer runs.
            _timelineTimer.Interval = TimeSpan.FromMilliseconds(500);
            _timelineTimer.Tick += TimelineTimer_Tick;

            // The schedule timer starts here, before Window_Loaded loads any schedule; until then
            // _activeSchedule is null and each tick returns at once.
            InitializeScheduleTimer();

            this.SizeChanged += MainWindow_SizeChanged;
            InitializeYoloDetection();

            // Merkezi sunucu SignalR baglantisi (uygulama basliyor baglan)
            this.Loaded += async (s, e) =>
            {
                // Kisa bekleme: SignalR client hazir olsun
                await Task.Delay(200);
                // Runs after a 200 ms delay inside the Loaded handler, so the SignalR connection
                // starts only once the window is loaded.
                await InitializeSignalRAsync();

            };
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resize timeline if active and visible
            if (_isPlaybackActive && grpTimeline.Visibility == Visibility.Visible && !_isDraggingTimeline)
            {
                // Redraw is deferred to Loaded priority so the timeline is drawn after layout has
                // applied the new size; it is skipped during a drag so the cursor being dragged is
                // not redrawn under the mouse.
                Dispatcher.BeginInvoke(new Action(() => {
                    DrawTimeline();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Pencere yüklendi - otomatik bağlantı ve video başlat
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Creates the application data folder up front so later reads and writes in that
            // folder have a directory to use.
            if (!Directory.Exists(AppDataFolder))
            {
                Directory.CreateDirectory(AppDataFolder);
            }

            // The grid must exist and be placed in VideoGroupBox before CreateVideoGrid fills it.
            _mainVideoGrid = new Grid();
            VideoGroupBox.Content = _mainVideoGrid;
            
            LoadStartupConfig();
            // The saved startup view overrides the field's initial 36 before pages and checkmarks
            // are calculated from it.
            _camerasPerPage = _defaultStartupView;
            
            LoadDvrSettings(); // Mevcut şube adını label üzerine koyar
            
            CalculateTotalPages();
            UpdateDefaultCheckmarks();
            UpdateViewCheckmarks();
            mnuMainView.Header = $"Görünüm ({_camerasPerPage}) ▾";
            // The grid is first built from saved settings, before any connection; AutoConnectDvr
            // rebuilds it after a successful connect.
            CreateVideoGrid(_camerasPerPage);
            
            dpStartDate.SelectedDate = DateTime.Today;
            dpEndDate.SelectedDate = DateTime.Today;
            
            UpdateUI();
            
            // İlk çalıştırma kontrolü (güncelleme sonrası)
            CheckForFirstRunAfterUpdate();
            
            // Güncelleme kontrolü (arka planda)
            CheckForUpdates();
            //AUTOSTART
            AutoConnectDvr();
            
            // Kayıtlı alarm ayarlarını yükle
            LoadSavedAlarmSchedule();
            
            // Demo süre kontrolü - 1 saatte bir
            StartLicenseCheckTimer();
            
            // Set only after all startup steps, including the possibly blocking schedule dialog,
            // have run.
            _isWindowLoaded = true;
            
            if (_isAdmin)
            {
                btnRoiEditor.Visibility = Visibility.Visible;
            }
            else
            {
                btnRoiEditor.Visibility = Visibility.Collapsed;
            }
            
            // ROI data is loaded last, after the admin-only editor button visibility is set.
            RoiManager.Load();
        }

        /// <summary>
        /// DVR manager'ı başlat (Hikvision veya Dahua)
        /// </summary>
        private void InitializeDvrManager()
        {
            try
            {
                // The brand stays "Hikvision" unless settings load and carry a non-empty Brand.
                var dvrSettings = DvrSettingsManager.Load();
                if (dvrSettings != null && !string.IsNullOrEmpty(dvrSettings.Brand))
                {
                    _currentBrand = dvrSettings.Brand;
                }

                // Ordinal, case-sensitive comparison: only the exact text "Dahua" selects the
                // Dahua manager; any other brand gets DVRManager.
                if (_currentBrand == "Dahua")
                {
                    _dvrManager = new DahuaDVRManager();
                }
                else
                {
                    _dvrManager = new DVRManager();
                }
            }
            catch (Exception)
            {
                // Any failure while reading settings still leaves a usable Hikvision-style
                // manager, so _dvrManager is never left null here.
                _dvrManager = new DVRManager();
            }
        }

        /// <summary>
        /// Model dosyası varsa tek kare YOLO detektörünü kur (MultiCameraYoloDetector ile aynı ayarlar)
        /// </summary>
        private void InitializeYoloDetection()
        {
            try
            {
                // Without the model file the detector stays null and single-frame detection is
                // simply absent.
                if (!File.Exists(YOLO_MODEL_PATH)) return;

                // Detector alarms are routed to OnMotionDetected; Window_Closing unhooks this
                // handler before disposing.
                _yoloDetector = new YoloDetector(YOLO_MODEL_PATH, 0.65f, 0.5f, 640, new int[] { 0 });
                _yoloDetector.OnAlarm += OnMotionDetected;
            }
            catch (Exception)
            {
                // A detector that fails to build is discarded, so later null checks treat it as
                // unavailable.
                _yoloDetector = null;
            }
        }

        /// <summary>
        /// DVR ayarlarını yükle ve üst barı güncelle
        /// </summary>
        private void LoadDvrSettings()
        {
            try
            {
                var settings = DvrSettingsManager.Load();
                // With no saved settings, the store ID, store name and brand keep their current
                // values and the status label is left unchanged.
                if (settings == null) return;
                
                _currentStoreId = settings.StoreId;
                // An empty store name falls back to the default name, so status texts never show a
                // blank store.
                _currentStoreName = string.IsNullOrEmpty(settings.StoreName) ? "Bilinmeyen Şube" : settings.StoreName;
                if (!string.IsNullOrEmpty(settings.Brand))
                {
                    _currentBrand = settings.Brand;
                }
                
                // Shows brand, address and store before any connection; AutoConnectDvr later
                // replaces it with a success or failure form.
                txtConnectionStatus.Text = $"📷 {_currentBrand} | {settings.IpAddress}:{settings.Port} | {_currentStoreName}";

            }
            catch (Exception) { }
        }

        /// <summary>
        /// Kayıtlı ayarlar ile DVR'a otomatik bağlan
        /// </summary>
        private void AutoConnectDvr()
        {
            // Every early return below still runs the finally block, so the cursor is reset and
            // UpdateUI runs even when no connection is tried.
            try
            {
                // Kullanıcı vazgeçtiyse auto-login yapma (her iki pencere de 1 saat bekliyor)
                if (_licenceCancelled)
                    return;

                // Demo süresi dolmuşsa hiç bağlanma
                if (ActivationWindow.IsDemoExpired())
                {
                    return;
                }
                
                // Lisans aktif değilse DVR'a bağlanma
                if (!ActivationWindow.IsActivated())
                {
                    return;
                }
                
                var settings = DvrSettingsManager.Load();
                if (settings == null || string.IsNullOrEmpty(settings.IpAddress))
                {
                    return; // Ayar yok, sessizce çık
                }

                if (string.IsNullOrEmpty(settings.Username))
                {
                    return; // Kullanıcı adı yok, sessizce çık
                }

                lblStatus.Text = "Otomatik bağlanıyor...";
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                // A missing or non-numeric port falls back to 8000; LoadSavedAlarmSchedule uses a
                // different fallback of 37777 for the same setting.
                int port = int.TryParse(settings.Port, out int p) ? p : 8000;

                // Bound at run time through dynamic; the result is read as a pair whose first item
                // is the success flag and whose second is the error text.
                var connectResult = _dvrManager.Connect(settings.IpAddress, port, settings.Username, settings.Password);

                if (connectResult.Item1)
                {
                    // Example: a manager reporting 0 channels gives 64 list entries, "Kanal 1" to
                    // "Kanal 64".
                    int channelCount = _dvrManager.ChannelCount > 0 ? _dvrManager.ChannelCount : MAX_CHANNELS;

                    _channels.Clear();
                    _channelEnabledStates.Clear(); // Reset all channel states on new connection
                    // Channels are numbered from 1, matching the keys used in
                    // _channelEnabledStates.
                    for (int i = 1; i <= channelCount; i++)
                    {
                        _channels.Add(new ChannelInfo { Number = i, Name = $"Kanal {i}" });
                        _channelEnabledStates[i] = true; // Default: all channels enabled
                    }

                    lblStatus.Text = $"DVR'a otomatik bağlanıldı ({_currentBrand})";
                    lblConnectionInfo.Text = $"IP: {settings.IpAddress} | {_currentBrand} | {channelCount} Kanal";
                    txtConnectionStatus.Text = $"✅ {_currentBrand} | {settings.IpAddress}:{settings.Port} | {_currentStoreName}";
                    
                    btnConnectDisconnect.Content = "🔌 Bağlantıyı Kes";
                    btnConnectDisconnect.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54));

                    // Mevcut sayfa/grid düzenini içerik kanalı sayısına göre güncelle
                    // (64 kanal için 2 sayfa gerekebilir)
                    _currentPage = 1;
                    // The page is reset to 1 and the page count recalculated before the grid is
                    // rebuilt, so the grid never shows a page past the new total.
                    CalculateTotalPages();
                    CreateVideoGrid(_camerasPerPage);

                    // Starts live view by calling the button's click handler directly with null
                    // sender and arguments.
                    BtnStartLiveView_Click(null, null);
                    
                    // Yayın Sunucusuna da bağlan (Arkaplan)
                    RegisterDesktopForWebRtcAsync();
                }
                else
                {
                    // The second item of the connect result is shown as the failure reason in both
                    // status labels.
                    lblStatus.Text = $"Otomatik bağlantı başarısız: {connectResult.Item2}";
                    txtConnectionStatus.Text = $"❌ {connectResult.Item2}";
                }
            }
            catch (Exception)
            {
                // Unexpected errors only change the status text; the finally block still restores
                // the cursor.
                lblStatus.Text = $"Otomatik bağlantı hatası";
            }
            finally
            {
                // Clears the wait cursor set above, in every path through the method.
                Mouse.OverrideCursor = null;
                UpdateUI();
            }
        }



        /// <summary>
        /// Pencere kapanırken temizlik yap
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                if (_yoloDetector != null)
                {
                    // The handler is removed before Dispose so no alarm from the detector reaches
                    // the window while it is being torn down.
                    _yoloDetector.OnAlarm -= OnMotionDetected;
                    _yoloDetector.Dispose();
                    _yoloDetector = null;
                }
                
                if (_multiCameraDetector != null)
                {
                    _multiCameraDetector.OnCameraAlarm -= OnMultiCameraAlarm;
                    _multiCameraDetector.Dispose();
                    _multiCameraDetector = null;
                }
            }
            catch (Exception) { }
            
            // Stopping the timers keeps ticks from running against controls of a closing window.
            _timelineTimer?.Stop();
            _scheduleCheckTimer?.Stop();

            // SignalR baglantisini kapat
            try
            {
                // Disposal errors are swallowed so closing the window is never blocked.
                _signalRClient?.Dispose();
                _signalRClient = null;
            }
            catch (Exception) { }
        }
        
        #region Timeline & Playback

        /// <summary>
        /// Zamanlama timer'ini başlatır (her 5 saniyede kontrol eder)
        /// </summary>
        private void InitializeScheduleTimer()
        {
            // Created and started once; stopped only in Window_Closing.
            _scheduleCheckTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _scheduleCheckTimer.Tick += CheckScheduledAlarms;
            _scheduleCheckTimer.Start();
        }

        /// <summary>
        /// Kaydedilmiş alarm ayarlarını dosyadan yükler
        /// Dosya formatı (her biri ayrı satırda): IsEnabled, StartTime, EndTime, DaysOfWeek, CamerasToDisable
        /// </summary>
        private void LoadSavedAlarmSchedule()
        {
            try
            {
                // With no file, no schedule is activated and _activeSchedule stays null.
                if (!File.Exists(ALARM_SCHEDULE_FILE)) return;

                // Dosyayı satır satır oku (\r\n ile ayrılmış)
                string[] lines = File.ReadAllLines(ALARM_SCHEDULE_FILE);
                if (lines.Length < 4) return; // En az: IsEnabled, StartTime, EndTime, DaysOfWeek gerekli

                // Satır 0: IsEnabled
                if (lines[0].Trim() != "1") return;

                // Satır 1: StartTime
                string startTime = lines[1].Trim();

                // Satır 2: EndTime
                string endTime = lines[2].Trim();

                // Satır 3: DaysOfWeek
                string[] daysStr = lines[3].Trim().Split(',');
                // Non-numeric day entries are skipped; for example "1, x,3" yields days 1 and 3.
                List<int> daysOfWeek = new List<int>();
                foreach (string day in daysStr)
                {
                    if (int.TryParse(day.Trim(), out int dayNum))
                        daysOfWeek.Add(dayNum);
                }
                // A schedule with no valid day is not loaded, since CheckScheduledAlarms would
                // never match it.
                if (daysOfWeek.Count == 0) return;

                // Satır 4: CamerasToDisable
                List<int> camerasToDisable = new List<int>();
                // A missing or blank fifth line leaves the list of cameras to disable empty.
                if (lines.Length >= 5 && !string.IsNullOrWhiteSpace(lines[4]))
                {
                    string[] camerasStr = lines[4].Trim().Split(',');
                    foreach (string cam in camerasStr)
                    {
                        if (int.TryParse(cam.Trim(), out int camId))
                            camerasToDisable.Add(camId);
                    }
                }

                // Kaydedilmiş ayarları hazırla
                var settings = DvrSettingsManager.Load();
                string dvrIp = settings?.IpAddress ?? "";
                // Unlike AutoConnectDvr, a missing or invalid port falls back to 37777 here.
                int dvrPort = int.TryParse(settings?.Port, out int parsedPort) ? parsedPort : 37777;
                
                // StoreId comes from _currentStoreId, which LoadDvrSettings sets earlier in
                // Window_Loaded.
                var loadedSchedule = new AlarmScheduleData
                {
                    StoreName = "Kayıtlı Zamanlayıcı",
                    DvrIp = dvrIp,
                    DvrPort = dvrPort,
                    StoreId = _currentStoreId,
                    IsSingleCamera = false,
                    SelectedCameraId = null,
                    StartTime = startTime,
                    EndTime = endTime,
                    DaysOfWeek = daysOfWeek,
                    CamerasToDisable = camerasToDisable,
                    Source = "Dosyadan Yüklendi",
                    CreatedAt = DateTime.Now
                };

                // Dosyadan yüklemeden sonra onay popup'ı
                string dayNames = GetDayNames(daysOfWeek.ToArray());

                // "Bunu bir daha gösterme" işaretliyse popup'ı göstermeden aktif et
                if (File.Exists(ALARM_DONT_SHOW_FILE))
                {
                    // When the suppress file exists, the schedule is activated with no dialog.
                    _activeSchedule = loadedSchedule;
                    lblStatus.Text = $"Kayıtlı alarm yüklendi: {startTime} - {endTime}";
                    return;
                }

                var alarmLoadDialog = new AlarmLoadConfirmDialog(startTime, endTime, dayNames)
                {
                    Owner = this
                };
                // Blocks Window_Loaded until the user closes the dialog.
                bool? loadResult = alarmLoadDialog.ShowDialog();

                // "Bunu bir daha gösterme" işaretlendiyse dosyayı oluştur
                if (alarmLoadDialog.DontShowAgain)
                {
                    // Failure to write the suppress file is ignored; the dialog simply shows again
                    // next time.
                    try { File.WriteAllText(ALARM_DONT_SHOW_FILE, "1"); } catch { }
                }

                // True opens the alarm settings editor and does not activate the loaded schedule
                // here; false or null activates it as read from the file.
                if (loadResult == true)
                {
                    // Evet - Alarm ayarlarını düzenle
                    BtnAlarmSettings_Click(null, null);
                }
                else
                {
                    // Hayır - Mevcut alarmı aktif et
                    _activeSchedule = loadedSchedule;
                    lblStatus.Text = $"Kayıtlı alarm aktif: {startTime} - {endTime}";
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Zamanlanmış alarmları kontrol eder (her 5 saniyede)
        /// </summary>
        private void CheckScheduledAlarms(object sender, EventArgs e)
        {
            // No active schedule means nothing to start or stop.
            if (_activeSchedule == null) return;

            DateTime now = DateTime.Now;
            // DayOfWeek numbers Sunday as 0 through Saturday as 6, which is the numbering the
            // saved day list is matched against.
            int currentDay = (int)now.DayOfWeek;
            // Zero-padded 24-hour text, so comparing the strings orders times correctly; for
            // example "09:05" sorts before "10:00".
            string currentTime = now.ToString("HH:mm");
            // Gece yarısını geçen aralığın sabah kısmı önceki günün alarmına aittir
            if (string.Compare(_activeSchedule.StartTime, _activeSchedule.EndTime) > 0 &&
                string.Compare(currentTime, _activeSchedule.EndTime) <= 0)
                currentDay = (currentDay + 6) % 7;

            // Bugün alarm günlerinde değilse, çalışıyorsa durdur
            if (!_activeSchedule.DaysOfWeek.Contains(currentDay))
            {
                // Stops an alarm left running from a previous scheduled day and clears the latch
                // for the next approach.
                if (_isAlarmRunningFromSchedule)
                {
                    StopAiAlarmScheduled();
                }
                _windowBroughtToFront = false;
                return;
            }

            // Whether the current minute lies in the range, counting both start and end minutes.
            bool inTimeRange = IsTimeInRange(currentTime, _activeSchedule.StartTime, _activeSchedule.EndTime);

            // ---- 15 saniye kala önceden öne getir ----
            if (!inTimeRange && !_isAlarmRunningFromSchedule)
            {
                // The start time is parsed as hours and minutes; a value not in that form skips
                // the bring-to-front step without error.
                try
                {
                    string[] timeParts = _activeSchedule.StartTime.Split(':');
                    if (timeParts.Length == 2 &&
                        int.TryParse(timeParts[0], out int sh) &&
                        int.TryParse(timeParts[1], out int sm))
                    {
                        // The start is placed on today's date; for example, start "09:00" at
                        // 08:59:50 gives 10 seconds, which is within the 15-second window.
                        var alarmStart = new DateTime(now.Year, now.Month, now.Day, sh, sm, 0);
                        double secsUntil = (alarmStart - now).TotalSeconds;
                        // Fires only for a start up to 15 seconds ahead, not one already past, and
                        // only once because of the latch.
                        if (secsUntil >= 0 && secsUntil <= 15 && !_windowBroughtToFront)
                        {
                            _windowBroughtToFront = true;
                            // Restores and activates the window; toggling Topmost on and then off
                            // brings it above other windows without leaving it pinned on top.
                            Dispatcher.Invoke(new Action(() => {
                                this.Show();
                                this.WindowState = System.Windows.WindowState.Normal;
                                this.Activate();
                                this.Topmost = true;
                                this.Topmost = false;
                                // Countdown'u beklemeden basla, countdown bitince ai-alarm basla
                                DisableScheduledCameras();
                            }));
                        }
                    }
                }
                catch (Exception) { }
            }

            // Entering the range starts the alarm once and resets the latch for the next day.
            if (inTimeRange && !_isAlarmRunningFromSchedule)
            {
                _windowBroughtToFront = false;
                StartAiAlarmFromSchedule();
            }
            else if (!inTimeRange && _isAlarmRunningFromSchedule)
            {
                // Leaving the range stops an alarm that was started by the schedule.
                StopAiAlarmScheduled();
            }
        }

        /// <summary>
        /// Zaman aralığında olup olmadığını kontrol eder
        /// </summary>
        private bool IsTimeInRange(string currentTime, string startTime, string endTime)
        {
            // Saat dilimli (Gece yarısını geçmeyen) karşılaştırma
            if (string.Compare(startTime, endTime) <= 0)
            {
                // Same-day range, inclusive: "08:00" to "18:00" matches "08:00" through "18:00";
                // an equal start and end matches only that one minute.
                return string.Compare(currentTime, startTime) >= 0 && 
                       string.Compare(currentTime, endTime) <= 0;
            }
            else
            {
                // Gece yarısını geçen (Örn: 22:00 - 06:00)
                return string.Compare(currentTime, startTime) >= 0 || 
                       string.Compare(currentTime, endTime) <= 0;
            }
        }
        #endregion
    }
}
