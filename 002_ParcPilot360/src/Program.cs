#if DEMO_APP
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ParcPilot360;

public class DemoWindow : Form
{
    private readonly string root;
    private readonly string url;
    private readonly SiteService service;
    private readonly SiteHttp http;
    private WebView2 view = default!;
    private readonly string proof;

    public DemoWindow(string proofPath)
    {
        proof = proofPath;
        root = Path.Combine(Path.GetTempPath(), "ParcPilot360-Demo-" + Dates.Id());
        service = DemoScenario.Create(root);
        var reservation = new TcpListener(IPAddress.Loopback, 0);
        reservation.Start();
        var port = ((IPEndPoint)reservation.LocalEndpoint).Port;
        reservation.Stop();
        url = "http://127.0.0.1:" + port + "/";
        http = new SiteHttp(service, url, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demo-interface.html"), true);
        http.Start();
        Text = "ParcPilot360 — Démonstration · données fictives";
        Size = new Size(1280, 900);
        MinimumSize = new Size(1000, 760);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(241, 247, 245);
        Shown += async (_, _) => await Open();
        FormClosed += (_, _) => http.Stop();
    }

    private async Task Open()
    {
        try
        {
            view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
            Controls.Add(view);
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "webview"));
            await view.EnsureCoreWebView2Async(env);
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            view.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            view.CoreWebView2.NavigationStarting += (_, e) =>
                e.Cancel = !Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) || u.Authority != new Uri(url).Authority || u.Scheme != "http";
            view.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
            view.CoreWebView2.DownloadStarting += (_, e) =>
            {
                e.Handled = true;
                using var dialog = new SaveFileDialog { FileName = Path.GetFileName(e.ResultFilePath), Title = "Enregistrer le document fictif" };
                if (dialog.ShowDialog(this) == DialogResult.OK) e.ResultFilePath = dialog.FileName; else e.Cancel = true;
            };
            view.CoreWebView2.NavigationCompleted += async (_, e) =>
            {
                if (proof == "") return;
                if (!e.IsSuccess) { File.WriteAllText(proof + ".txt", "ÉCHEC : page de démonstration inaccessible."); Close(); return; }
                await Task.Delay(1500);
                using (var image = File.Create(proof))
                    await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                File.WriteAllText(proof + ".txt", "OK : démonstration Windows séparée, moteur ParcPilot360 actif sur la boucle locale ; aucun accès au site de production.");
                Close();
            };
            view.CoreWebView2.Navigate(url);
        }
        catch (Exception ex)
        {
            if (proof != "") File.WriteAllText(proof + ".txt", ex.ToString()); else MessageBox.Show("La démonstration ne peut pas s’ouvrir : " + ex.Message, "ParcPilot360 — démonstration");
            Close();
        }
    }

    public static int Preview()
    {
        var root = Path.Combine(Path.GetTempPath(), "ParcPilot360-Demo-Preview-" + Dates.Id());
        var service = DemoScenario.Create(root);
        var http = new SiteHttp(service, "http://127.0.0.1:8445/", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demo-interface.html"), true);
        http.Start();
        Console.WriteLine("Démo fictive http://127.0.0.1:8445/");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--preview-demo")) return Preview();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var proof = args.Length == 2 && args[0] == "--verify-demo" ? args[1] : "";
        try
        {
            WindowsRequirements.Require();
            Application.Run(new DemoWindow(proof));
            return proof == "" || (File.Exists(proof + ".txt") && File.ReadAllText(proof + ".txt").StartsWith("OK")) ? 0 : 1;
        }
        catch (Exception ex)
        {
            if (proof != "") File.WriteAllText(proof + ".txt", ex.ToString()); else MessageBox.Show(ex.Message, "Démonstration");
            return 1;
        }
    }
}
#endif
