/*
 * Declares the HCNetSDK.dll entry points, constants and sequential structs that DVRManager uses
 * for init, login, live view, time-based playback with control codes, and record search. Fixed
 * string and array sizes in the structs set the marshalled layout, so each field is read at the
 * offset these sizes produce.
 */
using System;
using System.Runtime.InteropServices;

namespace HikvisionDVRViewer
{
    /// <summary>
    /// Hikvision SDK P/Invoke tanımlamaları
    /// </summary>
    public static partial class HikvisionSDK
    {
        // Sabit tanımlamalar
        public const int MAX_FILE_NAME_LEN = 100;
        /// <summary>
        /// These length constants are reused as SizeConst values in the structs below, so changing
        /// one changes the struct layout.
        /// </summary>
        public const int NAME_LEN = 32;
        public const int SERIALNO_LEN = 48;
        public const int PASSWD_LEN = 16;

        // Dosya tipleri
        public const int FILE_TYPE_ALL = 0xff;

        // Playback kontrol komutları
        public const int NET_DVR_PLAYSTART = 1;
        /// <summary>
        /// Command codes for NET_DVR_PlayBackControl. The GET_ codes return their result through
        /// its out value, and SET_PLAYPOS takes the position as the input value.
        /// </summary>
        public const int NET_DVR_PLAYSTOP = 2;
        public const int NET_DVR_PLAYPAUSE = 3;
        public const int NET_DVR_PLAYRESTART = 4;
        public const int NET_DVR_PLAYFAST = 5;
        public const int NET_DVR_PLAYSLOW = 6;
        public const int NET_DVR_PLAYNORMAL = 7;
        public const int NET_DVR_GET_PLAYEDTIME = 14;
        public const int NET_DVR_SET_PLAYPOS = 12;
        public const int NET_DVR_GET_PLAYPOS = 13;

        // Canlı izleme komutları
        public const uint NET_DVR_PREVIEW_STOP = 3;

        // Init
        [DllImport("HCNetSDK.dll")]
        public static extern bool NET_DVR_Init();

        [DllImport("HCNetSDK.dll")]
        public static extern bool NET_DVR_Cleanup();

        // Login/Logout
        [DllImport("HCNetSDK.dll", CharSet = CharSet.Ansi)]
        public static extern int NET_DVR_Login_V30(
            string sDVRIP,
            int wDVRPort,
            string sUserName,
            string sPassword,
            ref NET_DVR_DEVICEINFO_V30 lpDeviceInfo);

        [DllImport("HCNetSDK.dll")]
        public static extern bool NET_DVR_Logout(int lUserID);

        /// <summary>
        /// Read straight after a failed init or login to build the error message.
        /// </summary>
        [DllImport("HCNetSDK.dll")]
        public static extern uint NET_DVR_GetLastError();

        // Live View
        [DllImport("HCNetSDK.dll")]
        public static extern int NET_DVR_RealPlay_V40(
            int lUserID,
            ref NET_DVR_PREVIEWINFO lpPreviewInfo,
            IntPtr fRealDataCallBack_V30,
            IntPtr pUser);

        [DllImport("HCNetSDK.dll")]
        public static extern bool NET_DVR_StopRealPlay(int lRealHandle);

        // Playback
        [DllImport("HCNetSDK.dll")]
        public static extern int NET_DVR_PlayBackByTime(
            int lUserID,
            int lChannel,
            ref NET_DVR_TIME lpStartTime,
            ref NET_DVR_TIME lpStopTime,
            IntPtr hWnd);


        /// <summary>
        /// One entry point for every playback command. The input value is used by SET_PLAYPOS and
        /// the output by the GET_ commands; for the other commands the manager passes 0 and
        /// discards the output.
        /// </summary>
        [DllImport("HCNetSDK.dll")]
        public static extern bool NET_DVR_PlayBackControl(
            int lPlayHandle,
            uint dwControlCode,
            uint dwInValue,
            out uint LpOutValue);

        [DllImport("HCNetSDK.dll")]
        public static extern bool NET_DVR_StopPlayBack(int lPlayHandle);

        // Record Query
        [DllImport("HCNetSDK.dll")]
        public static extern int NET_DVR_FindFile_V30(
            int lUserID,
            ref NET_DVR_FILECOND lpFindCond);

        /// <summary>
        /// Called in a loop on one search handle; each call writes one file record to the out
        /// struct and returns a status compared with the finding and success codes.
        /// </summary>
        [DllImport("HCNetSDK.dll")]
        public static extern int NET_DVR_FindNextFile_V30(
            int lFindHandle,
            out NET_DVR_FINDDATA_V30 lpFindData);

        [DllImport("HCNetSDK.dll")]
        public static extern bool NET_DVR_FindClose_V30(int lFindHandle);

        // Structures
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NET_DVR_DEVICEINFO_V30
        {
            /// <summary>
            /// The serial number is a fixed ANSI field of SERIALNO_LEN bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SERIALNO_LEN)]
            public string sSerialNumber;
            public byte byAlarmInPortNum;
            public byte byAlarmOutPortNum;
            public byte byDiskNum;
            public byte byDVRType;
            /// <summary>
            /// Becomes DVRManager.ChannelCount after login.
            /// </summary>
            public byte byChanNum;
            public byte byStartChan;
            public byte byAudioChanNum;
            public byte byIPChanNum;
            public byte byZeroChanNum;
            public byte byMainProto;
            public byte bySubProto;
            public byte bySupport;
            public byte bySupport1;
            public byte bySupport2;
            public ushort wDevType;
            public byte bySupport3;
            public byte byMultiStreamProto;
            public byte byStartDChan;
            public byte byStartDTalkChan;
            public byte byHighDChanNum;
            public byte bySupport4;
            public byte byLanguageType;
            public byte byVoiceInChanNum;
            public byte byStartVoiceInChanNo;
            public byte bySupport5;
            public byte bySupport6;
            public byte byMirrorChanNum;
            public ushort wStartMirrorChanNo;
            public byte bySupport7;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] byRes2;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NET_DVR_PREVIEWINFO
        {
            public int lChannel;
            /// <summary>
            /// StartLiveView sets 0 for the main stream and 1 for the sub-stream.
            /// </summary>
            public uint dwStreamType;
            public uint dwLinkMode;
            /// <summary>
            /// The window that the SDK renders live video into.
            /// </summary>
            public IntPtr hPlayWnd;
            public byte byPreviewMode;
            public byte byProtoType;
            public byte byRes1;
            public byte byVideoCodingType;
            public uint dwDisplayBufNum;
            public byte byNPQMode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 215)]
            public byte[] byRes;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_FILECOND
        {
            public int lChannel;
            /// <summary>
            /// FindRecordFiles sets FILE_TYPE_ALL here.
            /// </summary>
            public uint dwFileType;
            public uint dwIsLocked;
            public uint dwUseCardNo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] sCardNumber;
            /// <summary>
            /// The two times bound the search window and come from the caller's start and end
            /// DateTime values.
            /// </summary>
            public NET_DVR_TIME struStartTime;
            public NET_DVR_TIME struStopTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct NET_DVR_FINDDATA_V30
        {
            /// <summary>
            /// The file name is a fixed ANSI field of MAX_FILE_NAME_LEN bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_FILE_NAME_LEN)]
            public string sFileName;
            /// <summary>
            /// Both times are range-checked on conversion, and a record is kept only when both are
            /// valid.
            /// </summary>
            public NET_DVR_TIME struStartTime;
            public NET_DVR_TIME struStopTime;
            /// <summary>
            /// Copied into RecordingSegment.FileSize.
            /// </summary>
            public uint dwFileSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NAME_LEN)]
            public string sCardNum;
            public byte byLocked;
            public byte byFileType;
            public byte byQuickSearch;
            public byte byRes1;
            public byte byStreamType;
            public byte byRes2;
            public byte byAudioSampleRate;
            public byte byRes;
        }
    }
}
