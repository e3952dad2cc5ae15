// Stand-in for Microsoft's WebView2 control (Microsoft.Web.WebView2.WinForms and .Core), whose Edge
// runtime no machine here has. It holds only the members that the programs call: Navigate fetches
// the page over HTTP or HTTPS and shows its text in the control; it renders no HTML and runs no script.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, AutoSize = false };
        public Color DefaultBackgroundColor { get => page.BackColor; set => page.BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The page box joins the control here, once it is laid out in its shown window.
            if (CoreWebView2 == null) { Controls.Add(page); CoreWebView2 = new CoreWebView2(this); }
            return Task.FromResult(0);
        }
        internal void Show(string text) { page.Text = text; }
        internal void Draw(Bitmap image) { page.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public class CoreWebView2Environment
    {
        /// <summary>
        /// Both folder arguments are ignored here, whereas WebView2 uses them to locate the browser
        /// runtime and to keep user data.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        { return Task.FromResult(new CoreWebView2Environment()); }
    }
    /// <summary>
    /// These values are only stored and nothing in this stub reads them, whereas in WebView2 they
    /// switch developer tools and autofill in the browser.
    /// </summary>
    public class CoreWebView2Settings { public bool AreDevToolsEnabled = true, IsPasswordAutosaveEnabled = true, IsGeneralAutofillEnabled = true; }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public string ResultFilePath { get; set; } public bool Cancel { get; set; } public bool Handled { get; set; } }
    public class CoreWebView2
    {
        static readonly HttpClient client = new HttpClient();
        readonly WinForms.WebView2 owner;
        internal CoreWebView2(WinForms.WebView2 control) { owner = control; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        // Raised by no path of this stand-in: it opens no window and starts no download.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore CS0067
        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            bool success;
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(uri))
                {
                    success = response.IsSuccessStatusCode;
                    owner.Show(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception error) { success = false; owner.Show(error.Message); }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }
        /// <summary>
        /// The image is the page text box drawn as a control, not a rendered web page as in
        /// WebView2.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat format, Stream stream)
        {
            using (var image = new Bitmap(Math.Max(1, owner.Width), Math.Max(1, owner.Height)))
            {
                owner.Draw(image);
                image.Save(stream, format == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.FromResult(0);
        }
    }
}
