using System.Runtime.CompilerServices;

// Testler aynı AppData klasörünü ve statik durumu paylaştığı için sırayla çalışır
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HikvisionDVRViewer.Tests;

internal static class TestAppData
{
    /// <summary>
    /// ApplicationData (Linux'ta XDG_CONFIG_HOME) geçici bir klasöre yönlendirilir; testler
    /// kullanıcının gerçek klasörüne hiç dokunmaz.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "dvrviewer-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Redirect()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
    }
}
