/*
 * Stores a user whose password is hashed through SecureJsonHelper, then checks verification for
 * both hashed and plain stored values.
 */
namespace HikvisionDVRViewer.Tests;

public class UsersFileTests
{
    [Fact]
    public void UsersFileKeepsOnlyPasswordHashesAndOldPlainEntriesStillVerify()
    {
        var path = Path.Combine(TestAppData.Folder, "users.json");
        var users = new UserList();
        users.Users.Add(new User { Username = "ayse@ornek.com", Email = "ayse@ornek.com", Password = PasswordHasher.Hash("Parola123") });
        SecureJsonHelper.Save(path, users);

        Assert.DoesNotContain("Parola123", File.ReadAllText(path));
        var stored = SecureJsonHelper.Load<UserList>(path)!.Users[0].Password;
        Assert.True(PasswordHasher.Verify("Parola123", stored));
        Assert.False(PasswordHasher.Verify("Parola124", stored));
        // Hashing the same password again gives a different string, so stored values must be
        // checked with Verify, not compared.
        Assert.NotEqual(stored, PasswordHasher.Hash("Parola123"));

        // Önceki sürümün düz metin kaydı
        Assert.True(PasswordHasher.Verify("eski-sifre", "eski-sifre"));
        Assert.False(PasswordHasher.Verify("baska", "eski-sifre"));
    }
}
