/*
 * Keeps one SignalR hub connection for the desktop side and tags it in the query string with a
 * hashed device id, the machine name and an OS label, all computed once into static fields.
 * ConnectAsync builds a fresh connection, hooks the reconnect and close handlers and maps each hub
 * message to a typed .NET event by round-tripping its payload through JSON, then starts the
 * connection. RegisterDesktopAsync records the store id, and both recovery paths reuse it to
 * register again with freshly loaded DVR settings. The outgoing Send methods send only while
 * Connected and otherwise return without doing anything. DisconnectAsync sets the flags that stop
 * the background retry loop, then stops and disposes the connection.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.SignalR.Client;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace HikvisionDVRViewer
{
    /// <summary>
    /// Cloud backend ile SignalR bağlantısı - RELAY MODE
    /// Desktop kendi LAN'ındaki DVR'a bağlanır, verileri backend üzerinden aktarır.
    /// Mobil backend üzerinden veri alır (peer-to-peer bağlantı yok).
    /// </summary>
    public class SignalRAlarmClient
    {
        /// <summary>
        /// ConnectAsync replaces this on each call, and the background retry loop compares its own
        /// captured connection against it to find out whether it has been superseded.
        /// </summary>
        private HubConnection? _connection;
        private readonly string _hubUrl;
        private bool _isDisposed = false;
        /// <summary>
        /// An empty value means "not registered", and both reconnect paths skip RegisterDesktop
        /// while it stays empty; only a RegisterDesktopAsync call made while connected sets it.
        /// </summary>
        private string _registeredStoreId = "";
        /// <summary>
        /// Only DisconnectAsync clears this; together with _isDisposed it is checked before the
        /// retry loop starts and again on every pass.
        /// </summary>
        private bool _autoReconnectEnabled = true;
        /// <summary>
        /// SetDvrInfo overwrites these two fields; the RegisterDesktop calls in this class take the
        /// IP from DvrSettingsManager.Load instead.
        /// </summary>
        private string _dvrIp = "192.168.5.238";
        private int _dvrRtspPort = 554;

        /// <summary>Benzersiz cihaz ID (donanım bazlı, kalıcı)</summary>
        private static readonly string _deviceId = GenerateDeviceId();
        /// <summary>Bu makinenin adı (Environment.MachineName)</summary>
        private static readonly string _machineName = Environment.MachineName;
        /// <summary>OS versiyonu</summary>
        private static readonly string _osVersion = GetWindowsVersion();
        
        /// <summary>Benzersiz hardware-based device ID üret (MAC + MachineName SHA256)</summary>
        private static string GenerateDeviceId()
        {
            // Takes the up, non-loopback interface that sorts first by name, so the same set of
            // active adapters gives the same choice on every run. Any exception skips to the
            // machine-name fallback below.
            try
            {
                // İlk aktif fiziksel ağ arayüzünün MAC adresini al
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up 
                             && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderBy(n => n.Name)
                    .FirstOrDefault();
                
                // With no matching interface, or an empty physical address, the method falls
                // through to the fallback hash.
                if (networkInterfaces != null)
                {
                    var macAddress = networkInterfaces.GetPhysicalAddress().ToString();
                    if (!string.IsNullOrEmpty(macAddress))
                    {
                        // MAC + MachineName'i SHA256 ile hash'le
                        using var sha256 = SHA256.Create();
                        // The MAC appears as plain hex with no separators, so "001122AABBCC" plus
                        // machine name "PC1" is hashed as "001122AABBCCPC1".
                        var combined = macAddress + Environment.MachineName;
                        var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(combined));
                        // BitConverter turns the bytes into text such as "1A-2B-3C-4D-...";
                        // removing the dashes gives "1A2B3C4D...", and the first 8 characters keep
                        // the first 4 hash bytes, so the id always has 8 hex characters.
                        var hex = BitConverter.ToString(hash).Replace("-", "").Substring(0, 8).ToUpper();
                        return hex;
                    }
                }
            }
            catch { }
            // Fallback: MachineName hash
            using (var fallbackSha = SHA256.Create())
            {
                // This hash uses only the machine name, so two machines that share a name and both
                // land here get the same id.
                var fallbackHash = fallbackSha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName));
                return BitConverter.ToString(fallbackHash).Replace("-", "").Substring(0, 8).ToUpper();
            }
        }

        /// <summary>Windows versiyon bilgisi al</summary>
        private static string GetWindowsVersion()
        {
            // Build numbers decide the label: 19045 gives "Windows 10" and 22631 gives "Windows
            // 11". A build below 10240 or text that does not parse falls through to ProductName.
            // Any registry exception jumps to the final return.
            try
            {
                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (key != null)
                {
                    // Build numarasından versiyon tespit et
                    var buildStr = key.GetValue("CurrentBuildNumber")?.ToString();
                    if (buildStr != null && int.TryParse(buildStr, out var build))
                    {
                        if (build >= 22000) return "Windows 11";
                        if (build >= 10240) return "Windows 10";
                    }
                    var productName = key.GetValue("ProductName")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(productName)) return productName;
                }
            }
            catch { }
            // Last resort, formatted as major.minor from Environment.OSVersion, for example
            // "Windows 10.0".
            return $"Windows {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}";
        }
        
        // ===== EVENT'LER =====
        /// <summary>Zamanlayıcı geldiğinde tetiklenir (Flutter'dan oluşturuldu)</summary>
        public event EventHandler<AlarmScheduleData>? OnScheduleReceived;
        /// <summary>AI alarm başlatma komutu (Flutter "Hemen Çalıştır")</summary>
        public event EventHandler<StartAlarmCommandData>? OnStartCommandReceived;
        /// <summary>AI alarm durdurma komutu (Flutter "Durdur")</summary>
        public event EventHandler<StopAlarmCommandData>? OnStopCommandReceived;
        /// <summary>Mobil kamera stream isteği</summary>
        public event EventHandler<WebRtcStreamRequest>? OnStreamRequested;
        /// <summary>SDP Answer (eski P2P modu)</summary>
        public event EventHandler<WebRtcAnswerData>? OnAnswerReceived;
        /// <summary>ICE Candidate (eski P2P modu)</summary>
        public event EventHandler<WebRtcIceCandidateData>? OnIceCandidateReceived;
        /// <summary>Stream durdurma isteği</summary>
        public event EventHandler<WebRtcStopRequest>? OnStopStreamRequested;
        /// <summary>RTSP Proxy başlatma isteği</summary>
        public event EventHandler<RtspProxyRequest>? OnRtspProxyStartRequested;
        /// <summary>RTSP Proxy - Mobilden gelen RTSP data</summary>
        public event EventHandler<RtspDataMessage>? OnRtspDataFromMobile;
        /// <summary>RTSP Proxy durdurma isteği</summary>
        public event EventHandler<RtspProxyRequest>? OnRtspProxyStopRequested;
        
        /// <summary>
        /// False before the first ConnectAsync call, because _connection is still null.
        /// </summary>
        public bool IsConnected => _connection?.State == HubConnectionState.Connected;

        /// <summary>
        /// Only stores the URL; no network activity happens until ConnectAsync.
        /// </summary>
        public SignalRAlarmClient(string hubUrl)
        {
            _hubUrl = hubUrl;
        }

        /// <summary>SignalR hub'a bağlan ve event'leri dinle</summary>
        public async Task ConnectAsync()
        {
            // Every failure is logged and then rethrown, so the caller sees startup errors.
            try
            {
                // Önceki bağlantıyı temizle
                if (_connection != null)
                {
                    // Disposing the old connection first also ends any retry loop left from it,
                    // because that loop sees its captured connection no longer matches
                    // _connection.
                    await _connection.DisposeAsync();
                }

                // Automatic reconnect tries at 0, 2, 5 and 10 seconds after a drop. If all four
                // attempts fail, Closed fires and the retry loop below takes over.
                _connection = new HubConnectionBuilder()
                    .WithUrl($"{_hubUrl}?deviceId={Uri.EscapeDataString(_deviceId)}&machineName={Uri.EscapeDataString(_machineName)}&osVersion={Uri.EscapeDataString(_osVersion)}")
                    .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10) })
                    .Build();
                // The retry loop captures this local so it can tell its own connection apart from
                // a newer one created by a later ConnectAsync.
                var connection = _connection;

                _connection.Reconnecting += _ =>
                {
                    Console.WriteLine("⚠️ SignalR yeniden bağlanıyor...");
                    return Task.CompletedTask;
                };

                // Runs after a successful automatic reconnect. The hub treats this as a new
                // connection, so registration is sent again. Settings are reloaded each time, so a
                // changed store name or DVR IP is what gets sent, and errors are only logged.
                _connection.Reconnected += async connectionId =>
                {
                    Console.WriteLine($"✅ SignalR yeniden bağlandı: {connectionId}");
                    // ⚡ KRİTİK: Eğer desktop daha önce kayıtlıysa, tekrar RegisterDesktop çağır
                    // Backend DVR IP'yi tanımasın → proxy bağlantıları başarısız oluyordu
                    if (!string.IsNullOrEmpty(_registeredStoreId))
                    {
                        try
                        {
                            var settings = DvrSettingsManager.Load();
                            var storeName = settings?.StoreName ?? "";
                            var dvrIp = settings?.IpAddress ?? "";
                            await _connection.InvokeAsync("RegisterDesktop", _registeredStoreId, _deviceId, _machineName, _osVersion, storeName, dvrIp);
                            Console.WriteLine($"✅ Desktop yeniden kayıt: Store={_registeredStoreId} | DeviceId={_deviceId}");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"⚠️ Yeniden kayıt hatası: {ex.Message}");
                        }
                    }
                };

                // DisconnectAsync sets its flags before calling StopAsync, so the Closed event
                // that its own stop raises does not start this retry loop.
                _connection.Closed += async (error) =>
                {
                    Console.WriteLine($"❌ SignalR bağlantısı kapandı: {error?.Message}");
                    
                    // ⚡ Sunucu tamamen düştüğünde (internet kesintisi, sunucu restart vb.)
                    // WithAutomaticReconnect artık otomatik denemeleri bıraktığı için
                    // biz arka planda sunucunun tekrar açılmasını bekleyip bağlanmayı deneyeceğiz.
                    if (!_isDisposed && _autoReconnectEnabled)
                    {
                        // The loop runs on a background task so the Closed handler returns at
                        // once; it keeps retrying every 5 seconds with no upper limit until a
                        // start succeeds, DisconnectAsync clears _autoReconnectEnabled or sets
                        // _isDisposed, or ConnectAsync replaces this connection.
                        _ = Task.Run(async () =>
                        {
                            // Both flags are checked again on every pass, so DisconnectAsync can
                            // end the loop between attempts.
                            while (!_isDisposed && _autoReconnectEnabled)
                            {
                                try
                                {
                                    // The delay comes before the attempt, so the first retry
                                    // happens 5 seconds after the close.
                                    await Task.Delay(TimeSpan.FromSeconds(5));
                                    // ConnectAsync yeni bir bağlantı kurduysa bu eski bağlantının döngüsü biter
                                    if (connection != _connection) break;
                                    
                                    Console.WriteLine("🔄 Sunucuya yeniden bağlanılıyor...");
                                    // Restarts the same connection object, so every handler
                                    // registered in ConnectAsync stays attached.
                                    await _connection.StartAsync();
                                    
                                    Console.WriteLine("✅ Sunucuya yeniden bağlanıldı!");

                                    // Başarıyla bağlandıktan sonra Desktop'u kaydet
                                    if (!string.IsNullOrEmpty(_registeredStoreId))
                                    {
                                        try
                                        {
                                            var settings = DvrSettingsManager.Load();
                                            var storeName = settings?.StoreName ?? "";
                                            var dvrIp = settings?.IpAddress ?? "";
                                            await _connection.InvokeAsync("RegisterDesktop", _registeredStoreId, _deviceId, _machineName, _osVersion, storeName, dvrIp);
                                            Console.WriteLine($"✅ Desktop yeniden kayıt: Store={_registeredStoreId} | DeviceId={_deviceId}");
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine($"⚠️ Yeniden kayıt hatası: {ex.Message}");
                                        }
                                    }
                                    // The loop exits once StartAsync succeeds, even if the
                                    // re-registration above failed.
                                    break; // Bağlantı başarılı, döngüden çık
                                }
                                catch
                                {
                                    // Any failure is swallowed and the next pass waits 5 seconds
                                    // again; there is no limit on attempts.
                                    Console.WriteLine("⚠️ Bağlantı başarısız, 5 saniye sonra tekrar denenecek...");
                                }
                            }
                        });
                    }
                };

                // ===== ZAMANLAYıCı OLUŞTURULDU (Flutter → Desktop) =====
                _connection.On<string>("CreateAlarmSchedule", (json) =>
                {
                    // Both CreateAlarmSchedule and ReceiveSchedule raise OnScheduleReceived with
                    // the same type. This one also logs the raw JSON.
                    try
                    {
                        Console.WriteLine("╔═══════════════════════════════════════════════════════╗");
                        Console.WriteLine("  📅 YENİ ZAMANLAICI OLUŞTURULDU (Flutter → Desktop)");
                        Console.WriteLine("╠═══════════════════════════════════════════════════════╣");
                        Console.WriteLine($"  📥 JSON: {json}");
                        Console.WriteLine("╚═══════════════════════════════════════════════════════╝");

                        // Case-insensitive matching lets camelCase keys from the hub fill
                        // PascalCase properties. A payload of JSON null deserializes to null and
                        // raises nothing.
                        var scheduleData = JsonSerializer.Deserialize<AlarmScheduleData>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (scheduleData != null)
                        {
                            OnScheduleReceived?.Invoke(this, scheduleData);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ Zamanlayıcı parse hatası: {ex.Message}");
                    }
                });

                // ===== ZAMANLAYıCı GELDİ =====
                _connection.On<string>("ReceiveSchedule", (json) =>
                {
                    try
                    {
                        // Same parsing as CreateAlarmSchedule, without logging the payload.
                        var scheduleData = JsonSerializer.Deserialize<AlarmScheduleData>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (scheduleData != null)
                        {
                            OnScheduleReceived?.Invoke(this, scheduleData);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ Zamanlayıcı parse hatası (ReceiveSchedule): {ex.Message}");
                    }
                });

                // ===== AI ALARM BAŞLAT KOMUTU (Flutter "Hemen Çalıştır") =====
                _connection.On<string>("StartAiAlarmNow", (json) =>
                {
                    try
                    {
                        Console.WriteLine("▶️ AI ALARM BAŞLATMA KOMUTU ALINDI");
                        // Parse errors are logged and swallowed, so a bad command never reaches
                        // OnStartCommandReceived.
                        var startData = JsonSerializer.Deserialize<StartAlarmCommandData>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (startData != null)
                        {
                            OnStartCommandReceived?.Invoke(this, startData);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ Başlatma komutu parse hatası: {ex.Message}");
                    }
                });

                // ===== AI ALARM DURDUR KOMUTU (Flutter "Durdur") =====
                _connection.On<string>("StopAiAlarmNow", (json) =>
                {
                    try
                    {
                        Console.WriteLine("⏹️ AI ALARM DURDURMA KOMUTU ALINDI");
                        // Same pattern as the start command; an undeserializable payload is only
                        // logged.
                        var stopData = JsonSerializer.Deserialize<StopAlarmCommandData>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (stopData != null)
                        {
                            OnStopCommandReceived?.Invoke(this, stopData);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ Durdurma komutu parse hatası: {ex.Message}");
                    }
                });

                // ===== WEBRTC STREAM İSTEĞİ =====
                _connection.On<object>("StartWebRtcStream", (data) =>
                {
                    try
                    {
                        // The argument arrives as an untyped object. Serializing it back to JSON
                        // and deserializing it into the target type converts it into a typed
                        // request.
                        var json = JsonSerializer.Serialize(data);
                        var request = JsonSerializer.Deserialize<WebRtcStreamRequest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (request != null)
                        {
                            Console.WriteLine($"🎬 Stream isteği: Camera={request.CameraId}, Mobile={request.MobileConnectionId}");
                            // One message raises two events: the full request here and, next, only
                            // the camera id on OnStreamStartRequested.
                            OnStreamRequested?.Invoke(this, request);
                            // Cloud streaming tetikle
                            OnStreamStartRequested?.Invoke(this, request.CameraId);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ StartWebRtcStream parse hatası: {ex.Message}");
                    }
                });

                // ===== SDP ANSWER ALINDI (eski P2P modu) =====
                _connection.On<object>("ReceiveAnswer", (data) =>
                {
                    try
                    {
                        var json = JsonSerializer.Serialize(data);
                        // Parsed the same way as the stream request; a null result raises nothing.
                        var answer = JsonSerializer.Deserialize<WebRtcAnswerData>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (answer != null)
                        {
                            Console.WriteLine($"📥 SDP Answer alındı: Camera={answer.CameraId}");
                            OnAnswerReceived?.Invoke(this, answer);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ ReceiveAnswer parse hatası: {ex.Message}");
                    }
                });

                // ===== ICE CANDIDATE ALINDI (eski P2P modu) =====
                _connection.On<object>("ReceiveIceCandidate", (data) =>
                {
                    try
                    {
                        var json = JsonSerializer.Serialize(data);
                        // ICE candidates are passed on without logging, unlike the other handlers.
                        var ice = JsonSerializer.Deserialize<WebRtcIceCandidateData>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (ice != null)
                        {
                            OnIceCandidateReceived?.Invoke(this, ice);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ ReceiveIceCandidate parse hatası: {ex.Message}");
                    }
                });

                // ===== STREAM DURDURMA İSTEĞİ =====
                _connection.On<object>("StopWebRtcStream", (data) =>
                {
                    try
                    {
                        var json = JsonSerializer.Serialize(data);
                        // A payload that deserializes to null is dropped without a log line.
                        var request = JsonSerializer.Deserialize<WebRtcStopRequest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (request != null)
                        {
                            Console.WriteLine($"🛑 Stream durdurma: Camera={request.CameraId}");
                            OnStopStreamRequested?.Invoke(this, request);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ StopWebRtcStream parse hatası: {ex.Message}");
                    }
                });

                // ===== RTSP PROXY - Mobil tarafından başlatıldı =====
                _connection.On<object>("StartRtspProxy", (data) =>
                {
                    try
                    {
                        var json = JsonSerializer.Serialize(data);
                        // A start request goes to subscribers as is; this class keeps no proxy
                        // state of its own.
                        var request = JsonSerializer.Deserialize<RtspProxyRequest>(json,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (request != null)
                        {
                            Console.WriteLine($"🔌 RTSP Proxy başlatma: Camera={request.CameraId}, Mobile={request.MobileConnectionId}");
                            OnRtspProxyStartRequested?.Invoke(this, request);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ StartRtspProxy parse: {ex.Message}");
                    }
                });

                // ===== RTSP PROXY - Mobilden RTSP data geldi =====
                _connection.On<object>("RtspDataFromMobile", (data) =>
                {
                    try
                    {
                        var json = JsonSerializer.Serialize(data);
                        var rawMsg = JsonSerializer.Deserialize<RtspDataMessageRaw>(json,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        // Payload bytes travel as base64 text. A message without Data is dropped
                        // silently, and invalid base64 throws FormatException, which is caught and
                        // logged. For example, "AAEC" decodes to the three bytes 0, 1, 2.
                        if (rawMsg?.Data != null)
                        {
                            var rawBytes = Convert.FromBase64String(rawMsg.Data);
                            var msg = new RtspDataMessage
                            {
                                CameraId = rawMsg.CameraId,
                                MobileConnectionId = rawMsg.MobileConnectionId,
                                Data = rawBytes
                            };
                            OnRtspDataFromMobile?.Invoke(this, msg);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ RtspDataFromMobile parse: {ex.Message}");
                    }
                });

                // ===== RTSP PROXY - Mobil bağlantısı kapanınca Graceful Shutdown =====
                _connection.On<object>("StopRtspProxy", (data) =>
                {
                    try
                    {
                        var json = JsonSerializer.Serialize(data);
                        // Uses the same request type as StartRtspProxy, so subscribers can match
                        // it by camera and mobile id.
                        var request = JsonSerializer.Deserialize<RtspProxyRequest>(json,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (request != null)
                        {
                            Console.WriteLine($"🛑 RTSP Proxy durdurma: Camera={request.CameraId}");
                            OnRtspProxyStopRequested?.Invoke(this, request);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ StopRtspProxy parse: {ex.Message}");
                    }
                });

                // ===== MOBİL BAĞLANTISI KESİLDİ → TÜM PROXY'LERDEN DISCONNECT =====
                // Sunucu mobil disconnect'i algıladığında Desktop'ı MobileDisconnected ile bilgilendirir.
                _connection.On<object>("MobileDisconnected", (data) =>
                {
                    try
                    {
                        var json = JsonSerializer.Serialize(data);
                        using var doc = JsonDocument.Parse(json);
                        // GetProperty is case-sensitive and throws if "mobileConnectionId" is
                        // missing; that exception is caught and logged. A null or empty id skips
                        // the event.
                        var mobileId = doc.RootElement.GetProperty("mobileConnectionId").GetString() ?? "";
                        if (!string.IsNullOrEmpty(mobileId))
                        {
                            Console.WriteLine($"📴 Mobil bağlantısı kesildi → tüm proxy'ler durduruluyor: {mobileId}");
                            OnMobileDisconnected?.Invoke(this, mobileId);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"❌ MobileDisconnected parse: {ex.Message}");
                    }
                });

                Console.WriteLine($"🔵 SignalR bağlanılıyor...");
                // Started only after every handler is registered, so no hub message can arrive
                // before its handler exists.
                await _connection.StartAsync();
                Console.WriteLine($"✅ SignalR başlatıldı ve bağlandı: {_hubUrl}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ SignalR bağlantı hatası: {ex.Message}");
                // Rethrowing lets the caller decide whether to retry; the automatic reconnect and
                // retry loop cover only connections that had started.
                throw;
            }
        }

        /// <summary>Store'a kaydol - Desktop mağazaya aittir (fiziksel cihaz adı dahil)</summary>
        public async Task RegisterDesktopAsync(string storeId)
        {
            // When not connected, this returns without sending and without recording the store id,
            // so later reconnects will not register either. Store name and DVR IP fall back to
            // empty strings when the settings load returns null.
            if (_connection?.State == HubConnectionState.Connected)
            {
                _registeredStoreId = storeId;
                
                // Hub'a store bilgisi gönder
                var settings = DvrSettingsManager.Load();
                var storeName = settings?.StoreName ?? "";
                var dvrIp = settings?.IpAddress ?? "";
                await _connection.InvokeAsync("RegisterDesktop", storeId, _deviceId, _machineName, _osVersion, storeName, dvrIp);
                Console.WriteLine($"✅ Desktop kaydedildi: Store={storeId} | {_machineName} | {_osVersion} | DeviceId={_deviceId} | Şube={storeName} | IP={dvrIp}");
            }
        }

        /// <summary>DVR hedefi ayarla (RTSP URL oluşturmak için)</summary>
        public void SetDvrInfo(string storeId, string storeName, string dvrIp, int rtspPort = 554)
        {
            // storeId and storeName are accepted but not stored; only the IP and port are kept.
            _dvrIp = dvrIp;
            _dvrRtspPort = rtspPort;
            Console.WriteLine($"🎯 DVR hedefi: {dvrIp}:{rtspPort}");
        }

        /// <summary>WebRTC için TURN sunucu ayarı - SignalR relay modunda ihtiyaç yok</summary>
        public void ConfigureTurn(string turnHost, int turnPort = 3478, string turnUsername = "", string turnPassword = "")
        {
            // Only logs; none of the arguments are used.
            Console.WriteLine("ℹ️ ConfigureTurn: SignalR Relay modunda yok sayıldı");
        }

        /// <summary>Frame gönderimi - SignalR Relay modunda bir şey yapmaz</summary>
        [Obsolete("SignalR Relay modunda gereksiz")]
        public void PushFrame(int cameraId, byte[] h264Data, uint durationMs = 33)
        {
        }

        /// <summary>Mobil'den stream başlatma isteği - Cloud bunu tetikler</summary>
        public event EventHandler<int>? OnStreamStartRequested;
        
        /// <summary>Mobil bir mobile'ın bağlantısı kesildiğinde tetiklenir - Desktop o mobile'a ait tüm proxy'leri durdurur</summary>
        public event EventHandler<string>? OnMobileDisconnected;


        /// <summary>
        /// Does not await, so it returns before the connection is closed. DisconnectAsync catches
        /// and logs its own errors.
        /// </summary>
        public void Dispose()
        {
            // Fire-and-forget dispose - bloklamadan kapat
            _ = DisconnectAsync();
        }

        /// <summary>Hub'a SDP Offer gönder (Artık Relay'de kullanılmıyor ama PeerConnection uyumluluğu için duruyor)</summary>
        public async Task SendOfferAsync(string mobileConnectionId, string sdpOffer, int cameraId)
        {
            // Silently skipped when not connected. An InvokeAsync failure propagates to the caller
            // here, unlike in SendRtspDataToMobileAsync.
            if (_connection?.State == HubConnectionState.Connected)
            {
                 await _connection.InvokeAsync("SendOffer", mobileConnectionId, sdpOffer, cameraId);
            }
        }

        /// <summary>Hub'a ICE Candidate gönder (Artık Relay'de kullanılmıyor ama PeerConnection uyumluluğu için duruyor)</summary>
        public async Task SendIceCandidateAsync(string targetConnectionId, string candidate, string? sdpMid, int sdpMLineIndex, int cameraId)
        {
            // Same guard and error behavior as SendOfferAsync; sdpMid may be null and is passed
            // through.
            if (_connection?.State == HubConnectionState.Connected)
            {
                await _connection.InvokeAsync("SendIceCandidate", targetConnectionId, candidate, sdpMid, sdpMLineIndex, cameraId);
            }
        }

        // ===== RTSP PROXY - Sunucu Tabanlı (Port Forwarding) =====
        
        /// <summary>RTSP verisini hub üzerinden mobile gönder</summary>
        public async Task SendRtspDataToMobileAsync(string mobileConnectionId, int cameraId, byte[] data)
        {
            // Data is dropped when not connected. Base64 grows the size by about a third, so a
            // 1500-byte chunk goes out as 2000 characters. Invoke errors are logged, not thrown.
            if (_connection?.State == HubConnectionState.Connected)
            {
                try
                {
                    var base64Data = Convert.ToBase64String(data);
                    await _connection.InvokeAsync("RtspDataToMobile", mobileConnectionId, cameraId, base64Data);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ RtspDataToMobile hatası: {ex.Message}");
                }
            }
        }

        public async Task DisconnectAsync()
        {
            // Runs at most once. After it, _isDisposed stays true, so a later ConnectAsync still
            // connects, but the retry loop can never start again and this method will not act a
            // second time.
            if (_connection != null && !_isDisposed)
            {
                try
                {
                    // The flags are set before stopping, so the Closed handler raised by StopAsync
                    // sees them and starts no retry loop.
                    _autoReconnectEnabled = false;
                    _isDisposed = true;
                    // If stopping or disposing throws, the error is logged and the flags stay set.
                    await _connection.StopAsync();
                    await _connection.DisposeAsync();
                    Console.WriteLine("🔌 SignalR bağlantısı kapatıldı");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ SignalR kapatma hatası: {ex.Message}");
                }
            }
        }
    }
}
