/*
 * Shows a local web interface in a desktop window. Main runs the form, and the form's Load event
 * starts an embedded WebView2 browser, chooses its user data folder and opens localhost port 8080.
 * Any setup failure is shown in a message box.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

public class MarketAppForm : Form
{
    private readonly WebView2 webView;

    public MarketAppForm()
    {
        webView = new WebView2();

        Text = "CTRL36";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Width = 1280;
        Height = 800;
        StartPosition = FormStartPosition.CenterScreen;

        webView.Dock = DockStyle.Fill;
        Controls.Add(webView);

        // Errors are caught inside InitializeWebViewAsync, because this async event handler cannot
        // pass them back to the caller.
        Load += async (sender, args) => await InitializeWebViewAsync();
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var programData = Environment.GetEnvironmentVariable("ProgramData");

            if (string.IsNullOrEmpty(programData))
            {
                programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            }

            var userDataRoot = Path.Combine(localAppData, "MarketManagementSystem");
            // The MarketManagementSystem root is kept if that folder exists under LocalAppData or
            // under ProgramData. The root changes to LocalAppData\CTRL36 only when both folders
            // are missing.
            if (!Directory.Exists(userDataRoot) && !Directory.Exists(Path.Combine(programData, "MarketManagementSystem")))
            {
                userDataRoot = Path.Combine(localAppData, "CTRL36");
            }

            var userDataFolder = Path.Combine(userDataRoot, "WebView2");

            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                userDataFolder: userDataFolder);

            // CoreWebView2 is null until this call completes, so Navigate must come after it.
            await webView.EnsureCoreWebView2Async(env);
            webView.CoreWebView2.Navigate("http://localhost:8080/");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "WebView2 init failed");
        }
    }

    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MarketAppForm());
    }
}
