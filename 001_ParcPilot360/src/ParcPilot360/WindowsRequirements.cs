/*
 * Decides whether this machine can run the program by checking for a 64-bit OS and probing the
 * registry for a .NET Framework release and a display runtime version. Check runs the three probes
 * and passes their results to Explain, which returns a French message for the first failing one,
 * or an empty string when all pass. Require turns a non-empty message into an exception, so the
 * launcher reports it and stops before extracting anything. Tests exercises Explain and
 * RuntimeVersion with fixed inputs.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace ParcPilot360
{
    public static class WindowsRequirements
    {
        public const string RuntimeHelp = "https://developer.microsoft.com/microsoft-edge/webview2/";
        public static string Help()
        {
            // Framework() reads the registry again here, so this returns the framework download
            // page only while that component is missing, and the display runtime page otherwise.
            return !Framework() ? "https://dotnet.microsoft.com/download/dotnet-framework/net48" : RuntimeHelp;
        }
        public static bool RuntimeVersion(string value)
        {
            Version parsed;
            return Version.TryParse(value, out parsed) && parsed.Major > 0;
        }
        public static string Explain(bool x64, bool framework, bool display)
        {
            // The checks run in this order and each returns at once, so only the first failure is
            // reported: (false, false, false) yields the 64-bit message.
            if (!x64) return "ParcPilot360 nécessite Windows 64 bits. Ce poste ne convient pas à cette version ; aucune installation n’a été effectuée.";
            if (!framework) return "Le composant Microsoft .NET Framework 4.8 manque sur ce poste. Faites installer ce composant gratuit, puis relancez ParcPilot360.";
            if (!display) return "Le composant d’affichage Microsoft WebView2 manque sur ce poste. Ce composant est gratuit. Installez-le depuis la page officielle Microsoft, puis relancez ParcPilot360.";
            return "";
        }
        public static bool Framework()
        {
            RegistryView[] views = new[] { RegistryView.Registry32, RegistryView.Registry64 };
            // Any exception inside one view, such as a non-numeric Release value failing
            // Convert.ToInt32, is swallowed so the other view is still tried.
            foreach (RegistryView view in views) try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    { if (key != null && Convert.ToInt32(key.GetValue("Release", 0)) >= 528040) return true; }
                }
                catch { }
            return false;
        }
        public static bool Display()
        {
            RegistryHive[] hives = new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
            RegistryView[] views = new[] { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (RegistryHive hive in hives)
                foreach (RegistryView view in views)
                    try
                    {
                        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                        { if (key != null && RuntimeVersion(Convert.ToString(key.GetValue("pv", "")))) return true; }
                    }
                    catch { }
            return false;
        }
        public static string Check()
        {
            // All three probes run before Explain is called, even when the OS is not 64-bit.
            return Explain(Environment.Is64BitOperatingSystem, Framework(), Display());
        }
        public static void Require()
        {
            string reason = Check();
            if (reason != "") throw new Exception(reason);
        }
        public static int Tests()
        {
            int passed = 0;
            // The first failed assertion throws, so "return 0" is reached only after all six
            // checks pass.
            var assert = (Action<bool, string>)delegate(bool ok, string name) { if (!ok) throw new Exception("ECHEC : " + name); passed++; Console.WriteLine("OK : " + name); };
            assert(Explain(true, true, true) == "", "poste compatible autorise");
            assert(Explain(false, true, true).Contains("64 bits"), "poste 32 bits refuse avec explication");
            assert(Explain(true, false, true).Contains("Framework 4.8"), "composant .NET absent identifie");
            assert(Explain(true, true, false).Contains("WebView2"), "composant d’affichage absent identifie");
            assert(!RuntimeVersion(null) && !RuntimeVersion("0.0.0.0") && !RuntimeVersion("invalide"), "versions d’affichage absentes ou invalides refusees");
            assert(RuntimeVersion("144.0.3729.89"), "version d’affichage valide reconnue");
            Console.WriteLine("PASS : " + passed + " controles de prerequis Windows."); return 0;
        }
    }
}
