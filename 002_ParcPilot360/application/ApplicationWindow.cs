/*
 * Opens a centred 1280×900 window filled by one WebView2 control and, once the window is first
 * shown, points that control at the local site.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ParcPilot360
{
    /// <summary>
    /// ParcPilot360_Application.exe, which the server starts: the local site's page in the WebView2
    /// control, as DemoWindow shows the demo site.
    /// </summary>
    public class ApplicationWindow : Form
    {
        const string SiteAddress = "https://localhost:8443/";

        public ApplicationWindow()
        {
            Text = "ParcPilot360";
            Size = new Size(1280, 900);
            StartPosition = FormStartPosition.CenterScreen;
            var view = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(view);
            // Navigation waits in Shown until EnsureCoreWebView2Async has finished, because
            // CoreWebView2 is null before the control is initialized.
            Shown += async (_, _) =>
            {
                // The browser's user data folder lives under the user's local application data, so
                // its cookies and cache are kept between runs.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ParcPilot360Site", "webview"));
                await view.EnsureCoreWebView2Async(env);
                view.CoreWebView2.Navigate(SiteAddress);
            };
        }

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new ApplicationWindow());
        }
    }
}
