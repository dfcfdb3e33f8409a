/*
 * Starts an X server on a display derived from the test's process id. It then starts MarketApp.exe
 * three times, each with the data root and XDG_DATA_HOME under a fresh temporary folder, and
 * checks which folder under local receives the browser data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// MarketApp.exe in a real window under Xvfb, on the WebView2 stand-in.
public class MarketAppTests
{
    [Fact]
    public void BrowserDataGoesToTheOlderFolderWhereItIsThere()
    {
        // Displays run from :100 to :899, spread by process id so that concurrent runs tend to
        // pick different displays.
        string display = ":" + (100 + Process.GetCurrentProcess().Id % 800);
        using (Process x = Process.Start(new ProcessStartInfo("Xvfb", display + " -nolisten tcp -screen 0 1280x800x24") { UseShellExecute = false }))
        {
            try
            {
                // Waits up to 10 s for the server's socket.
                for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + display.Substring(1)); i++) Thread.Sleep(100);
                // Which older folder exists, if any, and the folder expected under local: an older
                // folder in either place draws the data to local/MarketManagementSystem.
                string[][] cases =
                {
                    new[] { null, "CTRL36" },
                    new[] { "local", "MarketManagementSystem" },
                    new[] { "ProgramData", "MarketManagementSystem" },
                };
                foreach (string[] c in cases)
                {
                    string temp = Run.Temp();
                    string local = Path.Combine(temp, "local");
                    if (c[0] != null) Directory.CreateDirectory(Path.Combine(temp, c[0], "MarketManagementSystem"));
                    var env = Run.Data(Path.Combine(temp, "ProgramData"));
                    env["XDG_DATA_HOME"] = local;
                    env["DISPLAY"] = display;
                    string expected = Path.Combine(local, c[1], "WebView2");
                    using (Process app = Process.Start(Run.Start("MarketApp.exe", env)))
                    {
                        // Waits up to 30 s for the folder to appear or the app to exit; an early
                        // exit fails the test with the app's output.
                        for (int i = 0; i < 300 && !Directory.Exists(expected) && !app.HasExited; i++) Thread.Sleep(100);
                        bool running = !app.HasExited;
                        if (running) app.Kill();
                        Assert.True(running, app.StandardOutput.ReadToEnd() + app.StandardError.ReadToEnd());
                    }
                    Assert.True(Directory.Exists(expected), expected);
                    // Only one folder under local, so no CTRL36 folder is made beside the older
                    // one.
                    Assert.Single(Directory.GetDirectories(local));
                }
            }
            finally
            {
                x.Kill();
            }
        }
    }
}
