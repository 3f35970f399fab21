/*
 * Drives a real MainForm limited to one empty MQL5 folder: install the selected row, wait for the
 * worker's result, then tick the row to see runtime data.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>The window as a user drives it, under a virtual display and against the stand-in.</summary>
public class MainFormTests
{
    [Fact]
    public void WindowListsInstallsAndMonitorsATerminal()
    {
        Core.Zh = false;
        string data = TestDirs.New();
        Directory.CreateDirectory(Path.Combine(data, "MQL5"));
        Core.Only = new[] { data }.ToList();
        try
        {
            using (var window = new MainForm(new HubPrefs()))
            {
                window.Show();
                Func<ListViewItem> row = () => window.terminalList.Items.Cast<ListViewItem>().Single();
                Assert.Equal(new[] { Path.GetFileName(data), "Not installed" }, new[] { row().Text, row().SubItems[1].Text });

                row().Selected = true;
                // The install runs on the thread pool and its result comes back through
                // BeginInvoke. The loop pumps messages with DoEvents so that callback can run,
                // giving up after 30 s.
                window.installButton.PerformClick();
                DateTime until = DateTime.UtcNow.AddSeconds(30);
                while (row().SubItems[1].Text != "Up to date" && DateTime.UtcNow < until)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Assert.Equal("Up to date", row().SubItems[1].Text);
                Assert.True(new FileInfo(Path.Combine(data, "MQL5/Experts/OrderCanvas.ex5")).Length >= 65536);

                TestDirs.Write(data, "MQL5/Files/xs_runtime_truth.json", "{\"currency\":\"USD\",\"balance\":1000,\"equity\":1012.5,\"updatedAtEpoch\":" + TestDirs.Now() + "}");
                // Ticking fires OnTerminalChecked, which reads the runtime file at once. This
                // needs a new HubPrefs to start with monitoring on.
                row().Checked = true;
                Assert.Equal("Live · 1012.50 USD", row().SubItems[3].Text);
            }
        }
        finally
        {
            Core.Only = null;
        }
    }
}
