using ParcPilot360;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
internal class DemoLauncher
{
    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        string root = null;
        try
        {
            WindowsRequirements.Require();
            // Each run gets a new folder because ExtractToFile throws if a file already exists; it is
            // deleted once the host has exited.
            root = Path.Combine(Path.GetTempPath(), "ParcPilot360-Demo-Runtime-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("DemoPayload"))
            using (ZipArchive archive = new ZipArchive(resource, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entries whose resolved path leaves the root folder, for example through
                    // "..", stop extraction before they are written.
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("Pack de démonstration invalide.");
                    // Entries ending in "/" are directories, and they are skipped only after the
                    // path check.
                    if (entry.FullName.EndsWith("/")) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target);
                }
            string forwardedArguments = "";
            if (args.Length == 2 && args[0] == "--verify-demo")
            {
                // A quote or newline could break out of the quoted argument passed to the host, and a
                // trailing backslash is doubled so that it does not escape the closing quote.
                if (args[1].Contains("\"") || args[1].Contains("\n")) throw new Exception("Chemin de preuve invalide.");
                string proof = Path.GetFullPath(args[1]);
                forwardedArguments = "--verify-demo \"" + proof + (proof.EndsWith("\\") ? "\\" : "") + "\"";
            }
            using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(root, "ParcPilot360_DemoHost.exe"), forwardedArguments) { WorkingDirectory = root, UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception error)
        {
            // Every failure, including an unmet requirement with its French explanation, shows a
            // message box and exits with 1.
            MessageBox.Show("La démonstration n’a pas pu démarrer : " + error.Message, "ParcPilot360 — démonstration");
            return 1;
        }
        finally
        {
            try { if (root != null && Directory.Exists(root)) Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
