/*
 * Checks whether this machine can run the application: a 64-bit OS, a .NET Framework 4 Release
 * value at or above a fixed threshold, and a registered WebView2 runtime version. Check runs the
 * three probes, and Explain turns the first failing one into a French message, or an empty string
 * when all pass. Require throws that message. Help returns the runtime page when the framework is
 * present and the framework page otherwise. Tests covers Explain and RuntimeVersion only.
 */
using Microsoft.Win32;
using System;

namespace ParcPilot360
{
    public static class WindowsRequirements
    {
        public const string RuntimeHelp = "https://developer.microsoft.com/microsoft-edge/webview2/";

        public static string Help()
        {
            return Framework() ? RuntimeHelp : "https://dotnet.microsoft.com/download/dotnet-framework/net48";
        }

        public static bool RuntimeVersion(string value)
        {
            Version found;
            return Version.TryParse(value, out found) && found.Major > 0;
        }

        public static string Explain(bool x64, bool framework, bool display)
        {
            // Only the first failing requirement is reported, checked in this order: 64-bit, then
            // framework, then display.
            if (!x64) return "ParcPilot360 nécessite Windows 64 bits. Ce poste ne convient pas à cette version ; aucune installation n’a été effectuée.";
            if (!framework) return "Le composant Microsoft .NET Framework 4.8 manque sur ce poste. Faites installer ce composant gratuit, puis relancez ParcPilot360.";
            if (!display) return "Le composant d’affichage Microsoft WebView2 manque sur ce poste. Ce composant est gratuit. Installez-le depuis la page officielle Microsoft, puis relancez ParcPilot360.";
            return "";
        }

        public static bool Framework()
        {
            // Both registry views are tried in turn. An exception on one view is swallowed and the
            // next view is checked.
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                        if (key != null && Convert.ToInt32(key.GetValue("Release", 0)) >= 528040) return true;
                }
                catch { }
            }
            return false;
        }

        public static bool Display()
        {
            // The per-user hive is searched before the machine hive, each in both views. The first
            // "pv" value whose major version is nonzero counts as installed.
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                    try
                    {
                        using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                            if (key != null && RuntimeVersion(Convert.ToString(key.GetValue("pv", "")))) return true;
                    }
                    catch { }
            return false;
        }

        public static string Check()
        {
            return Explain(Environment.Is64BitOperatingSystem, Framework(), Display());
        }

        public static void Require()
        {
            string problem = Check();
            // Explain returns an empty string when every requirement is met.
            if (problem != "") throw new Exception(problem);
        }

        public static int Tests()
        {
            int passed = 0;
            // ok throws on the first failed condition, so later checks do not run. Reaching the
            // return means every check passed.
            Action<bool, string> ok = delegate(bool condition, string name)
            {
                if (!condition) throw new Exception("ECHEC : " + name);
                passed++; Console.WriteLine("OK : " + name);
            };
            ok(Explain(true, true, true) == "", "poste compatible autorise");
            ok(Explain(false, true, true).Contains("64 bits"), "poste 32 bits refuse avec explication");
            ok(Explain(true, false, true).Contains("Framework 4.8"), "composant .NET absent identifie");
            ok(Explain(true, true, false).Contains("WebView2"), "composant d’affichage absent identifie");
            ok(!RuntimeVersion(null) && !RuntimeVersion("0.0.0.0") && !RuntimeVersion("invalide"), "versions d’affichage absentes ou invalides refusees");
            ok(RuntimeVersion("144.0.3729.89"), "version d’affichage valide reconnue");
            Console.WriteLine("PASS : " + passed + " controles de prerequis Windows.");
            return 0;
        }
    }
}
