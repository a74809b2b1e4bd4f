/*
 * Gives the Dahua network SDK the same public surface as the Hikvision manager: connect,
 * per-channel live view, one time-based playback stream, playback controls and record search.
 * Handles are 64-bit values with 0 meaning none, so the login ID, the playback handle and the
 * failure checks all treat 0 as empty. The constructor initialises the SDK and registers the
 * disconnect and reconnect callbacks. Starting a live view stops playback, and starting playback
 * stops all live views. Cleanup logs out and then releases the SDK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace HikvisionDVRViewer
{
    /// <summary>
    /// Dahua SDK için Manager
    /// </summary>
    public class DahuaDVRManager
    {
        /// <summary>
        /// Login handle; 0 means not logged in, which IsConnected and Disconnect rely on.
        /// </summary>
        private long _loginID;
        /// <summary>
        /// The single playback handle, 0 when none. StopPlayback resets it.
        /// </summary>
        private long _playbackHandle;
        private bool _isInitialized;
        /// <summary>
        /// The callback delegates are kept in fields so they stay reachable while the native
        /// library may call them. A delegate held only by a local could be garbage-collected while
        /// its pointer is still registered.
        /// </summary>
        private DahuaSDK.fDisConnect? _disconnectCallback;
        private DahuaSDK.fHaveReConnect? _reconnectCallback;

        public bool IsConnected => _loginID != 0;
        public int ChannelCount { get; private set; }
        public bool IsPlaybackActive => _playbackHandle != 0;

        private readonly Dictionary<int, long> _livePlayHandles = new();
        private DateTime _playbackStartTime;

        /// <summary>
        /// Construction throws if the native SDK cannot be initialised.
        /// </summary>
        public DahuaDVRManager()
        {
            InitializeSDK();
        }

        private void InitializeSDK()
        {
            // Skips all setup once the SDK is initialised, until Cleanup clears the flag.
            if (_isInitialized) return;

            try
            {
                _disconnectCallback = OnDeviceDisconnected;
                _reconnectCallback = OnDeviceReconnected;

                // Init receives the disconnect callback. On failure, an exception is thrown before
                // the connect timing and auto-reconnect are configured.
                _isInitialized = DahuaSDK.CLIENT_Init(_disconnectCallback, 0);

                if (!_isInitialized)
                    throw new Exception("Dahua SDK başlatılamadı!");

                // Going by the parameter names, 5000 is the connection wait time and 3 the number
                // of attempts.
                DahuaSDK.CLIENT_SetConnectTime(5000, 3);
                DahuaSDK.CLIENT_SetAutoReconnect(_reconnectCallback, 0);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void OnDeviceDisconnected(long lLoginID, IntPtr pchDVRIP, int nDVRPort, long dwUser)
        {
            // Bağlantı koptu
        }

        private void OnDeviceReconnected(long lLoginID, IntPtr pchDVRIP, int nDVRPort, long dwUser)
        {
            // Yeniden bağlandı
        }

        /// <summary>
        /// Returns (true, success text) or (false, message) and never throws. Any existing session
        /// is closed first.
        /// </summary>
        public Tuple<bool, string> Connect(string ip, int port, string username, string password)
        {
            if (IsConnected)
                Disconnect();

            // Initialises the SDK again after Cleanup has cleared the flag.
            if (!_isInitialized)
                InitializeSDK();

            try
            {
                DahuaSDK.NET_DEVICEINFO_Ex deviceInfo = new();
                int error = 0;

                // Logs in with the TCP capability and no extra parameter. A zero ID means failure,
                // and the message is built from CLIENT_GetLastError, not from the error
                // out-parameter.
                _loginID = DahuaSDK.CLIENT_LoginEx2(
                    ip,
                    port,
                    username,
                    password,
                    DahuaSDK.EM_LOGIN_SPEC_CAP_TCP,
                    IntPtr.Zero,
                    ref deviceInfo,
                    ref error);

                if (_loginID == 0)
                {
                    string errorMsg = DahuaSDK.GetErrorMessage(DahuaSDK.CLIENT_GetLastError());
                    return Tuple.Create(false, errorMsg);
                }

                // The channel count is set only on success, so a failed attempt keeps the earlier
                // value.
                ChannelCount = deviceInfo.nChanNum;
                return Tuple.Create(true, "Bağlantı başarılı");
            }
            catch (Exception ex)
            {
                // Exceptions during login, such as marshalling errors, become a failed result with
                // the exception text.
                return Tuple.Create(false, "Bağlantı hatası: " + ex.Message);
            }
        }

        public void Disconnect()
        {
            // Stops all streams opened under this login, logs out, then resets the ID to 0.
            if (!IsConnected) return;

            StopAllLiveViews();
            StopPlayback();

            DahuaSDK.CLIENT_Logout(_loginID);
            _loginID = 0;
        }

        /// <summary>
        /// Canlı görüntüyü başlatır (ana yayın)
        /// </summary>
        public bool StartLiveView(IntPtr windowHandle, int channel)
        {
            // The two-argument overload always requests the main stream.
            return StartLiveView(windowHandle, channel, true);
        }

        /// <summary>
        /// Canlı görüntüyü başlatır
        /// </summary>
        /// <param name="useMainStream">true = ana yayın (daha kaliteli, çözünürlüğü yüksek), false = alt yayın (daha az kaliteli)</param>
        public bool StartLiveView(IntPtr windowHandle, int channel, bool useMainStream)
        {
            if (!IsConnected) return false;

            // A channel that is already live has its old handle closed first, so each channel
            // keeps at most one entry.
            if (_livePlayHandles.ContainsKey(channel))
                StopLiveView(channel);

            // Oynatma açık ise önce kapat
            StopPlayback();

            // The main stream uses the plain real-play type and the sub-stream uses the _1 type.
            int rType = useMainStream ? DahuaSDK.DH_RType_Realplay : DahuaSDK.DH_RType_Realplay_1;

            long handle = DahuaSDK.CLIENT_RealPlayEx(_loginID, channel, windowHandle, rType);

            // A zero handle means failure and leaves the dictionary unchanged.
            if (handle == 0)
            {
                return false;
            }

            _livePlayHandles[channel] = handle;
            return true;
        }

        public void StopLiveView(int channel)
        {
            // Channels with no entry are ignored. The entry is removed after the SDK stop call.
            if (_livePlayHandles.TryGetValue(channel, out long handle))
            {
                DahuaSDK.CLIENT_StopRealPlayEx(handle);
                _livePlayHandles.Remove(channel);
            }
        }

        public void StopAllLiveViews()
        {
            // The keys are copied first because StopLiveView removes entries, and changing a
            // Dictionary during enumeration throws.
            foreach (var channel in _livePlayHandles.Keys.ToList())
            {
                StopLiveView(channel);
            }
            _livePlayHandles.Clear();
        }

        /// <summary>
        /// No separate start command is sent. A non-zero handle from the by-time call counts as
        /// success, and no position, data or user callbacks are registered.
        /// </summary>
        public bool StartPlayback(IntPtr windowHandle, int channel, DateTime startTime, DateTime stopTime)
        {
            if (!IsConnected) return false;

            // Canlı izleme aktifse önce kapat!
            StopAllLiveViews();
            StopPlayback();

            _playbackStartTime = startTime;

            // The copy into the SDK struct drops milliseconds and DateTimeKind; 08:15:42.900
            // becomes 08:15:42.
            var netStartTime = new DahuaSDK.NET_TIME
            {
                dwYear = (uint)startTime.Year,
                dwMonth = (uint)startTime.Month,
                dwDay = (uint)startTime.Day,
                dwHour = (uint)startTime.Hour,
                dwMinute = (uint)startTime.Minute,
                dwSecond = (uint)startTime.Second
            };

            var netStopTime = new DahuaSDK.NET_TIME
            {
                dwYear = (uint)stopTime.Year,
                dwMonth = (uint)stopTime.Month,
                dwDay = (uint)stopTime.Day,
                dwHour = (uint)stopTime.Hour,
                dwMinute = (uint)stopTime.Minute,
                dwSecond = (uint)stopTime.Second
            };

            _playbackHandle = DahuaSDK.CLIENT_PlayBackByTimeEx2(
                _loginID,
                channel,
                ref netStartTime,
                ref netStopTime,
                windowHandle,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero);

            if (_playbackHandle == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the on-screen time of the stream. Only the year is checked, so a month or day of 0
        /// makes the DateTime constructor throw and the result is null; a reading of 2024-03-15
        /// 10:00:00 is returned as that date with unspecified kind.
        /// </summary>
        public DateTime? GetCurrentPlaybackTime()
        {
            if (_playbackHandle == 0) return null;

            try
            {
                DahuaSDK.NET_TIME osdTime = new();
                DahuaSDK.NET_TIME startTime = new();
                DahuaSDK.NET_TIME endTime = new();

                if (DahuaSDK.CLIENT_GetPlayBackOsdTime(_playbackHandle, ref osdTime, ref startTime, ref endTime))
                {
                    // Sanity check
                    if (osdTime.dwYear >= 2000 && osdTime.dwYear <= 2100)
                    {
                        return new DateTime(
                            (int)osdTime.dwYear,
                            (int)osdTime.dwMonth,
                            (int)osdTime.dwDay,
                            (int)osdTime.dwHour,
                            (int)osdTime.dwMinute,
                            (int)osdTime.dwSecond);
                    }
                }
            }
            catch { }

            return null;
        }

        public int? GetPlaybackPosition()
        {
            if (_playbackHandle == 0) return null;
            // The SDK's raw position is cast to int; the only null case is a missing handle.
            return (int)DahuaSDK.CLIENT_GetPlayPos(_playbackHandle);
        }

        public bool SetPlaybackPosition(int position)
        {
            // Positions outside 0–100 return false without calling the SDK.
            if (_playbackHandle == 0 || position < 0 || position > 100) return false;
            return DahuaSDK.CLIENT_SetPlayPos(_playbackHandle, position);
        }

        /// <summary>
        /// Pause and resume share one SDK call and differ only in the flag.
        /// </summary>
        public bool PausePlayback()
        {
            if (_playbackHandle == 0) return false;
            return DahuaSDK.CLIENT_PausePlayBack(_playbackHandle, true);
        }

        public bool ResumePlayback()
        {
            if (_playbackHandle == 0) return false;
            return DahuaSDK.CLIENT_PausePlayBack(_playbackHandle, false);
        }

        /// <summary>
        /// Fast, slow and normal speed are each a single SDK call on the current handle.
        /// </summary>
        public bool FastForward()
        {
            if (_playbackHandle == 0) return false;
            return DahuaSDK.CLIENT_FastPlayBack(_playbackHandle);
        }

        public bool FastRewind()
        {
            if (_playbackHandle == 0) return false;
            return DahuaSDK.CLIENT_SlowPlayBack(_playbackHandle);
        }

        public bool PlayNormalSpeed()
        {
            if (_playbackHandle == 0) return false;
            return DahuaSDK.CLIENT_NormalPlayBack(_playbackHandle);
        }

        public void StopPlayback()
        {
            // Does nothing when no playback is open, so the start and disconnect paths can call it
            // unconditionally.
            if (_playbackHandle != 0)
            {
                DahuaSDK.CLIENT_StopPlayBack(_playbackHandle);
                _playbackHandle = 0;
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
                var netStartTime = new DahuaSDK.NET_TIME
                {
                    dwYear = (uint)startTime.Year,
                    dwMonth = (uint)startTime.Month,
                    dwDay = (uint)startTime.Day,
                    dwHour = (uint)startTime.Hour,
                    dwMinute = (uint)startTime.Minute,
                    dwSecond = (uint)startTime.Second
                };

                var netEndTime = new DahuaSDK.NET_TIME
                {
                    dwYear = (uint)endTime.Year,
                    dwMonth = (uint)endTime.Month,
                    dwDay = (uint)endTime.Day,
                    dwHour = (uint)endTime.Hour,
                    dwMinute = (uint)endTime.Minute,
                    dwSecond = (uint)endTime.Second
                };

                // File type 0 and a null card ID ask for all files on the channel within the
                // window.
                long findHandle = DahuaSDK.CLIENT_FindFile(
                    _loginID,
                    channel,
                    0, // All types
                    ref netStartTime,
                    ref netEndTime,
                    null,
                    0);

                if (findHandle == 0)
                {
                    // Kayıt bulunamadı veya hata oluştu - sorun değil
                    return recordList;
                }

                // Tüm sonuçları bul
                int maxTries = 5000;
                // At most 5000 calls are made, and each 10 ms wait for a still-running search uses
                // one of them, so results past the limit are not returned.
                for (int i = 0; i < maxTries; i++)
                {
                    DahuaSDK.NET_RECORDFILE_INFO fileInfo = new();
                    int result = DahuaSDK.CLIENT_FindNextFile(findHandle, ref fileInfo);

                    // Both the success code and the next-result code carry a file entry; NEED_FIND
                    // means the device is still searching.
                    if (result == DahuaSDK.DH_FILE_QUERY_SUCCESS || result == DahuaSDK.DH_FILE_QUERY_NEXT)
                    {
                        try
                        {
                            DateTime startTm = ConvertNetTimeToDateTime(fileInfo.starttime);
                            DateTime endTm = ConvertNetTimeToDateTime(fileInfo.endtime);

                            if (startTm != DateTime.MinValue && endTm != DateTime.MinValue)
                            {
                                // A null marshalled file name is stored as an empty string, and
                                // entries with invalid times are skipped.
                                recordList.Add(new RecordingSegment
                                {
                                    StartTime = startTm,
                                    EndTime = endTm,
                                    FileName = fileInfo.filename ?? "",
                                    FileSize = fileInfo.size
                                });
                            }
                        }
                        catch { }
                    }
                    else if (result == DahuaSDK.DH_FILE_NEED_FIND)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    else
                    {
                        // DH_FILE_QUERY_END or error
                        break;
                    }
                }

                // The search handle is closed only on the normal path; an exception thrown earlier
                // skips this call.
                DahuaSDK.CLIENT_FindClose(findHandle);
            }
            catch (Exception)
            {
            }

            return recordList;
        }

        /// <summary>
        /// Returns DateTime.MinValue instead of throwing. A date such as 2024-04-31 passes the day
        /// check of up to 31, but the constructor throws and the catch returns MinValue.
        /// </summary>
        private DateTime ConvertNetTimeToDateTime(DahuaSDK.NET_TIME netTime)
        {
            try
            {
                if (netTime.dwYear < 2000 || netTime.dwYear > 2100 ||
                    netTime.dwMonth < 1 || netTime.dwMonth > 12 ||
                    netTime.dwDay < 1 || netTime.dwDay > 31 ||
                    netTime.dwHour > 23 || netTime.dwMinute > 59 || netTime.dwSecond > 59)
                {
                    return DateTime.MinValue;
                }

                return new DateTime(
                    (int)netTime.dwYear,
                    (int)netTime.dwMonth,
                    (int)netTime.dwDay,
                    (int)netTime.dwHour,
                    (int)netTime.dwMinute,
                    (int)netTime.dwSecond);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        public void Cleanup()
        {
            // Logs out first, then releases the native library; a later Connect initialises it
            // again.
            Disconnect();

            if (_isInitialized)
            {
                DahuaSDK.CLIENT_Cleanup();
                _isInitialized = false;
            }
        }
    }
}
