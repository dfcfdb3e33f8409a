// Stand-in for the WebView2 runtime (NuGet Microsoft.Web.WebView2), which is Windows' own: no
// renderer, only the members MarketAppForm calls. Navigate shows the address and the text that it
// answers, or the error, in a read-only text box.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        // The runtime keeps the browser data in the user data folder.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        private readonly TextBox page;

        internal CoreWebView2(TextBox page)
        {
            this.page = page;
        }

        public async void Navigate(string uri)
        {
            string text;
            try
            {
                using (WebClient web = new WebClient())
                    text = await web.DownloadStringTaskAsync(uri);
            }
            catch (Exception ex)
            {
                text = ex.Message;
            }
            page.Text = (uri + "\n\n" + text).Replace("\r\n", "\n").Replace("\n", "\r\n");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
            Controls.Add(page);
            CoreWebView2 = new CoreWebView2(page);
            return Task.CompletedTask;
        }
    }
}
