/*
 * Checks that SessionVault saves and loads sessions and prefs correctly, fills defaults, and
 * toggles auto-start.
 */
using System.IO;
using Xunit;

public class SessionVaultTests
{
    public SessionVaultTests()
    {
        TestDirs.New();
    }

    [Fact]
    public void SessionRoundTripsAndAnEmptyTokenSignsOut()
    {
        SessionVault.SaveSession(new SessionData { SessionToken = "tok-1", UserId = "u1", Email = "ann@example.com", TgId = "42" });
        SessionData s = SessionVault.LoadSession();
        Assert.Equal("tok-1", s.SessionToken);
        Assert.Equal("ann@example.com", s.Email);
        Assert.Equal("42", s.TgId);
        // A field never set comes back as an empty string, and the save stamps SavedAtUtc.
        Assert.Equal("", s.TgUsername);
        Assert.False(string.IsNullOrEmpty(s.SavedAtUtc));

        SessionVault.SaveSession(new SessionData { SessionToken = "" });
        // Saving a session with an empty token counts as signing out: loading returns null.
        Assert.Null(SessionVault.LoadSession());
    }

    [Fact]
    public void PrefsRoundTripAndDefaults()
    {
        string file = Path.Combine(SessionVault.StoreDir, "hub_prefs.json");
        // With no prefs file, loading yields the defaults below.
        if (File.Exists(file)) File.Delete(file);
        HubPrefs fresh = SessionVault.LoadPrefs();
        Assert.Equal("", fresh.Lang);
        Assert.True(fresh.MonitorEnabled);
        Assert.True(fresh.CleanOld);
        Assert.Empty(fresh.ManualFolders);

        var p = new HubPrefs { Lang = "zh", MonitorEnabled = false, CleanOld = false };
        p.MonitoredDirs.Add("/t/a");
        p.ManualFolders.Add("/t/b");
        p.SelectedProducts.Add("OC-PANEL");
        SessionVault.SavePrefs(p);
        HubPrefs back = SessionVault.LoadPrefs();
        Assert.Equal("zh", back.Lang);
        Assert.False(back.MonitorEnabled);
        Assert.False(back.CleanOld);
        Assert.Equal(new[] { "/t/a" }, back.MonitoredDirs);
        Assert.Equal(new[] { "/t/b" }, back.ManualFolders);
        Assert.Equal(new[] { "OC-PANEL" }, back.SelectedProducts);

        // A partial file: missing flags default to true, and empty or null folder entries are
        // dropped.
        File.WriteAllText(file, "{\"lang\":\"en\",\"manualFolders\":[\"\",null,\"/t/c\"]}");
        HubPrefs partial = SessionVault.LoadPrefs();
        Assert.True(partial.CleanOld);
        Assert.True(partial.MonitorEnabled);
        Assert.Equal(new[] { "/t/c" }, partial.ManualFolders);
    }

    [Fact]
    public void AutoStartIsSetAndCleared()
    {
        SessionVault.SetAutoStart(true);
        Assert.True(SessionVault.IsAutoStartEnabled());
        SessionVault.SetAutoStart(false);
        Assert.False(SessionVault.IsAutoStartEnabled());
    }
}
