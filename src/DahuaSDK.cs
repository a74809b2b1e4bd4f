/*
 * Declares the Dahua dhnetsdk.dll entry points, constants, callback delegates and sequential
 * structs that DahuaDVRManager calls through P/Invoke. It also maps SDK error codes to Turkish
 * user messages. Struct field order and fixed string and array sizes set the marshalled layout, so
 * they decide where each native field is read from.
 */
using System;
using System.Runtime.InteropServices;

namespace HikvisionDVRViewer
{
    /// <summary>
    /// Dahua SDK P/Invoke tanımlamaları
    /// </summary>
    public static class DahuaSDK
    {
        // Sabit tanımlamalar
        public const int DH_RType_Realplay = 0;
        /// <summary>
        /// Stream type values passed as rType to CLIENT_RealPlayEx; the manager uses the first two
        /// for the main stream and the sub-stream.
        /// </summary>
        public const int DH_RType_Realplay_1 = 1;
        public const int DH_RType_Realplay_2 = 2;
        public const int DH_RType_Realplay_3 = 3;

        // DH File Search Condition
        public const int DH_FILE_NEED_FIND = 5;
        /// <summary>
        /// Return codes of CLIENT_FindNextFile. The manager treats SUCCESS and NEXT as carrying a
        /// file, NEED_FIND as wait and retry, and anything else as the end.
        /// </summary>
        public const int DH_FILE_QUERY_SUCCESS = 1;
        public const int DH_FILE_QUERY_NEXT = 2;
        public const int DH_FILE_QUERY_END = 3;

        // Login capabilities
        public const int EM_LOGIN_SPEC_CAP_TCP = 0;

        // Callback delegates
        public delegate void fDisConnect(long lLoginID, IntPtr pchDVRIP, int nDVRPort, long dwUser);
        /// <summary>
        /// Both delegate shapes are passed as native callbacks by CLIENT_Init and
        /// CLIENT_SetAutoReconnect, so any instance must stay referenced while registered.
        /// </summary>
        public delegate void fHaveReConnect(long lLoginID, IntPtr pchDVRIP, int nDVRPort, long dwUser);

        // SDK Initialization
        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_Init(fDisConnect cbDisConnect, long dwUser);

        [DllImport("dhnetsdk.dll")]
        public static extern void CLIENT_Cleanup();

        [DllImport("dhnetsdk.dll")]
        public static extern void CLIENT_SetConnectTime(int nWaitTime, int nTryTimes);

        [DllImport("dhnetsdk.dll")]
        public static extern void CLIENT_SetAutoReconnect(fHaveReConnect cbAutoConnect, long dwUser);

        // DVR Login/Logout
        [DllImport("dhnetsdk.dll", CharSet = CharSet.Ansi)]
        public static extern long CLIENT_LoginEx2(
            string pchDVRIP,
            int wDVRPort,
            string pchUserName,
            string pchPassword,
            int emSpecCap,
            IntPtr pCapParam,
            ref NET_DEVICEINFO_Ex lpDeviceInfo,
            ref int error);

        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_Logout(long lLoginID);

        /// <summary>
        /// Gives the code that GetErrorMessage turns into text after a failed call.
        /// </summary>
        [DllImport("dhnetsdk.dll")]
        public static extern uint CLIENT_GetLastError();

        // Live View
        [DllImport("dhnetsdk.dll")]
        public static extern long CLIENT_RealPlayEx(
            long lLoginID,
            int nChannelID,
            IntPtr hWnd,
            int rType);

        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_StopRealPlayEx(long lRealHandle);

        // Playback
        [DllImport("dhnetsdk.dll")]
        public static extern long CLIENT_PlayBackByTimeEx2(
            long lLoginID,
            int nChannelID,
            ref NET_TIME lpStartTime,
            ref NET_TIME lpStopTime,
            IntPtr hWnd,
            IntPtr cbDownLoadPos,
            IntPtr dwPosUser,
            IntPtr cbDataCallBack,
            IntPtr dwDataUser);

        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_StopPlayBack(long lPlayHandle);

        /// <summary>
        /// With bPause true the handle pauses; with false it resumes.
        /// </summary>
        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_PausePlayBack(long lPlayHandle, bool bPause);

        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_FastPlayBack(long lPlayHandle);

        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_SlowPlayBack(long lPlayHandle);

        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_NormalPlayBack(long lPlayHandle);

        /// <summary>
        /// Fills three times: the displayed time plus the start and end. The manager uses only the
        /// displayed time.
        /// </summary>
        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_GetPlayBackOsdTime(
            long lPlayHandle,
            ref NET_TIME lpOsdTime,
            ref NET_TIME lpStartTime,
            ref NET_TIME lpEndTime);

        /// <summary>
        /// nRelativePos receives the 0–100 value that the manager checks before calling.
        /// </summary>
        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_SetPlayPos(long lPlayHandle, int nRelativePos);

        [DllImport("dhnetsdk.dll")]
        public static extern uint CLIENT_GetPlayPos(long lPlayHandle);

        // Record Query
        [DllImport("dhnetsdk.dll")]
        public static extern long CLIENT_FindFile(
            long lLoginID,
            int nChannelID,
            uint dwFileType,
            ref NET_TIME lpStartTime,
            ref NET_TIME lpEndTime,
            [MarshalAs(UnmanagedType.LPStr)] string pCardid,
            int nParam);

        /// <summary>
        /// Called repeatedly on one search handle; each call fills one file record and returns one
        /// of the DH_FILE codes.
        /// </summary>
        [DllImport("dhnetsdk.dll")]
        public static extern int CLIENT_FindNextFile(
            long lFindHandle,
            ref NET_RECORDFILE_INFO lpFileinfo);

        [DllImport("dhnetsdk.dll")]
        public static extern bool CLIENT_FindClose(long lFindHandle);

        /// <summary>
        /// Hata açıklamasını döndürür
        /// </summary>
        public static string GetErrorMessage(uint errorCode)
        {
            // Codes without a case fall through to a message that includes the numeric code. Codes
            // 1 and 17 both map to the wrong-credentials text.
            return errorCode switch
            {
                0 => "İşlem başarılı.",
                1 => "Kullanıcı adı veya şifre hatalı.",
                2 => "Kullanıcı yetkisi yetersiz.",
                3 => "SDK başlatılmamış.",
                4 => "Bağlantı zaman aşımı.",
                5 => "Cihaza bağlanılamıyor. IP veya portu kontrol edin.",
                6 => "Ağ hatası.",
                7 => "Maksimum bağlantı sayısına ulaşıldı.",
                8 => "Cihaz SDK versiyonu uyumsuz.",
                17 => "Kullanıcı adı veya şifre hatalı.",
                _ => $"Bilinmeyen hata (Kod: {errorCode})"
            };
        }

        // Structures
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NET_DEVICEINFO_Ex
        {
            /// <summary>
            /// A fixed 64-byte ANSI serial field; the marshaller pads or truncates to that size, so
            /// every later field offset depends on it.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string sSerialNumber;
            public int nAlarmInPortNum;
            public int nAlarmOutPortNum;
            public int nDiskNum;
            public int nDVRType;
            /// <summary>
            /// Read by Connect as the channel count.
            /// </summary>
            public int nChanNum;
            public byte byStartChan;
            public byte byLimitLoginTime;
            public byte byLeftLogTimes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
            public byte[] byRes;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NET_RECORDFILE_INFO
        {
            public uint ch;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string filename;
            public uint framenum;
            public uint size;
            /// <summary>
            /// Both times pass through ConvertNetTimeToDateTime, and a record is kept only when
            /// both convert.
            /// </summary>
            public NET_TIME starttime;
            public NET_TIME endtime;
            public uint driveno;
            public uint startcluster;
            public byte nRecordFileType;
            public byte bImportantRecID;
            public byte bHint;
            public byte bRecType;
        }

        /// <summary>
        /// Six 32-bit fields in year-to-second order. There is no slot for milliseconds, which is
        /// why conversions from DateTime drop them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NET_TIME
        {
            public uint dwYear;
            public uint dwMonth;
            public uint dwDay;
            public uint dwHour;
            public uint dwMinute;
            public uint dwSecond;
        }
    }
}
