using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// "--only DIR" (may repeat) limits the scan to those folders. "--watch-updates" is the
    /// background updater that RegisterAutoUpdater starts: it shows no window and applies staged
    /// panel updates every few seconds. Otherwise the updater is registered and the window opens,
    /// or stays in the tray with "--tray" (what the autostart entry passes).
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        HubPrefs prefs = SessionVault.LoadPrefs();
        if (prefs.Lang == "zh" || prefs.Lang == "en") Core.Zh = prefs.Lang == "zh";
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] != "--only") continue;
            if (Core.Only == null) Core.Only = new List<string>();
            Core.Only.Add(args[++i]);
        }
        if (args.Contains("--watch-updates"))
        {
            while (true)
            {
                Core.ApplyStagedOnce();
                Thread.Sleep(5000);
            }
        }
        Core.RegisterAutoUpdater();
        Application.EnableVisualStyles();
        var window = new MainForm(prefs);
        if (!args.Contains("--tray")) window.Show();
        Application.Run();
    }
}
