namespace HikvisionDVRViewer
{
    // Mobil canlı izleme sayacı: WebRtcStreamManager kullanır (Windows Forms gerektirmez)
    public partial class MultiCameraYoloDetector
    {
        public static int ActiveMobileStreams => _mobileStreamCount;
        // Mjpeg stream sayacı (aktif mobil canlı izleme)
        private static int _mobileStreamCount = 0;
        private static readonly object _streamCountLock = new object();
        public static void IncrementMobileStreams()
        {
            lock (_streamCountLock) { _mobileStreamCount++; }
        }
        public static void DecrementMobileStreams()
        {
            lock (_streamCountLock) { if (_mobileStreamCount > 0) _mobileStreamCount--; }
        }
    }
}
