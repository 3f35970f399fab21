/*
 * Tests scanning, runtime snapshots and staged updates on temporary folders. Each test sets
 * Core.Only to the folders it built and clears it in finally, because Core.Only is static and
 * would restrict later tests.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class CoreTests
{
    public CoreTests()
    {
        // English texts, so status and freshness labels compare as plain strings.
        Core.Zh = false;
    }

    [Fact]
    public void ScanFindsTerminalsAndOnlyRestrictsIt()
    {
        string root = TestDirs.New();
        string program = Path.Combine(root, "Acme Markets", "MT5");
        TestDirs.Write(program, "terminal64.exe", "");
        string a = Path.Combine(root, "Terminal", "D0E8209F77C8CF37AD8BF550E51FF075");
        Directory.CreateDirectory(Path.Combine(a, "MQL5"));
        TestDirs.Write(a, "origin.txt", program);
        TestDirs.Write(a, "config/common.ini", "[Common]\r\nLogin=5012345\r\nServer=Acme-Demo\r\nProfileLast=Default\r\n");
        TestDirs.Write(a, "MQL5/Profiles/Charts/Default/chart01.chr", "<chart>\r\nsymbol=EURUSD\r\n<expert>\r\nname=OrderCanvas-1.4\r\n</expert>\r\n</chart>\r\n");
        string b = Path.Combine(root, "portable4");
        Directory.CreateDirectory(Path.Combine(b, "MQL4"));
        TestDirs.Write(b, "logs/20261201.log", "0\t12:00:01\tNetwork\t'7001234': authorized on Beta-Live through Access Point\r\n");
        try
        {
            Core.Only = new[] { a }.ToList();
            Terminal t = Core.Scan(null).Single();
            // The name is taken from the program folder that origin.txt points to: its last two
            // folder names, joined by " \ ".
            Assert.Equal("Acme Markets \\ MT5", t.Name);
            // The hint comes from Login and Server in config/common.ini.
            Assert.Equal("5012345 · Acme-Demo", t.AccountHint);
            Assert.Equal(new[] { "EURUSD (OrderCanvas-1.4)" }, t.OtherCharts);
            // Nothing is installed, but a chart profile still names the panel under an older file,
            // so the status adds "Legacy chart".
            Assert.Equal("Not installed · Legacy chart", Core.Status(t));

            Core.Only.Add(b);
            Terminal mt4 = Core.Scan(null).Single(x => x.Data == b);
            Assert.True(mt4.IsMt4);
            // A terminal with an MQL4 folder is MT4. Its hint comes from the "authorized on" line
            // of the newest log.
            Assert.Equal("7001234 · Beta-Live through Access Point", mt4.AccountHint);
        }
        finally
        {
            Core.Only = null;
        }
    }

    [Fact]
    public void RuntimeSnapshotJoinsSlotsAndLabelsFreshness()
    {
        string data = TestDirs.New();
        Directory.CreateDirectory(Path.Combine(data, "MQL5"));
        Terminal t = Core.FromFolder(data, null);
        TestDirs.Write(data, "MQL5/Files/xs_ea_state_1.json", "{\"chartId\":131,\"symbol\":\"EURUSD\",\"timeframe\":\"H1\",\"eaName\":\"XS_PriceAction_V29\",\"magic\":29001}");
        TestDirs.Write(data, "MQL5/Files/xs_ea_state_2.json", "{\"chartId\":999,\"symbol\":\"XAUUSD\",\"timeframe\":\"M5\",\"eaName\":\"OrderCanvas\",\"magic\":\"7\"}");
        // With only slot files the snapshot is offline, yet both loaded EAs are still listed.
        LocalRuntimeSnap slotsOnly = Core.ReadLocalRuntime(t);
        Assert.False(slotsOnly.HasTruthFile);
        Assert.Equal("Offline", slotsOnly.FreshLabel);
        Assert.Equal(2, slotsOnly.LoadedEas.Count);

        Func<long, string> truth = epoch => "{\"accountId\":\"ACC-5012345\",\"server\":\"Acme-Demo\",\"balance\":1000,\"equity\":1012.5,"
            + "\"openPositionsCount\":2,\"tradeAllowed\":false,\"updatedAtEpoch\":" + epoch + ",\"charts\":["
            + "{\"chartId\":131,\"symbol\":\"EURUSD\",\"timeframe\":\"H1\",\"expert\":\"XS_PriceAction_V29\"},"
            + "{\"chartId\":0,\"symbol\":\"XAUUSD\",\"timeframe\":\"M5\",\"expert\":\"OrderCanvas\"},"
            + "{\"chartId\":5,\"symbol\":\"GBPUSD\",\"timeframe\":\"M1\",\"expert\":\"\"}]}";
        TestDirs.Write(data, "MQL5/Files/xs_runtime_truth.json", truth(TestDirs.Now()));
        LocalRuntimeSnap snap = Core.ReadLocalRuntime(t);
        Assert.Equal("Live", snap.FreshLabel);
        // The "ACC-" prefix is stripped from accountId.
        Assert.Equal("5012345", snap.AccountId);
        // The truth JSON gives no currency, so USD is filled in.
        Assert.Equal("USD", snap.Currency);
        // 1012.5 equity minus 1000 balance.
        Assert.Equal(12.5, snap.FloatingPnl);
        Assert.False(snap.TradeAllowed);
        // The GBPUSD chart with an empty expert is left out. The XAUUSD chart takes magic 7 from
        // its slot although their chart ids differ (0 and 999).
        Assert.Equal(new[] { "XS_PriceAction_V29:29001", "OrderCanvas:7" }, snap.LoadedEas.Select(x => x.Expert + ":" + x.Magic));

        TestDirs.Write(data, "MQL5/Files/xs_runtime_truth.json", truth(TestDirs.Now() - 120));
        // A 120 s old timestamp; the pattern accepts 110 to 129 s so a slow run still passes.
        Assert.Matches("^1[12]\\ds ago$", Core.ReadLocalRuntime(t).FreshLabel);
        TestDirs.Write(data, "MQL5/Files/xs_runtime_truth.json", truth(TestDirs.Now() - 1000));
        Assert.Equal("Stale", Core.ReadLocalRuntime(t).FreshLabel);
    }

    [Fact]
    public void ApplyStagedOnceCopiesOnlyFullSizeUpdates()
    {
        string full = TestDirs.New();
        string small = TestDirs.New();
        // The seed is fixed, so the payload is the same on every run.
        var bytes = new byte[70000];
        new Random(5).NextBytes(bytes);
        foreach (string data in new[] { full, small })
        {
            TestDirs.Write(data, "MQL5/Files/OrderCanvas/update-staged.txt", "1");
            // The first folder gets all 70000 bytes and the second only the first 1000.
            File.WriteAllBytes(Path.Combine(data, "MQL5/Files/OrderCanvas/OrderCanvas.ex5"), data == full ? bytes : bytes.Take(1000).ToArray());
        }
        try
        {
            Core.Only = new[] { full, small }.ToList();
            Core.ApplyStagedOnce();
        }
        finally
        {
            Core.Only = null;
        }
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(full, "MQL5/Experts/OrderCanvas.ex5")));
        Assert.Equal("ok\r\n", File.ReadAllText(Path.Combine(full, "MQL5/Files/OrderCanvas/update-applied.txt")));
        Assert.False(File.Exists(Path.Combine(full, "MQL5/Files/OrderCanvas/update-staged.txt")));
        // The short file is not copied, and its staged marker stays for a later run.
        Assert.False(File.Exists(Path.Combine(small, "MQL5/Experts/OrderCanvas.ex5")));
        Assert.True(File.Exists(Path.Combine(small, "MQL5/Files/OrderCanvas/update-staged.txt")));
    }
}
