/*
 * Runs YOLO object detection on several camera panels at once, with one background loop per
 * channel, and raises alarms and sends photos for detections inside each channel's ROI. Each loop
 * captures the panel's screen area on the UI thread about once a second. It skips inference when a
 * grayscale frame-difference check finds too little motion, then matches the detections to
 * per-channel tracks by label and overlap. New tracks are also compared with a shared,
 * lock-protected list of recently seen objects, so an object moving from one camera to another can
 * be reported. Panels are registered with SetPanelForChannel. StartAll launches loops for the
 * registered panels, after which any newly set panel starts at once, and StopAll or Dispose
 * cancels the loops and frees the cached motion frames.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Point = System.Drawing.Point;

namespace HikvisionDVRViewer
{
    // EĞİTİM PANELİ İÇİN VERİ YAPISI
    public class ChannelInfo
    {
        public int Number { get; set; }
        public string Name { get; set; }
    }
    // ==================== MULTI-CAMERA YOLO DETECTOR (HAREKET FİLTRELİ) ====================
    public partial class MultiCameraYoloDetector : IDisposable
    {
        #region Fields & Properties
        /// <summary>
        /// Raised on the channel's background thread, not the UI thread. Subscribers have to move
        /// any UI work onto the UI thread themselves.
        /// </summary>
        public event Action<int, List<DetectionResult>> OnCameraAlarm;
        /// <summary>
        /// Raised on a detection thread, outside _globalLock, when a new track is matched to an
        /// object last seen on another channel.
        /// </summary>
        public event Action<GlobalTrackedObject> OnObjectCrossedCameras;
        // Sabitler
        private const int INFERENCE_INTERVAL_MS = 1000;
        // Kameralar arası geçiş: başka kanalda en fazla bu kadar saniye önce görülen nesne aynı sayılır
        private const double CROSS_CAMERA_WINDOW_SECONDS = 10;

        // Hareket Filtresi Sabitleri
        private const int MOTION_DIFF_THRESHOLD = 35;
        /// <summary>
        /// This value is a percentage, not a fraction. 0.8 means more than 0.8% of the 320×240
        /// pixels, so at least 615 pixels, must differ by more than MOTION_DIFF_THRESHOLD gray
        /// levels.
        /// </summary>
        private const double MOTION_THRESHOLD_PERCENT = 0.8;
        private const int MOTION_FRAME_WIDTH = 320;
        private const int MOTION_FRAME_HEIGHT = 240;

        // Config
        private readonly string _ip;
        private readonly string _username;
        private readonly string _password;
        private readonly string _modelPath;
        private int[] _channels;
        private readonly string _storeName;
        private readonly int _storeId;

        // Kamera adı eşleme sözlüğü: <channelNumber, name>
        private readonly Dictionary<int, string> _cameraNames = new Dictionary<int, string>();

        // Kanal-Panel eşlemesi
        private readonly Dictionary<int, Panel> _channelPanels = new Dictionary<int, Panel>();

        // Kanal bazlı asenkron döngü kontrolü
        private readonly Dictionary<int, CancellationTokenSource> _channelTokens = new Dictionary<int, CancellationTokenSource>();
        private readonly Dictionary<int, Task> _channelTasks = new Dictionary<int, Task>();
        /// <summary>
        /// _lockObject guards _cameraNames, _channelPanels, _channelTokens and _channelTasks.
        /// RemovePanelForChannel and StopAll take _motionLock while already holding this lock,
        /// while CheckMotion takes _motionLock on its own.
        /// </summary>
        private readonly object _lockObject = new object();

        // Ortak YOLO detektör - bir kez yüklenir
        private readonly YoloDetector _detector;

        // DVR bağlantı bilgileri (sunucuya fotoğraf göndermek için)
        private readonly string _dvrIp;
        private readonly string _dvrUser;
        private readonly string _dvrPassword;

        // Alarm fotoğraf gönderici
        private readonly AlarmPhotoSender _photoSender;

        // HAREKET FİLTRESİ: Önceki frame'ler (grayscale, resize edilmiş)
        private readonly Dictionary<int, OpenCvSharp.Mat> _prevGrayFrames = new Dictionary<int, OpenCvSharp.Mat>();
        /// <summary>
        /// Guards _prevGrayFrames, which each loop's CheckMotion reads and replaces and which
        /// removal and StopAll dispose.
        /// </summary>
        private readonly object _motionLock = new object();

        // KAMERALAR ARASI TAKİP: tüm kanalların ortak nesne listesi
        private readonly List<GlobalTrackedObject> _globalObjects = new List<GlobalTrackedObject>();
        private int _nextGlobalId = 1;
        /// <summary>
        /// _nextGlobalId and _globalObjects are shared by all channel loops and are changed only
        /// while holding this lock.
        /// </summary>
        private readonly object _globalLock = new object();
        #endregion

        #region Constructor
        public MultiCameraYoloDetector(string ip, string username, string password, string modelPath, int[] channels,
            string storeName = "Bilinmeyen Şube", int storeId = 0)
        {
            _ip = ip;
            _username = username;
            _password = password;
            _modelPath = modelPath;
            // A null channel array becomes an empty one.
            _channels = channels ?? Array.Empty<int>();
            _storeName = storeName;
            _storeId = storeId;

            // DVR bağlantı bilgileri (sunucuya fotoğraf göndermek için)
            _dvrIp = ip;
            _dvrUser = username;
            _dvrPassword = password;

            // GPU kullanımı için Id 0
            int[] gpuDeviceIds = new int[] { 0 };
            // A single detector is built here and shared by every channel loop, so ProcessFrame
            // can be called from several threads at once.
            _detector = new YoloDetector(_modelPath, 0.65f, 0.5f, 640, gpuDeviceIds);

            // Her şube için fotoğraf gönderici oluştur
            _photoSender = new AlarmPhotoSender(BackendConfig.BaseUrl);
        }
        #endregion

        #region Public Methods
        public void SetCameraName(int channel, string cameraName)
        {
            // SendAlarmPhotoAsync reads these names under the same lock. A channel without a name
            // is reported as "Kamera {n}".
            lock (_lockObject)
            {
                _cameraNames[channel] = cameraName;
            }
        }
        // Kanal verilmeden SetPanel ÇALIŞMAZ — her kanal ayrı panele sahip olmalı
        public void SetPanelForChannel(int channel, Panel panel)
        {
            // The lock is re-entrant on the same thread, so the nested RemovePanelForChannel call,
            // which locks again, does not deadlock.
            lock (_lockObject)
            {
                // A null panel is treated as a request to remove the channel.
                if (panel == null)
                {
                    RemovePanelForChannel(channel);
                    return;
                }

                // Eğer zaten varsa temizleyip yeniden başlat
                if (_channelPanels.ContainsKey(channel))
                    RemovePanelForChannel(channel);

                // When a panel is replaced, the old loop is cancelled first, so a channel never
                // ends up with two loops. The old loop is not awaited, though.
                _channelPanels[channel] = panel;

                // Eğer background taskler çalışıyorsa (StartAll çağrıldıysa), bu kanalın taskini başlat.
                if (_channelTokens.Count > 0)
                {
                    // A non-empty token dictionary serves as the "started" flag, so panels set
                    // before StartAll are only recorded. If every channel has been removed, the
                    // dictionary is empty and new panels wait for the next StartAll.
                    StartChannelProcessing(channel, panel);
                }
            }
        }

        // Kanalın işlenmesini durdurma
        public void RemovePanelForChannel(int channel)
        {
            // Cancelling only signals the loop and does not wait for it. The loop may therefore
            // finish its current iteration after its entries are gone.
            lock (_lockObject)
            {
                // Bu kanalın taskini iptal et
                if (_channelTokens.TryGetValue(channel, out var cts))
                {
                    try { cts.Cancel(); } catch { }
                    _channelTokens.Remove(channel);
                }

                // Bu kanalın task referansını sil
                if (_channelTasks.ContainsKey(channel)) _channelTasks.Remove(channel);

                // Panelini dictionaryden sil
                if (_channelPanels.ContainsKey(channel)) _channelPanels.Remove(channel);

                // Motion frame'ini temizle
                lock (_motionLock)
                {
                    // Disposing the cached frame resets the motion state, so the next frame on
                    // this channel counts as motion.
                    if (_prevGrayFrames.TryGetValue(channel, out var mat))
                    {
                        mat?.Dispose();
                        _prevGrayFrames.Remove(channel);
                    }
                }
            }
        }

        // Tum kanallari ayni anda baslat (sadece paneli olan kanallar)
        public void StartAll()
        {
            lock (_lockObject)
            {
                // Works on a snapshot. StartChannelProcessing skips channels that are already
                // running, so a second StartAll starts nothing twice.
                var channelsToStart = _channelPanels.ToList();

                foreach (var kvp in channelsToStart)
                {
                    StartChannelProcessing(kvp.Key, kvp.Value);
                }
            }
        }

        private void StartChannelProcessing(int channel, Panel panel)
        {
            // The caller must hold _lockObject, and both callers do.
            if (_channelTokens.ContainsKey(channel)) return; // Zaten çalışıyor

            if (panel == null) return;

            var cts = new CancellationTokenSource();
            _channelTokens[channel] = cts;

            // Each loop occupies a thread-pool thread and blocks it with Thread.Sleep between
            // frames, so one pool thread is held for each active channel.
            var task = Task.Run(() => CameraLoop(channel, panel, cts.Token));
            _channelTasks[channel] = task;
        }

        public void StopAll()
        {
            lock (_lockObject)
            {
                // Cancels every loop, then waits at most one second in total for all of them to
                // exit. Loops still inside a capture or inference at that point keep running until
                // they next check the token.
                foreach (var kvp in _channelTokens.ToList())
                {
                    try { kvp.Value.Cancel(); } catch { }
                }

                // Exceptions from the wait, including those of faulted loops, are swallowed, so
                // the dictionaries are always cleared afterwards.
                try
                {
                    Task.WaitAll(_channelTasks.Values.ToArray(), 1000);
                }
                catch { }

                _channelTokens.Clear();
                _channelTasks.Clear();

                // Hareket frame'lerini temizle
                lock (_motionLock)
                {
                    // Frames are disposed under _motionLock, so a concurrent CheckMotion cannot be
                    // reading one at the same moment.
                    foreach (var mat in _prevGrayFrames.Values) mat?.Dispose();
                    _prevGrayFrames.Clear();
                }
            }
        }
        #endregion

        #region Asynchronous Camera Processing
        private void CameraLoop(int channel, Panel panel, CancellationToken token)
        {
            // Track state lives in local variables, so each loop owns its tracks. Restarting a
            // channel starts its track IDs again at 1.
            var tracks = new Dictionary<int, ChannelTrack>();
            int nextTrackId = 1;
            // A track survives up to 15 iterations that reach AssignTracks without a match.
            // Iterations skipped by the motion filter or by a failed inference do not age tracks.
            const int maxMissingFrames = 15;
            const float iouThreshold = 0.3f;

            while (!token.IsCancellationRequested)
            {
                // Grid yeniden kurulurken yakalama ve tespit yapılmaz
                if (DvrYoloBridge.IsGlobalPaused) { Thread.Sleep(INFERENCE_INTERVAL_MS); continue; }

                // bmp is assigned inside the UI-thread delegate. If the panel is disposed or has
                // no size at that moment, bmp stays null and the loop sleeps and tries again.
                Bitmap bmp = null;
                try
                {
                    // A disposed panel, or one without a handle, ends the loop for good. Its token
                    // and task entries remain until the panel is removed or StopAll runs.
                    if (panel.IsDisposed || !panel.IsHandleCreated)
                        break;

                    // Ekran görüntüsünü UI thread'de al
                    panel.Invoke(new Action(() =>
                    {
                        if (panel.IsDisposed || panel.Width <= 0 || panel.Height <= 0) return;
                        bmp = CapturePanelBitmap(panel);
                    }));
                }
                catch (ObjectDisposedException)
                {
                    // Invoke throws these when the panel is disposed or its handle is destroyed
                    // around the call, and both cases end the loop.
                    break;
                }
                catch (InvalidOperationException)
                {
                    // Handle henüz oluşmamış veya kapanmış
                    break;
                }
                catch
                {
                    // Any other capture error is retried after half a second.
                    Thread.Sleep(500);
                    continue;
                }

                if (bmp == null) { Thread.Sleep(INFERENCE_INTERVAL_MS); continue; }

                // --- HAREKET FİLTRESİ (YOLO inference'tan önce) ---
                if (!CheckMotion(channel, bmp))
                {
                    // The bitmap is disposed on every path that skips the rest of the iteration.
                    bmp.Dispose();
                    Thread.Sleep(INFERENCE_INTERVAL_MS);
                    continue; // Hareket yok, YOLO'yu atla
                }

                List<DetectionResult> detections;
                try
                {
                    // Detection coordinates are bitmap pixels. The same coordinates are later used
                    // for the ROI test against the bitmap size and for drawing on the panel.
                    detections = _detector.ProcessFrame(bmp);
                }
                catch
                {
                    // An inference failure skips the frame without touching the tracks.
                    bmp.Dispose();
                    Thread.Sleep(INFERENCE_INTERVAL_MS);
                    continue;
                }

                // Nesne takibi (benzerlik - IoU)
                var trackedResults = AssignTracks(channel, tracks, ref nextTrackId, detections, maxMissingFrames, iouThreshold);

                // --- İLGİ BÖLGESİ (ROI) FİLTRESİ ---
                if (trackedResults.Count > 0 && bmp != null)
                {
                    // Tracking runs before this filter, so objects outside the ROI still get track
                    // IDs and can raise cross-camera events. Only the alarm, the photo and the
                    // drawing are limited to the ROI. A detection counts as inside when its box
                    // center does. For example, a box from (100,50) to (200,150) is tested at
                    // (150,100).
                    trackedResults = trackedResults.Where(d =>
                    {
                        float cx = (d.X1 + d.X2) / 2f;
                        float cy = (d.Y1 + d.Y2) / 2f;
                        return RoiManager.IsInsideRoi(_storeId, channel, cx, cy, bmp.Width, bmp.Height);
                    }).ToList();
                }

                // Alarm varsa UI'ya bildir + Sunucuya Foto Gönder
                if (trackedResults.Count > 0)
                {
                    // Event handlers run synchronously on this loop's thread, before the photo
                    // upload starts.
                    OnCameraAlarm?.Invoke(channel, trackedResults);
                    // Not awaited, so the loop carries on without waiting for the upload to
                    // finish.
                    _ = SendAlarmPhotoAsync(channel, trackedResults, bmp);
                }

                // Paneller üzerine çizim yap
                DrawOnPanel(panel, trackedResults);

                bmp.Dispose();
                Thread.Sleep(INFERENCE_INTERVAL_MS);
            }
        }
        #endregion

        #region Motion Detection
        /// <summary>
        /// İki frame arasında yeterli fark var mı kontrol eder.
        /// Frame 320x240'a resize edilip grayscale'e çevrilir, önceki frame ile
        /// abs(diff) + threshold ile karşılaştırılır. Beyaz piksel oranı %0.8'den fazlaysa hareket var.
        /// </summary>
        private bool CheckMotion(int channel, Bitmap currentBmp)
        {
            // Any failure in this method returns true, so the frame still goes to YOLO.
            try
            {
                // 1. Bitmap'i Mat'e çevir
                using var currentMat = BitmapConverter.ToMat(currentBmp);

                // 2. Küçük boyuta resize et (320x240)
                using var resizedMat = new Mat();
                // A fixed 320×240 size makes the pixel count, and so the threshold, independent of
                // the panel size. It also keeps the previous and current frames the same size,
                // which Absdiff requires.
                Cv2.Resize(currentMat, resizedMat, new OpenCvSharp.Size(MOTION_FRAME_WIDTH, MOTION_FRAME_HEIGHT),
                          0, 0, InterpolationFlags.Linear);

                // 3. Grayscale'e çevir
                using var grayMat = new Mat();
                Cv2.CvtColor(resizedMat, grayMat, ColorConversionCodes.BGR2GRAY);

                // 4. Hafif blur (gürültü azaltmak için)
                Cv2.GaussianBlur(grayMat, grayMat, new OpenCvSharp.Size(5, 5), 0, 0, BorderTypes.Reflect101);

                lock (_motionLock)
                {
                    // Önceki frame yoksa => ilk frame, hareket var say
                    if (!_prevGrayFrames.TryGetValue(channel, out var prevMat) || prevMat == null)
                    {
                        // The frame is cloned because grayMat is disposed when the method returns.
                        // The dictionary owns the clone until it is replaced, removed or cleared
                        // by StopAll.
                        _prevGrayFrames[channel] = grayMat.Clone();
                        return true; // İlk frame, YOLO çalıştır
                    }

                    // 5. Absolute difference
                    using var diffMat = new Mat();
                    Cv2.Absdiff(prevMat, grayMat, diffMat);

                    // 6. Threshold
                    using var threshMat = new Mat();
                    // Pixels whose difference exceeds 35 become 255, and all others become 0.
                    Cv2.Threshold(diffMat, threshMat, MOTION_DIFF_THRESHOLD, 255, ThresholdTypes.Binary);

                    // 7. Beyaz piksel sayısı / Toplam piksel (320x240 = 76,800)
                    int totalPixels = MOTION_FRAME_WIDTH * MOTION_FRAME_HEIGHT;
                    int whitePixels = Cv2.CountNonZero(threshMat);
                    // For example, 1,000 changed pixels give 1000×100/76800 ≈ 1.30%, which is
                    // above 0.8, so there is motion. 600 changed pixels give about 0.78%, which
                    // means no motion.
                    double motionPercent = (whitePixels * 100.0) / totalPixels;

                    // 8. Prev frame güncelle
                    prevMat.Dispose();
                    // The previous frame is disposed before the replacement, so each channel keeps
                    // only one cached frame. Motion is always measured against the last captured
                    // frame, not against a fixed background.
                    _prevGrayFrames[channel] = grayMat.Clone();

                    return motionPercent > MOTION_THRESHOLD_PERCENT;
                }
            }
            catch (Exception)
            {
                return true; // Hata durumunda YOLO çalıştır (güvenli taraf)
            }
        }
        #endregion

        #region Photo Sending
        /// <summary>
        /// Alarm anında en yüksek güvenli tespitle birlikte fotoğrafı sunucuya gönderir.
        /// </summary>
        private async Task SendAlarmPhotoAsync(int channel, List<DetectionResult> detections, Bitmap bitmap)
        {
            try
            {
                // Returns early for an empty or null list, so First below cannot throw.
                if (detections == null || detections.Count == 0 || bitmap == null) return;

                string cameraName;
                lock (_lockObject)
                {
                    if (!_cameraNames.TryGetValue(channel, out cameraName))
                        cameraName = $"Kamera {channel}";
                }

                // Only the highest-confidence detection supplies the confidence value that is
                // sent.
                var highestDetection = detections.OrderByDescending(d => d.Confidence).First();

                // The channel number is passed twice: once as the camera channel and once as the
                // DVR channel.
                await _photoSender.SendAlarmAsync(
                    channel,
                    cameraName,
                    _storeName,
                    _storeId,
                    DateTime.Now,
                    highestDetection.Confidence,
                    bitmap,
                    channel,          // dvrChannel = channel
                    _dvrIp,
                    _dvrUser,
                    _dvrPassword
                );
            }
            catch (Exception)
            {
                // Hata durumunda sessizce atla
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Copies the panel's pixels from the screen instead of rendering the control, so anything
        /// drawn over that screen area ends up in the frame. CameraLoop calls this inside
        /// panel.Invoke.
        /// </summary>
        private Bitmap CapturePanelBitmap(Panel panel)
        {
            // Panel boyutları geçersizse dön
            if (panel.Width <= 0 || panel.Height <= 0)
                return null;

            Bitmap bitmap = null;
            try
            {
                bitmap = new Bitmap(panel.Width, panel.Height);
                // Panel'in ekrandaki konumunu kullan
                Point loc = panel.PointToScreen(Point.Empty);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.CopyFromScreen(loc, Point.Empty, panel.ClientSize);
                }
                return bitmap;
            }
            catch
            {
                // On failure, a partly created bitmap is disposed. The null result then makes the
                // loop sleep and try again.
                bitmap?.Dispose();
                return null;
            }
        }

        // Atama mantığı: her nesne ya mevcut trackId'ye atanır, ya da yeni trackId alır
        private List<DetectionResult> AssignTracks(int channel, Dictionary<int, ChannelTrack> tracks, ref int nextTrackId, List<DetectionResult> detections, int maxMissingFrames, float iouThreshold)
        {
            // Tüm tracklerde MissingFrames artır
            foreach (var kv in tracks.ToList())
            {
                // Every existing track ages by one before matching, and tracks beyond
                // maxMissingFrames are dropped. A matched track is reset to 0 below. Iterating
                // over a ToList copy allows removal inside the loop.
                var info = kv.Value;
                info.MissingFrames++;
                if (kv.Value.MissingFrames > maxMissingFrames)
                {
                    tracks.Remove(kv.Key);
                }
            }

            var tracked = new List<DetectionResult>();

            foreach (var d in detections)
            {
                // Converts the corner form (X1, Y1, X2, Y2) into x, y, width and height for the
                // IoU calculation.
                var box = new RectangleF(d.X1, d.Y1, d.X2 - d.X1, d.Y2 - d.Y1);
                int bestMatch = -1;
                float bestIoU = 0;

                foreach (var kv in tracks)
                {
                    var tinfo = kv.Value;
                    // Only tracks with the same label, compared without regard to case, can match.
                    if (!string.Equals(tinfo.Label, d.Label, StringComparison.OrdinalIgnoreCase)) continue;
                    float iou = IoUBox(box, tinfo.Box);
                    // The overlap must be strictly above both the threshold and the best value so
                    // far, so on a tie the first track found is kept. For example, with a
                    // threshold of 0.3, overlaps of 0.25 and 0.45 pick the 0.45 track.
                    if (iou > bestIoU && iou > iouThreshold)
                    {
                        bestIoU = iou;
                        bestMatch = kv.Key;
                    }
                }

                if (bestMatch != -1)
                {
                    var info = tracks[bestMatch];
                    info.Box = box;
                    info.MissingFrames = 0;
                    d.TrackingId = bestMatch;
                    tracked.Add(d);
                }
                else
                {
                    // An unmatched detection always starts a new track and triggers the
                    // cross-camera lookup. A matched detection never triggers it.
                    int newId = nextTrackId++;
                    tracks[newId] = new ChannelTrack { TrackId = newId, Box = box, Label = d.Label, MissingFrames = 0 };
                    d.TrackingId = newId;
                    tracked.Add(d);
                    TrackAcrossCameras(channel, d.Label);
                }
            }

            return tracked;
        }

        // Yeni track: başka kanalda az önce görülen aynı etiketli nesne buraya geçmiştir, yoksa yeni global nesne
        private void TrackAcrossCameras(int channel, string label)
        {
            // Called only for newly created tracks.
            GlobalTrackedObject crossed = null;
            DateTime now = DateTime.Now;
            lock (_globalLock)
            {
                // Pencereyi aşan nesneler artık hiçbir kanalla eşleşemez
                _globalObjects.RemoveAll(o => (now - o.LastSeenTime).TotalSeconds > CROSS_CAMERA_WINDOW_SECONDS);

                // Picks the most recently seen object with the same label on a different channel.
                // That object then moves to this channel, so it can hop to another camera again
                // later.
                crossed = _globalObjects
                    .Where(o => o.LastSeenChannel != channel && string.Equals(o.Label, label, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(o => o.LastSeenTime)
                    .FirstOrDefault();

                if (crossed != null)
                {
                    crossed.LastSeenChannel = channel;
                    crossed.LastSeenTime = now;
                    crossed.CameraHistory.Add(channel);
                }
                else
                {
                    // With no candidate, a new global object starts with only this channel in its
                    // history, and no event is raised for it.
                    _globalObjects.Add(new GlobalTrackedObject
                    {
                        GlobalId = _nextGlobalId++,
                        Label = label,
                        FirstSeenChannel = channel,
                        LastSeenChannel = channel,
                        FirstSeenTime = now,
                        LastSeenTime = now,
                        CameraHistory = new List<int> { channel }
                    });
                }
            }

            // Olay kilit dışında: dinleyici (MessageBox) diğer kanalları bekletmesin
            if (crossed != null)
            {
                // The event fires only when an object has moved between channels, and only after
                // the lock has been released.
                OnObjectCrossedCameras?.Invoke(crossed);
            }
        }

        /// <summary>
        /// Computes intersection over union; boxes that do not touch get zero width or height and
        /// therefore score 0. For example, two 10×10 boxes offset by 5 in x overlap by 50. Their
        /// union is 100+100−50 = 150, giving an IoU of about 0.33.
        /// </summary>
        private float IoUBox(RectangleF a, RectangleF b)
        {
            // intersection
            float x1 = Math.Max(a.Left, b.Left);
            float y1 = Math.Max(a.Top, b.Top);
            float x2 = Math.Min(a.Right, b.Right);
            float y2 = Math.Min(a.Bottom, b.Bottom);
            float w = Math.Max(0, x2 - x1);
            float h = Math.Max(0, y2 - y1);
            float inter = w * h;
            float areaA = Math.Max(0, a.Width) * Math.Max(0, a.Height);
            float areaB = Math.Max(0, b.Width) * Math.Max(0, b.Height);
            float union = areaA + areaB - inter;
            // Prevents division by zero when both boxes have zero area.
            if (union <= 0) return 0f;
            return inter / union;
        }

        private void DrawOnPanel(Panel panel, List<DetectionResult> detections)
        {
            try
            {
                // Panel dispose edilmişse atla
                if (panel.IsDisposed || !panel.IsHandleCreated)
                    return;

                // UI thread kontrolü
                if (panel.InvokeRequired)
                {
                    // BeginInvoke does not wait, so the detection loop never blocks on painting.
                    panel.BeginInvoke(new Action(() => DrawOnPanelInternal(panel, detections)));
                }
                else
                {
                    DrawOnPanelInternal(panel, detections);
                }
            }
            catch { }
        }

        private void DrawOnPanelInternal(Panel panel, List<DetectionResult> detections)
        {
            if (panel.IsDisposed || panel.Width <= 0 || panel.Height <= 0) return;

            try
            {
                // Drawing goes straight through CreateGraphics, so the boxes are not kept. The
                // next repaint of the panel erases them.
                using var g = panel.CreateGraphics();
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                foreach (var d in detections)
                {
                    var rect = new RectangleF(d.X1, d.Y1, d.X2 - d.X1, d.Y2 - d.Y1);

                    // Takip rengini al ve çerçeveyi o renkte çiz
                    using var pen = new Pen(GetColorForTrack(d.TrackingId), 2f);
                    g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                    // Takip ID'si varsa etikete ekle
                    string labelText = (d.TrackingId > 0 ? $"ID:{d.TrackingId} " : "") + d.Label;

                    // Sarı küçük yazılar (etiket gösterimi)
                    using var font = new Font("Arial", 9, System.Drawing.FontStyle.Bold);
                    using var brush = new SolidBrush(System.Drawing.Color.Yellow);
                    // The label is placed 14 pixels above the top-left corner of the box.
                    g.DrawString(labelText, font, brush, rect.X + 2, rect.Y - 14);
                }
            }
            catch { }
        }

        private System.Drawing.Color GetColorForTrack(int trackId)
        {
            // IDs of 0 or below are treated as untracked and drawn in lime.
            if (trackId <= 0) return System.Drawing.Color.Lime;
            var palette = new[]
            {
                System.Drawing.Color.Red,
                System.Drawing.Color.Lime,
                System.Drawing.Color.Blue,
                System.Drawing.Color.Yellow,
                System.Drawing.Color.Magenta,
                System.Drawing.Color.Cyan,
                System.Drawing.Color.Orange,
                System.Drawing.Color.Purple
            };
            // Colors repeat every 8 IDs. ID 1 is Lime, ID 8 is Red, and ID 9 is Lime again.
            int idx = trackId % palette.Length;
            return palette[idx];
        }
        #endregion

        #region Disposal
        public void Dispose()
        {
            // Cancels the loops and frees the cached motion frames through StopAll.
            StopAll();
        }
        #endregion
    }

    // Her kanal kendi ChannelTrack objelerine sahip
    internal class ChannelTrack
    {
        /// <summary>
        /// The class is mutable so AssignTracks can update Box and MissingFrames in place inside
        /// the dictionary.
        /// </summary>
        public int TrackId { get; set; }
        public RectangleF Box { get; set; }
        public int MissingFrames { get; set; }
        public string Label { get; set; }
    }

    /// <summary>Global object tracking across channels</summary>
    public class GlobalTrackedObject
    {
        /// <summary>
        /// GlobalId comes from the detector's shared counter. CameraHistory can list the same
        /// channel more than once if the object returns to it.
        /// </summary>
        public int GlobalId { get; set; }
        public string Label { get; set; }
        public int FirstSeenChannel { get; set; }
        public int LastSeenChannel { get; set; }
        public DateTime FirstSeenTime { get; set; }
        public DateTime LastSeenTime { get; set; }
        public List<int> CameraHistory { get; set; }
    }
}
