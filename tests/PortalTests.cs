/*
 * Exercises Core.Install on temporary terminal folders and the email-code sign-in against the
 * backends in the STUB_DIR folder. Strings are compared in English.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Install and sign-in against the stand-in backends (stubs/start); STUB_DIR names its folder and
/// http_proxy points at it.
/// </summary>
public class PortalTests
{
    /// <summary>
    /// Empty when unset, which leaves the mailbox and log paths relative to the working folder.
    /// </summary>
    static readonly string StubDir = Environment.GetEnvironmentVariable("STUB_DIR") ?? "";
    static readonly StrategySpec Panel = Core.Catalog.Single(x => x.IsOrderCanvas);

    public PortalTests()
    {
        Core.Zh = false;
    }

    [Fact]
    public void InstallsPanelIntoMt5AndCleansOldFilesOnlyWhenAsked()
    {
        string data = TestDirs.New();
        string experts = Path.Combine(data, "MQL5/Experts");
        string oldPanel = TestDirs.Write(experts, "OrderCanvas-1.2.ex5", "old");
        string retired = TestDirs.Write(experts, "XS_PriceAction_V12.ex5", "old");
        string keptPanel = TestDirs.Write(experts, "OrderCanvas-Beta.ex5", "mine");
        TestDirs.Write(data, "config/common.ini", "[Common]\r\nLogin=5012345\r\n[Experts]\r\nWebRequestUrl=https://mine.example\r\n");
        Terminal t = Core.FromFolder(data, null);
        bool needsAdmin;

        // Without cleaning, the panel is written at 64 KiB or more, and older files stay.
        Assert.Equal("", Core.Install(t, new[] { Panel }, false, "", null, out needsAdmin));
        Assert.True(new FileInfo(Path.Combine(experts, "OrderCanvas.ex5")).Length >= 65536);
        Assert.True(File.Exists(oldPanel) && File.Exists(retired));
        string ini = Core.ReadTextAutoEncoding(Path.Combine(data, "config/common.ini"));
        // An existing Common section keeps its Login and gains a Services line.
        Assert.Matches("\\[Common\\]\r\nLogin=5012345\r\nServices=4294967295\r\n\\[Experts\\]\r\n", ini);
        // The user's own WebRequestUrl is kept, and Enabled and WebRequest are added after it.
        Assert.Matches("\\[Experts\\]\r\nWebRequestUrl=https://mine.example\r\n\\s*Enabled=1\r\nWebRequest=1\r\n$", ini);

        // With cleaning, the versioned panel and the retired strategy are removed, while the
        // beta-named panel file survives.
        Assert.Equal("", Core.Install(t, new[] { Panel }, true, "", null, out needsAdmin));
        Assert.False(File.Exists(oldPanel) || File.Exists(retired));
        Assert.True(File.Exists(keptPanel));
        Assert.False(needsAdmin);
        Assert.Equal("Up to date", Core.Status(t));
    }

    [Fact]
    public void InstallsPanelIntoMt4WhenNoProductIsChosen()
    {
        string data = TestDirs.New();
        Directory.CreateDirectory(Path.Combine(data, "MQL4"));
        Terminal t = Core.FromFolder(data, null);
        bool needsAdmin;
        // No product list, so the panel-only overload writes the MT4 .ex4 file.
        Assert.Equal("", Core.Install(t, true, out needsAdmin));
        byte[] ex4 = File.ReadAllBytes(Path.Combine(data, "MQL4/Experts/OrderCanvas.ex4"));
        Assert.True(ex4.Length >= 65536);
        Assert.Equal("Up to date", Core.Status(t));
    }

    [Fact]
    public void StrategyTheStoreRefusesNamesItsFile()
    {
        string data = TestDirs.New();
        Directory.CreateDirectory(Path.Combine(data, "MQL5"));
        bool needsAdmin;
        // Asks for one strategy with no session token; the error names the file that is not
        // written.
        string error = Core.Install(Core.FromFolder(data, null), Core.Catalog.Where(x => x.Code == "XS-PA-V12"), true, "", null, out needsAdmin);
        Assert.Contains("XS_PriceAction_V29.ex5", error);
        Assert.False(File.Exists(Path.Combine(data, "MQL5/Experts/XS_PriceAction_V29.ex5")));
    }

    [Fact]
    public void SignsInWithTheMailedCodeAndFetchesTheProfile()
    {
        Assert.Equal("Enter a valid email address", UnifiedApi.FriendlyApiError(UnifiedApi.SendEmailCode("not-an-address")));
        string email = "trader" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
        // Padded and upper-cased, to check that the address is normalised before sending.
        ApiResp sent = UnifiedApi.SendEmailCode(" " + email.ToUpperInvariant() + " ");
        Assert.Equal(200, sent.StatusCode);
        string challenge = JsonUtil.Str(sent.Dict, "challengeId", "");
        // The backend drops the mailed code into mailbox/<email> under STUB_DIR.
        string code = File.ReadAllText(Path.Combine(StubDir, "mailbox", email)).Trim();
        SessionData s;

        // The wrong code is chosen so that it always differs from the real one.
        ApiResp wrong = UnifiedApi.VerifyEmailCode(challenge, code == "000000" ? "111111" : "000000", out s);
        Assert.Null(s);
        Assert.Equal("Invalid 6-digit verification code", UnifiedApi.FriendlyApiError(wrong));
        UnifiedApi.VerifyEmailCode(challenge, code, out s);
        Assert.Equal(email, s.Email);

        // A stale UserId shows that FetchFullProfile rewrites the session passed by ref.
        var session = new SessionData { SessionToken = s.SessionToken, UserId = "stale" };
        UnifiedProfileState profile = UnifiedApi.FetchFullProfile(s.SessionToken, ref session);
        Assert.True(profile.Authenticated);
        Assert.Equal(email, profile.Email);
        Assert.Equal("0.00", profile.WalletUsd);
        Assert.Empty(profile.XsLicenses);
        Assert.Equal(s.UserId, session.UserId);
        Assert.Equal(email, session.Email);

        Assert.False(UnifiedApi.FetchFullProfile("unknown-token", ref session).Authenticated);
        string log = Path.Combine(StubDir, "portal.log");
        int requests = File.ReadAllLines(log).Length;
        // An empty token is refused before any request, so the backend log gains no line.
        Assert.False(UnifiedApi.FetchFullProfile("", ref session).Authenticated);
        Assert.Equal(requests, File.ReadAllLines(log).Length);
    }
}
