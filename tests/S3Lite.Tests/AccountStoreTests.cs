using S3Lite.Core.Models;
using S3Lite.Core.Services;

namespace S3Lite.Tests;

public class AccountStoreTests
{
    [Fact]
    public void AccountsAndPreferencesSurviveANewServiceAndTheSecretIsNotStoredInClear()
    {
        var service = new AccountService();
        var secret = "secret-" + Guid.NewGuid().ToString("N");
        var added = service.AddAccount(new S3Account
        {
            Name = "store-test", Endpoint = "http://127.0.0.1:9", AccessKey = "AK", SecretKey = secret, ForcePathStyle = true
        });
        var removed = service.AddAccount(new S3Account { Name = "to-delete", Endpoint = "http://127.0.0.1:9", AccessKey = "AK", SecretKey = "x" });

        var edited = service.GetAccount(added.Id)!;
        edited.Name = "store-test-edited";
        service.UpdateAccount(edited);
        Assert.True(service.DeleteAccount(removed.Id));

        var prefs = service.GetPreferences();
        prefs.Theme = "Dark";
        prefs.MaxConcurrentTransfers = 5;
        service.SavePreferences(prefs);

        var reloaded = new AccountService();
        var account = reloaded.GetAccount(added.Id);
        Assert.NotNull(account);
        Assert.Equal("store-test-edited", account!.Name);
        Assert.Equal(secret, account.SecretKey);
        Assert.Null(reloaded.GetAccount(removed.Id));
        Assert.Equal("Dark", reloaded.GetPreferences().Theme);
        Assert.Equal(5, reloaded.GetPreferences().MaxConcurrentTransfers);

        var stored = File.ReadAllText(Path.Combine(reloaded.ConfigDirectory, "accounts.json"));
        Assert.Contains("store-test-edited", stored);
        Assert.DoesNotContain(secret, stored);

        // A secret another device encrypted (here Windows DPAPI) stays in the file when this one saves.
        var file = Path.Combine(reloaded.ConfigDirectory, "accounts.json");
        var synced = Newtonsoft.Json.Linq.JArray.Parse(stored);
        synced.Single(a => (string?)a["Id"] == added.Id)["SecretKey"] = "DP1:b3RoZXItZGV2aWNl";
        File.WriteAllText(file, synced.ToString());
        var other = new AccountService();
        Assert.True(other.GetAccount(added.Id)!.NeedsResecretKey);
        other.MarkConnected(added.Id);
        Assert.Contains("DP1:b3RoZXItZGV2aWNl", File.ReadAllText(file));
        other.DeleteAccount(added.Id);
    }
}
