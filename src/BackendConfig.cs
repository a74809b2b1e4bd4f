using System;

namespace HikvisionDVRViewer
{
    /// <summary>
    /// Bulut sunucusunun adresi: DVR_BACKEND_URL ortam değişkeni, yoksa varsayılan adres.
    /// </summary>
    public static class BackendConfig
    {
        public static readonly string BaseUrl =
            (Environment.GetEnvironmentVariable("DVR_BACKEND_URL") is { Length: > 0 } url ? url : "https://203.0.113.10:7285").TrimEnd('/');
    }
}
