namespace HikvisionDVRViewer
{
    /// <summary>
    /// Kamera döngüleri ile arayüz arasındaki ortak duraklatma bayrağı:
    /// grid yeniden kurulurken (görünüm değişimi) YOLO yakalama ve tespit yapılmaz.
    /// </summary>
    public static class DvrYoloBridge
    {
        private static volatile bool _isGlobalPaused;

        public static bool IsGlobalPaused => _isGlobalPaused;

        public static void SetGlobalPause(bool paused)
        {
            _isGlobalPaused = paused;
        }
    }
}
