/*
 * Declares constants, marshalled structures, a callback delegate and P/Invoke entry points for the
 * native HCNetSDK.dll, and adds two managed helpers on top of them. The string overload of
 * NET_DVR_SetSDKInitCfg copies a path into a fixed-size unmanaged struct and passes its address to
 * the native export. It frees that buffer once the call returns. The message for code 153 states
 * that this call has to come before NET_DVR_Init. GetErrorMessage turns a numeric SDK error code
 * into a Turkish message for the user, with a generic fallback for any code it does not list.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;


namespace HikvisionDVRViewer
{
    public static partial class HikvisionSDK
    {
        // ========== SABİTLER ==========

        // Oynatma kontrol kodları
        public const uint NET_DVR_PLAYFRAME = 8u;
        /// <summary>
        /// The play control codes run consecutively from NET_DVR_PLAYFRAME. They are plain uints
        /// passed through unchanged, so each value has to match what the native library expects for
        /// that operation.
        /// </summary>
        public const uint NET_DVR_PLAYSTARTAUDIO = 9u;
        public const uint NET_DVR_PLAYSTOPAUDIO = 10u;
        public const uint NET_DVR_PLAYAUDIOVOLUME = 11u;
        public const uint NET_DVR_PLAYSETPOS = 12u;
        public const uint NET_DVR_PLAYGETPOS = 13u;
        public const uint NET_DVR_PLAYGETTIME = 14u;
        public const uint NET_DVR_PLAYGETFRAME = 15u;

        // Dosya arama sonuçları
        public const int NET_DVR_FILE_SUCCESS = 1000;
        /// <summary>
        /// The file-search status codes start at NET_DVR_FILE_SUCCESS and rise by one. Unlike the
        /// play codes above, they are declared as int.
        /// </summary>
        public const int NET_DVR_FILE_NOFIND = 1001;
        public const int NET_DVR_ISFINDING = 1002;
        public const int NET_DVR_NOMOREFILE = 1003;
        public const int NET_DVR_FILE_EXCEPTION = 1004;

        // ========== STRUCT'LAR ==========

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_TIME
        {
            /// <summary>
            /// With sequential layout, the native side reads these six uint fields by position.
            /// Reordering them or changing their type would shift every field after the change.
            /// </summary>
            public uint dwYear;
            public uint dwMonth;
            public uint dwDay;
            public uint dwHour;
            public uint dwMinute;
            public uint dwSecond;

            /// <summary>
            /// Month, day, hour, minute and second are padded to two digits, but the year is not
            /// padded. For example, dwMonth 3 prints as "03", and dwYear 5 prints as "5".
            /// </summary>
            public override string ToString()
            {
                return $"{dwYear}-{dwMonth:D2}-{dwDay:D2} {dwHour:D2}:{dwMinute:D2}:{dwSecond:D2}";
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_LOCAL_SDK_PATH
        {
            /// <summary>
            /// ByValTStr with SizeConst 256 embeds the path inline as a fixed 256-character buffer.
            /// A longer string is cut to fit, and the last slot is kept for the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string sPath;
            /// <summary>
            /// Set to 1 by the string overload of NET_DVR_SetSDKInitCfg below.
            /// </summary>
            public int bLoad;
        }

        // ========== CALLBACK ==========

        public delegate void RealDataCallBack_V30(
            int lRealHandle,
            uint dwDataType,
            IntPtr pBuffer,
            uint dwBufSize,
            IntPtr pUser);

        // ========== SDK FONKSİYONLARI ==========

        // SDK Path
        public enum NET_SDK_INIT_CFG_TYPE : int
        {
            /// <summary>
            /// This is the only configuration type declared here. Its value is passed to the native
            /// function as-is.
            /// </summary>
            NET_SDK_INIT_CFG_SDK_PATH = 4,
        }

        /// <summary>
        /// The bool return uses default P/Invoke marshalling, which reads a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("HCNetSDK.dll", EntryPoint = "NET_DVR_SetSDKInitCfg")]
        public static extern bool NET_DVR_SetSDKInitCfg(
            NET_SDK_INIT_CFG_TYPE enumType,
            IntPtr lpInBuff);

        /// <summary>
        /// Builds the struct, marshals it into unmanaged memory and calls the raw export with the
        /// SDK-path type. The native result is not returned, so the caller cannot see whether the
        /// call succeeded.
        /// </summary>
        public static void NET_DVR_SetSDKInitCfg(string sdkComPath)
        {
            var cfg = new NET_DVR_LOCAL_SDK_PATH();
            cfg.sPath = sdkComPath;
            cfg.bLoad = 1;

            // Marshal.SizeOf returns the unmanaged size, which includes the inline 256-character
            // buffer.
            int size = Marshal.SizeOf(cfg);
            IntPtr ptr = Marshal.AllocHGlobal(size);

            try
            {
                // fDeleteOld is false because the freshly allocated block holds no earlier
                // marshalled structure that would need releasing.
                Marshal.StructureToPtr(cfg, ptr, false);
                NET_DVR_SetSDKInitCfg(NET_SDK_INIT_CFG_TYPE.NET_SDK_INIT_CFG_SDK_PATH, ptr);
            }
            finally
            {
                // Because this runs in finally, the block is freed even when marshalling or the
                // native call throws. The native side therefore cannot use the pointer after the
                // call returns.
                Marshal.FreeHGlobal(ptr);
            }
        }

        // GERÇEK ZAMANLI İZLEME (V40 - EN GÜNCEL)
        [DllImport("HCNetSDK.dll", EntryPoint = "NET_DVR_RealPlay_V40")]
        public static extern int NET_DVR_RealPlay_V40(
            int lUserID,
            ref NET_DVR_PREVIEWINFO lpPreviewInfo,
            RealDataCallBack_V30 fRealDataCallBack_V30,
            IntPtr pUser);

        // ========== HATA MESAJLARI ==========

        public static string GetErrorMessage(uint errorCode)
        {
            // Codes that have no case, such as 16 or 18 to 22, fall through to the default branch,
            // which still shows the number.
            switch (errorCode)
            {
                case 0:
                    return "✅ İşlem başarılı.";
                case 1:
                    return "❌ [Kod 1] Kullanıcı adı veya şifre hatalı.";
                case 2:
                    return "❌ [Kod 2] Kullanıcı yetkisi yetersiz.";
                case 3:
                    return "❌ [Kod 3] SDK başlatılmamış. NET_DVR_Init() çağrılmamış.";
                case 4:
                    return "❌ [Kod 4] Kanallar meşgul.";
                case 5:
                    return "❌ [Kod 5] Cihaza zaten bağlanılmış.";
                case 6:
                    return "❌ [Kod 6] Maksimum bağlantı sayısına ulaşıldı.";
                case 7:
                    return "❌ [Kod 7] Cihaza bağlanılamıyor — IP adresini veya portu kontrol edin.";
                case 8:
                    return "❌ [Kod 8] Ağ bağlantısı koptu.";
                case 9:
                    return "❌ [Kod 9] Hatalı kullanıcı ID.";
                case 10:
                    return "❌ [Kod 10] Çekirdek (DVR) meşgul.";
                case 11:
                    return "❌ [Kod 11] Bellek hatası.";
                case 12:
                    return "❌ [Kod 12] Parametre hatası.";
                case 13:
                    return "❌ [Kod 13] Fonksiyon desteklenmiyor.";
                case 14:
                    return "❌ [Kod 14] Kayıt dosyası bulunamadı.";
                case 15:
                    return "❌ [Kod 15] Kanala bağlanılamıyor.";
                case 17:
                    return "❌ [Kod 17] Video port yok veya dolu.";
                case 23:
                    return "❌ [Kod 23] Cihaz meşgul.";
                // Codes 1 and 47 both report wrong credentials, with slightly different wording.
                case 47:
                    return "❌ [Kod 47] Kullanıcı adı veya şifre hatalı (INVALID_PASSWORD).";
                case 53:
                    return "❌ [Kod 53] Çok fazla bağlantı girişimi — hesap geçici olarak kilitlendi.";
                // This text ties code 153 to the required call order. NET_DVR_SetSDKInitCfg, with
                // the component folder path, must be called before NET_DVR_Init.
                case 153:
                    return "❌ [Kod 153] NET_DVR_NOENOUGH_BUF — SDK bileşen klasörü (HCNetSDKCom) bulunamadı veya NET_DVR_SetSDKInitCfg() çağrısı NET_DVR_Init()'ten önce yapılmadı. Çözüm: EXE klasöründe 'HCNetSDKCom' klasörünün mevcut olduğunu kontrol edin.";
                case 160:
                    return "❌ [Kod 160] Sunucuya bağlanılamıyor — ağ bağlantısını kontrol edin.";
                case 161:
                    return "❌ [Kod 161] Sunucu reddetti — kimlik bilgilerini kontrol edin.";
                case 162:
                    return "❌ [Kod 162] Bağlantı zaman aşımına uğradı.";
                case 171:
                    return "❌ [Kod 171] IP/Port erişilemiyor — DVR açık ve ağa bağlı mı?";
                case 172:
                    return "❌ [Kod 172] Cihaz yanıt vermiyor.";
                case 400:
                    return "❌ [Kod 400] Yetersiz kanal lisansı.";
                case 401:
                    return "❌ [Kod 401] Ağ zaman aşımı.";
                case 402:
                    return "❌ [Kod 402] Bağlantı reddedildi.";
                default:
                    return $"❌ [Kod {errorCode}] Bilinmeyen hata — Hikvision SDK hata listesine bakın.";
            }
        }
    }
}
