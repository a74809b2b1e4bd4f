/*
 * Saves recorder settings into the redirected app-data folder and reads them back. It also checks
 * that a hand-edited file is refused because its stored hash no longer matches.
 */
namespace HikvisionDVRViewer.Tests;

public class DvrSettingsManagerTests
{
    [Fact]
    public void SavedSettingsLoadBackFromTheAppDataFolder()
    {
        // This guards that the settings path lies under the temporary folder, so saving never
        // writes to the user's real settings.
        Assert.StartsWith(TestAppData.Folder, DvrSettingsManager.DVR_SETTINGS_FILE);
        Assert.True(DvrSettingsManager.Save("10.0.0.5", "8000", "admin", "pw", 7, "Merkez", "Dahua", "X"));

        var loaded = DvrSettingsManager.Load();

        Assert.NotNull(loaded);
        Assert.Equal(("10.0.0.5", "8000", "admin", "pw"), (loaded!.IpAddress, loaded.Port, loaded.Username, loaded.Password));
        Assert.Equal((7, "Merkez", "Dahua"), (loaded.StoreId, loaded.StoreName, loaded.Brand));
        Assert.True(DvrSettingsManager.IsSameAsStored("10.0.0.5", "8000", "admin", "pw"));
    }

    [Fact]
    public void EditedSettingsFileReadsAsNone()
    {
        DvrSettingsManager.Save("10.0.0.5", "8000", "admin", "pw");
        var path = DvrSettingsManager.DVR_SETTINGS_FILE;
        // The IP text changes without its hash being recomputed, which makes LoadWithStatus report
        // HashMismatch and Load return null.
        File.WriteAllText(path, File.ReadAllText(path).Replace("10.0.0.5", "10.0.0.6"));

        Assert.Equal(SecureJsonHelper.LoadStatus.HashMismatch,
            SecureJsonHelper.LoadWithStatus<DvrSettingsManager.DvrSettingsData>(path).Status);
        Assert.Null(DvrSettingsManager.Load());
    }
}
