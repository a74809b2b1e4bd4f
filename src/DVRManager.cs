/*
 * Wraps the Hikvision network SDK for one device session. The constructor starts the native
 * library, and Connect logs in and records the channel count; every later call uses the stored
 * user ID. Live views are tracked per channel in a dictionary, while at most one playback handle
 * is held. Starting a live view stops playback and starting playback stops all live views, so the
 * two never run at the same time. Record search reads results from a polling loop and turns SDK
 * times into DateTime values, using DateTime.MinValue to mark entries it rejects. Cleanup logs out
 * and then releases the SDK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace HikvisionDVRViewer
{
    /// <summary>
    /// Hikvision SDK için High-performance Manager
    /// Sadece kendi SDK'larını kullanır (LibVLC yok, FFmpeg yok)
    /// </summary>
    public class DVRManager
    {
        /// <summary>
        /// Login handle returned by NET_DVR_Login_V30. -1 means not logged in; IsConnected and
        /// every device call depend on that value.
        /// </summary>
        private int _userID = -1;
        /// <summary>
        /// True between a successful NET_DVR_Init and Cleanup, so repeated InitializeSDK calls skip
        /// the native init.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Requested start of the current playback. GetCurrentPlaybackTime adds to it when the
        /// SDK's played time is not an absolute timestamp.
        /// </summary>
        private DateTime _playbackStartTime;

        public bool IsConnected => _userID >= 0;

        /// <summary>
        /// Set from the device info on each successful login. A failed login leaves the previous
        /// value in place.
        /// </summary>
        public int ChannelCount { get; private set; }

        // Live View handles
        private readonly Dictionary<int, int> _livePlayHandles = new();

        // Playback handle
        private int _playbackHandle = -1;
        /// <summary>
        /// Only one playback handle exists at a time and -1 marks none. While it is -1, the control
        /// methods return false, the queries return null and StopPlayback does nothing.
        /// </summary>
        public bool IsPlaybackActive => _playbackHandle >= 0;

        /// <summary>
        /// The SDK is initialised at construction, so creating the manager throws if the native
        /// library cannot start.
        /// </summary>
        public DVRManager()
        {
            InitializeSDK();
        }

        private void InitializeSDK()
        {
            // The component path is set before the initialised check, so it runs again on every
            // Connect. Any exception from it is ignored and init goes ahead.
            try
            {
                // SDK bileşen yolunu ayarla
                string sdkPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HCNetSDKCom");
                HikvisionSDK.NET_DVR_SetSDKInitCfg(sdkPath);
            }
            catch (Exception)
            {
                // SDK path hatası, devam et
            }

            // NET_DVR_Init runs only once until Cleanup clears the flag.
            if (_isInitialized) return;

            _isInitialized = HikvisionSDK.NET_DVR_Init();

            if (!_isInitialized)
            {
                // A failed init is fatal; the thrown message carries the SDK's text for the last
                // error code.
                uint error = HikvisionSDK.NET_DVR_GetLastError();
                throw new Exception($"Hikvision SDK başlatılamadı! {HikvisionSDK.GetErrorMessage(error)}");
            }
        }

        /// <summary>
        /// Returns (true, success text) or (false, SDK error text) instead of throwing on a failed
        /// login. An existing session is closed first, which also stops its live views and
        /// playback.
        /// </summary>
        public Tuple<bool, string> Connect(string ip, int port, string username, string password)
        {
            if (IsConnected)
                Disconnect();

            // SDK'nin initialize edildiğinden emin ol
            InitializeSDK();

            var deviceInfo = new HikvisionSDK.NET_DVR_DEVICEINFO_V30();
            // The SDK fills deviceInfo during login. A negative result leaves _userID negative, so
            // IsConnected stays false.
            _userID = HikvisionSDK.NET_DVR_Login_V30(ip, port, username, password, ref deviceInfo);

            if (_userID < 0)
            {
                string errorMsg = HikvisionSDK.GetErrorMessage(HikvisionSDK.NET_DVR_GetLastError());
                return Tuple.Create(false, errorMsg);
            }

            // byChanNum is a byte, so this count is at most 255.
            ChannelCount = deviceInfo.byChanNum;
            return Tuple.Create(true, "Bağlantı başarılı");
        }

        public void Disconnect()
        {
            // Streams opened under this login are stopped before logging out, and the user ID then
            // goes back to -1.
            if (!IsConnected) return;

            StopAllLiveViews();
            StopPlayback();

            HikvisionSDK.NET_DVR_Logout(_userID);
            _userID = -1;
        }

        /// <summary>
        /// Canlı görüntüyü başlatır (ana yayın - daha kaliteli)
        /// </summary>
        public bool StartLiveView(IntPtr windowHandle, int channel)
        {
            // The two-argument overload always asks for the main stream.
            return StartLiveView(windowHandle, channel, true);
        }

        /// <summary>
        /// Canlı görüntüyü başlatır
        /// </summary>
        /// <param name="useMainStream">true = ana yayın (daha kaliteli), false = alt yayın (daha az kaliteli)</param>
        public bool StartLiveView(IntPtr windowHandle, int channel, bool useMainStream)
        {
            if (!IsConnected) return false;

            // A channel that is already live has its old handle closed first, so each channel
            // keeps at most one entry.
            if (_livePlayHandles.ContainsKey(channel))
                StopLiveView(channel);

            // Oynatma açık ise önce kapat
            StopPlayback();

            // Only channel, stream type, link mode and window are set; the remaining fields keep
            // their default values.
            var previewInfo = new HikvisionSDK.NET_DVR_PREVIEWINFO
            {
                lChannel = channel,
                dwStreamType = useMainStream ? 0u : 1u, // 0 = ana akış, 1 = alt akış
                dwLinkMode = 0, // TCP
                hPlayWnd = windowHandle
            };

            // Both callback arguments are zero, so video goes only to the given window. A negative
            // handle means failure, and nothing is stored.
            int handle = HikvisionSDK.NET_DVR_RealPlay_V40(_userID, ref previewInfo, IntPtr.Zero, IntPtr.Zero);

            if (handle < 0)
            {
                return false;
            }

            _livePlayHandles[channel] = handle;
            return true;
        }

        public void StopLiveView(int channel)
        {
            // Channels with no entry are ignored. The entry is removed after the SDK stop call.
            if (_livePlayHandles.TryGetValue(channel, out int handle))
            {
                HikvisionSDK.NET_DVR_StopRealPlay(handle);
                _livePlayHandles.Remove(channel);
            }
        }

        public void StopAllLiveViews()
        {
            // The keys are copied to a list first because StopLiveView removes entries, and
            // changing a Dictionary while enumerating its keys throws.
            foreach (var channel in _livePlayHandles.Keys.ToList())
            {
                StopLiveView(channel);
            }
            _livePlayHandles.Clear();
        }

        /// <summary>
        /// Plays recorded video for one channel between two local times into the window. Returns
        /// true only when the handle opens and the start command also succeeds.
        /// </summary>
        public bool StartPlayback(IntPtr windowHandle, int channel, DateTime startTime, DateTime stopTime)
        {
            if (!IsConnected) return false;

            // Canlı izleme aktifse önce kapat!
            StopAllLiveViews();
            StopPlayback();

            _playbackStartTime = startTime;

            // Each DateTime is copied field by field into the SDK struct, dropping milliseconds
            // and DateTimeKind; 14:05:30.750 becomes 14:05:30.
            var netStartTime = new HikvisionSDK.NET_DVR_TIME
            {
                dwYear = (uint)startTime.Year,
                dwMonth = (uint)startTime.Month,
                dwDay = (uint)startTime.Day,
                dwHour = (uint)startTime.Hour,
                dwMinute = (uint)startTime.Minute,
                dwSecond = (uint)startTime.Second
            };

            var netStopTime = new HikvisionSDK.NET_DVR_TIME
            {
                dwYear = (uint)stopTime.Year,
                dwMonth = (uint)stopTime.Month,
                dwDay = (uint)stopTime.Day,
                dwHour = (uint)stopTime.Hour,
                dwMinute = (uint)stopTime.Minute,
                dwSecond = (uint)stopTime.Second
            };

            _playbackHandle = HikvisionSDK.NET_DVR_PlayBackByTime(
                _userID,
                channel,
                ref netStartTime,
                ref netStopTime,
                windowHandle);

            // A negative handle is already stored, so IsPlaybackActive stays false.
            if (_playbackHandle < 0)
            {
                return false;
            }

            // Start playback
            if (!HikvisionSDK.NET_DVR_PlayBackControl(
                _playbackHandle,
                HikvisionSDK.NET_DVR_PLAYSTART,
                0,
                out _))
            {
                // If the start command fails, the opened handle is released and reset, so
                // IsPlaybackActive does not report a stream that never started.
                HikvisionSDK.NET_DVR_StopPlayBack(_playbackHandle);
                _playbackHandle = -1;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mevcut oynatma zamanını döndürür (Unix timestamp)
        /// </summary>
        public DateTime? GetCurrentPlaybackTime()
        {
            // Returns null when no playback is open or when the played-time query fails.
            if (_playbackHandle < 0) return null;

            if (HikvisionSDK.NET_DVR_PlayBackControl(
                _playbackHandle,
                HikvisionSDK.NET_DVR_GET_PLAYEDTIME,
                0,
                out uint seconds))
            {
                try
                {
                    // Direkt Unix timestamp olarak dene
                    var epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // AddSeconds cannot overflow here, because a uint adds at most about 136 years
                    // to 1970.
                    var result = epochStart.AddSeconds(seconds);

                    // Geçerli bir tarih ise döndür
                    if (result.Year >= 2020 && result.Year <= 2030)
                    {
                        // The epoch value is UTC, so it is converted to local time to match the
                        // local times passed to StartPlayback.
                        return result.ToLocalTime();
                    }

                    // Alternatif: Kayıt başlangıcından saniye olarak
                    return _playbackStartTime.AddSeconds(seconds);
                }
                catch
                {
                    // Any exception, such as the offset passing DateTime.MaxValue, gives null
                    // instead of propagating.
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Oynatma pozisyonunu yüzde olarak döndürür (0-100)
        /// </summary>
        public int? GetPlaybackPosition()
        {
            // Returns the SDK's position value unchanged. Returns null when no playback is open or
            // the control call fails.
            if (_playbackHandle < 0) return null;

            if (HikvisionSDK.NET_DVR_PlayBackControl(
                _playbackHandle,
                HikvisionSDK.NET_DVR_GET_PLAYPOS,
                0,
                out uint pos))
            {
                return (int)pos;
            }
            return null;
        }

        /// <summary>
        /// Oynatma pozisyonunu ayarlar (0-100)
        /// </summary>
        public bool SetPlaybackPosition(int position)
        {
            // Positions outside 0–100 are rejected before any SDK call; 101 or -1 return false
            // without touching the stream.
            if (_playbackHandle < 0 || position < 0 || position > 100) return false;

            return HikvisionSDK.NET_DVR_PlayBackControl(
                _playbackHandle,
                HikvisionSDK.NET_DVR_SET_PLAYPOS,
                (uint)position,
                out _);
        }

        /// <summary>
        /// This method and the four speed methods below each send one command code on the current
        /// handle and return the SDK's success flag. Each returns false when no playback is open.
        /// </summary>
        public bool PausePlayback()
        {
            if (_playbackHandle < 0) return false;
            return HikvisionSDK.NET_DVR_PlayBackControl(
                _playbackHandle,
                HikvisionSDK.NET_DVR_PLAYPAUSE,
                0,
                out _);
        }

        public bool ResumePlayback()
        {
            if (_playbackHandle < 0) return false;
            return HikvisionSDK.NET_DVR_PlayBackControl(
                _playbackHandle,
                HikvisionSDK.NET_DVR_PLAYRESTART,
                0,
                out _);
        }

        public bool FastForward()
        {
            if (_playbackHandle < 0) return false;
            return HikvisionSDK.NET_DVR_PlayBackControl(
                _playbackHandle,
                HikvisionSDK.NET_DVR_PLAYFAST,
                0,
                out _);
        }

        /// <summary>
        /// Sends the slow-play command code.
        /// </summary>
        public bool FastRewind()
        {
            if (_playbackHandle < 0) return false;
            return HikvisionSDK.NET_DVR_PlayBackControl(
                _playbackHandle,
                HikvisionSDK.NET_DVR_PLAYSLOW,
                0,
                out _);
        }

        public bool PlayNormalSpeed()
        {
            if (_playbackHandle < 0) return false;
            return HikvisionSDK.NET_DVR_PlayBackControl(
                _playbackHandle,
                HikvisionSDK.NET_DVR_PLAYNORMAL,
                0,
                out _);
        }

        public void StopPlayback()
        {
            // Does nothing when no playback is open, so StartLiveView, StartPlayback and
            // Disconnect can call it unconditionally.
            if (_playbackHandle >= 0)
            {
                HikvisionSDK.NET_DVR_StopPlayBack(_playbackHandle);
                _playbackHandle = -1;
            }
        }

        /// <summary>
        /// Lists recordings on one channel within a time window. Returns an empty or partial list
        /// instead of throwing when not connected, when the search cannot open, or on any
        /// exception.
        /// </summary>
        public List<RecordingSegment> FindRecordFiles(int channel, DateTime startTime, DateTime endTime)
        {
            var recordList = new List<RecordingSegment>();
            if (!IsConnected) return recordList;

            try
            {
                var netStartTime = new HikvisionSDK.NET_DVR_TIME
                {
                    dwYear = (uint)startTime.Year,
                    dwMonth = (uint)startTime.Month,
                    dwDay = (uint)startTime.Day,
                    dwHour = (uint)startTime.Hour,
                    dwMinute = (uint)startTime.Minute,
                    dwSecond = (uint)startTime.Second
                };

                var netEndTime = new HikvisionSDK.NET_DVR_TIME
                {
                    dwYear = (uint)endTime.Year,
                    dwMonth = (uint)endTime.Month,
                    dwDay = (uint)endTime.Day,
                    dwHour = (uint)endTime.Hour,
                    dwMinute = (uint)endTime.Minute,
                    dwSecond = (uint)endTime.Second
                };

                // Asks for every file type on the channel within the window.
                var findCond = new HikvisionSDK.NET_DVR_FILECOND
                {
                    lChannel = channel,
                    dwFileType = HikvisionSDK.FILE_TYPE_ALL,
                    dwIsLocked = 0xFF,
                    struStartTime = netStartTime,
                    struStopTime = netEndTime
                };

                int findHandle = HikvisionSDK.NET_DVR_FindFile_V30(_userID, ref findCond);

                if (findHandle < 0)
                {
                    return recordList;
                }

                // Tüm sonuçları bul
                int maxTries = 5000;
                // The loop makes at most 5000 calls, and waiting calls count too. Each
                // still-searching reply sleeps 10 ms, so waiting alone can take about 50 s, and
                // results past the limit are not returned.
                for (int i = 0; i < maxTries; i++)
                {
                    var findData = new HikvisionSDK.NET_DVR_FINDDATA_V30();
                    int result = HikvisionSDK.NET_DVR_FindNextFile_V30(findHandle, out findData);

                    if (result == HikvisionSDK.NET_DVR_ISFINDING)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    else if (result != HikvisionSDK.NET_DVR_FILE_SUCCESS)
                    {
                        // Any result other than still-searching or a found file ends the search.
                        break;
                    }

                    try
                    {
                        DateTime startTm = ConvertSDKTimeToDateTime(findData.struStartTime);
                        DateTime endTm = ConvertSDKTimeToDateTime(findData.struStopTime);

                        // Entries whose times fail conversion are skipped instead of being added
                        // with a placeholder date.
                        if (startTm != DateTime.MinValue && endTm != DateTime.MinValue)
                        {
                            recordList.Add(new RecordingSegment
                            {
                                StartTime = startTm,
                                EndTime = endTm,
                                FileName = findData.sFileName,
                                FileSize = findData.dwFileSize
                            });
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }

                // The search handle is closed only on the normal path; an exception thrown earlier
                // goes straight to the outer catch.
                HikvisionSDK.NET_DVR_FindClose_V30(findHandle);
            }
            catch
            {
            }

            return recordList;
        }

        /// <summary>
        /// Returns DateTime.MinValue as the invalid marker instead of throwing. Years outside
        /// 2000–2100 are rejected. The day check allows 31 in every month, so 2023-02-30 passes it,
        /// but the DateTime constructor then throws and the catch returns MinValue.
        /// </summary>
        private DateTime ConvertSDKTimeToDateTime(HikvisionSDK.NET_DVR_TIME sdkTime)
        {
            try
            {
                if (sdkTime.dwYear < 2000 || sdkTime.dwYear > 2100 ||
                    sdkTime.dwMonth < 1 || sdkTime.dwMonth > 12 ||
                    sdkTime.dwDay < 1 || sdkTime.dwDay > 31 ||
                    sdkTime.dwHour > 23 || sdkTime.dwMinute > 59 || sdkTime.dwSecond > 59)
                {
                    return DateTime.MinValue;
                }

                return new DateTime(
                    (int)sdkTime.dwYear,
                    (int)sdkTime.dwMonth,
                    (int)sdkTime.dwDay,
                    (int)sdkTime.dwHour,
                    (int)sdkTime.dwMinute,
                    (int)sdkTime.dwSecond);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Logs out first, then releases the native library. Because the flag is cleared, a later
        /// Connect initialises the SDK again.
        /// </summary>
        public void Cleanup()
        {
            Disconnect();

            if (_isInitialized)
            {
                HikvisionSDK.NET_DVR_Cleanup();
                _isInitialized = false;
            }
        }
    }
}
