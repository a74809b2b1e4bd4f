/*
 * Plain data classes for alarm schedules and the SignalR messages exchanged with the backend hub,
 * with defaults so string and list properties start non-null.
 */
using System;
using System.Collections.Generic;

namespace HikvisionDVRViewer
{
    // ==================== SIGNALR / ZAMANLAYICI VERİ YAPILARI ====================

    /// <summary>AI alarm zamanlayıcısı (mobil, masaüstü veya dosyadan)</summary>
    public class AlarmScheduleData
    {
        public string StoreName { get; set; } = "";
        public string DvrIp { get; set; } = "";
        public int DvrPort { get; set; }
        public int StoreId { get; set; }
        public bool IsSingleCamera { get; set; }
        /// <summary>
        /// Nullable, so a schedule can carry no camera id at all.
        /// </summary>
        public int? SelectedCameraId { get; set; }
        /// <summary>"HH:mm"</summary>
        public string StartTime { get; set; } = "";
        /// <summary>"HH:mm"</summary>
        public string EndTime { get; set; } = "";
        /// <summary>0 = Pazar ... 6 = Cumartesi (DayOfWeek)</summary>
        public List<int> DaysOfWeek { get; set; } = new List<int>();
        /// <summary>
        /// Starts empty, so an incoming message without this field still gives a usable list.
        /// </summary>
        public List<int> CamerasToDisable { get; set; } = new List<int>();
        public string Source { get; set; } = "";
        /// <summary>
        /// No default; when unset it stays DateTime.MinValue.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>AI alarm başlatma komutu (mobil "Hemen Çalıştır")</summary>
    public class StartAlarmCommandData
    {
        public string StoreName { get; set; } = "";
        public string DvrIp { get; set; } = "";
        public int DvrPort { get; set; }
        public bool IsSingleCamera { get; set; }
        public int? SelectedCameraId { get; set; }
        public List<int> CamerasToDisable { get; set; } = new List<int>();
    }

    /// <summary>AI alarm durdurma komutu (mobil "Durdur")</summary>
    public class StopAlarmCommandData
    {
    }

    /// <summary>
    /// Matches the hub's StartWebRtcStream payload, a camera id plus the requesting mobile's
    /// connection id.
    /// </summary>
    public class WebRtcStreamRequest
    {
        public int CameraId { get; set; }
        public string MobileConnectionId { get; set; } = "";
    }

    /// <summary>
    /// Carries only the camera id.
    /// </summary>
    public class WebRtcAnswerData
    {
        public int CameraId { get; set; }
    }

    /// <summary>
    /// Declares no properties, so it carries no fields.
    /// </summary>
    public class WebRtcIceCandidateData
    {
    }

    public class WebRtcStopRequest
    {
        public int CameraId { get; set; }
    }

    /// <summary>RTSP proxy başlatma / durdurma isteği</summary>
    public class RtspProxyRequest
    {
        /// <summary>
        /// Same shape as the hub's StartRtspProxy and StopRtspProxy payloads.
        /// </summary>
        public int CameraId { get; set; }
        public string MobileConnectionId { get; set; } = "";
    }

    /// <summary>Mobilden gelen RTSP verisi (çözülmüş)</summary>
    public class RtspDataMessage
    {
        public int CameraId { get; set; }
        public string MobileConnectionId { get; set; } = "";
        /// <summary>
        /// Nullable, so a message without data gives null here.
        /// </summary>
        public byte[]? Data { get; set; }
    }

    /// <summary>Mobilden gelen RTSP verisi (Data base64 metin)</summary>
    public class RtspDataMessageRaw
    {
        /// <summary>
        /// Same shape as the hub's RtspDataFromMobile payload, whose data is a text string.
        /// </summary>
        public int CameraId { get; set; }
        public string MobileConnectionId { get; set; } = "";
        public string? Data { get; set; }
    }
}
