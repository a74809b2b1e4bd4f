/*
 * Reports a detection alarm to a backend over HTTP in two steps. The first is a multipart POST
 * carrying the alarm fields and an optional JPEG snapshot. The second is a JSON POST that asks the
 * backend to push a call-style notification. Both requests share one HttpClient created per alarm,
 * and the photo upload always runs first. Only the upload's outcome decides the returned bool.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Imaging;

namespace HikvisionDVRViewer
{
    /// <summary>
    /// Alarm fotoğrafını Backend API'ye gönderir
    /// </summary>
    public class AlarmPhotoSender
    {
        private readonly string _baseUrl;
        private readonly string _apiUrl;
        private readonly string _fcmAlarmUrl;

        /// <summary>
        /// Both endpoint URLs are fixed here by appending constant paths to the base, and the
        /// fields are readonly, so a different base needs a new instance.
        /// </summary>
        public AlarmPhotoSender(string baseUrl = "https://203.0.113.10:7285")
        {
            _baseUrl = baseUrl;
            _apiUrl = baseUrl + "/api/alarm/photo";
            _fcmAlarmUrl = baseUrl + "/api/fcm/send-alarm";
        }

        /// <summary>
        /// Alarm bilgisini ve fotoğrafını Backend'e gönderir
        /// </summary>
        public async Task<bool> SendAlarmAsync(
            int cameraId,
            string cameraName,
            string storeName,
            int storeId,
            DateTime timestamp,
            float confidence,
            Bitmap? photo,
            int channel = 0,
            string dvrIp = "",
            string dvrUser = "",
            string dvrPassword = "")
        {
            try
            {
                // The client lives only for this call, and its 30-second timeout applies to each
                // of the two posts separately.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(30);

                // 1. Önce fotoğrafı gönder
                bool photoSent = await SendPhotoAsync(client, cameraId, cameraName, storeName, storeId,
                    timestamp, confidence, photo, channel, dvrIp, dvrUser, dvrPassword);

                // 2. CallKit alarmi gonder (FCM)
                await SendCallKitAlarmAsync(client, storeName, storeId, cameraId);

                // The notification outcome is ignored, so true means only that the photo post
                // received a success status.
                return photoSent;
            }
            catch (Exception)
            {
                // Both helpers catch their own exceptions, so this branch is reached only by
                // failures outside them, such as setting up the client.
                return false;
            }
        }

        private async Task<bool> SendPhotoAsync(HttpClient client, int cameraId, string cameraName, 
            string storeName, int storeId, DateTime timestamp, float confidence, Bitmap? photo,
            int channel = 0, string dvrIp = "", string dvrUser = "", string dvrPassword = "")
        {
            try
            {
                // A positive channel wins; otherwise the camera id is sent as the channel, e.g.
                // channel 0 with camera 3 sends 3.
                int ch = channel > 0 ? channel : cameraId;
                using var content = new MultipartFormDataContent();

                content.Add(new StringContent(cameraId.ToString()), "CameraId");
                content.Add(new StringContent(cameraName ?? ""), "CameraName");
                content.Add(new StringContent(storeName ?? ""), "StoreName");
                content.Add(new StringContent(storeId.ToString()), "StoreId");
                // The round-trip "o" format keeps full precision and the DateTime kind.
                content.Add(new StringContent(timestamp.ToString("o")), "Timestamp");
                // Two decimals in the current culture, e.g. 0.876 becomes 0.88, or 0,88 under a
                // comma-decimal culture.
                content.Add(new StringContent(confidence.ToString("F2")), "Confidence");
                content.Add(new StringContent(ch.ToString()), "Channel");
                content.Add(new StringContent(dvrIp ?? ""), "DvrIp");
                content.Add(new StringContent(dvrUser ?? ""), "DvrUser");
                content.Add(new StringContent(dvrPassword ?? ""), "DvrPassword");

                // Without a photo the form is still posted, just without a Photo part.
                if (photo != null)
                {
                    using var ms = new MemoryStream();
                    photo.Save(ms, ImageFormat.Jpeg);
                    var byteContent = new ByteArrayContent(ms.ToArray());
                    byteContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
                    // The file name joins the camera id and a 14-digit timestamp, e.g. camera 3
                    // gives 3_ followed by those digits and .jpg.
                    content.Add(byteContent, "Photo", $"{cameraId}_{timestamp:yyyyMMddHHmmss}.jpg");
                }

                var response = await client.PostAsync(_apiUrl, content);
                
                // Any non-success status returns false without throwing, and the response body is
                // read and discarded.
                if (response.IsSuccessStatusCode)
                {
                    await response.Content.ReadAsStringAsync();
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// CallKit alarm bildirimi gonder (FCM)
        /// </summary>
        private async Task SendCallKitAlarmAsync(HttpClient client, string storeName, int storeId, int cameraId)
        {
            try
            {
                // The anonymous members become the JSON keys as written, and a fixed reason text
                // is always sent.
                var alarmData = new
                {
                    storeName = $"📍 {storeName}",
                    reason = "⚠️ İnsan tespit edildi",
                    storeId = storeId,
                    cameraId = cameraId
                };

                var json = JsonSerializer.Serialize(alarmData);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                // The status of this post is not reported back, and any exception is dropped
                // silently below.
                var response = await client.PostAsync(_fcmAlarmUrl, content);
                
                if (response.IsSuccessStatusCode)
                {
                    await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
                // Hata olsa bile sessizce devam et
            }
        }
    }
}
