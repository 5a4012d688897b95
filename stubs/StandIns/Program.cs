// Stand-ins for programs that the installer starts and that these machines lack. The same
// executable is copied under each name, and the name it runs under picks its part:
//   msiexec                      Windows Installer: prints its arguments, and writes them to the
//                                log named after /L*V, which it rewrites as msiexec does.
//   PatchInstallerTool           the maker's patch tool, embedded in Setup.exe: reports that it
//                                ran and exits 0.
//   uninstallGI, uninstallMP     an earlier version's NSIS uninstaller: removes its own install
//                                folder and the HKLM\SOFTWARE\Evviza\<product>\<version> key whose
//                                InstallPath it is.
//   netsh                        "advfirewall firewall show|add|delete rule name=..." over the rules
//                                kept in firewall-rules.txt beside it; show exits 0 only for a
//                                rule that exists.
//   UnifiedPluginInstallerAgent  Adobe's plug-in installer agent: "/install <package>" and
//                                "/remove <id>" over the panels kept in panels.txt beside it; an
//                                installed panel is replaced.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

static class Program
{
    static string Here = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

    static int Main(string[] args)
    {
        string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        if (name.StartsWith("uninstall"))
        {
            Directory.Delete(Here, true);
            Console.WriteLine("Removed " + Here);
            DeleteInstallKey();
            return 0;
        }
        switch (name)
        {
            case "msiexec":
                return Msiexec(args);
            case "PatchInstallerTool":
                Console.WriteLine("PatchInstallerTool stand-in: nothing to patch.");
                return 0;
            case "netsh":
                return Netsh(string.Join(" ", args));
            case "UnifiedPluginInstallerAgent":
                return Agent(args);
        }
        Console.Error.WriteLine("Unknown stand-in '" + name + "'.");
        return 1;
    }

    static void DeleteInstallKey()
    {
        using (var products = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Evviza"))
        {
            foreach (string product in products?.GetSubKeyNames() ?? new string[0])
            {
                using (var versions = products.OpenSubKey(product, true))
                {
                    foreach (string version in versions.GetSubKeyNames())
                    {
                        string installPath;
                        using (var key = versions.OpenSubKey(version))
                        {
                            installPath = key.GetValue("InstallPath") as string;
                        }
                        if (installPath != null && Path.GetFullPath(installPath).TrimEnd('/', '\\') == Here)
                        {
                            versions.DeleteSubKeyTree(version);
                            Console.WriteLine("Removed HKLM\\SOFTWARE\\Evviza\\" + product + "\\" + version);
                        }
                    }
                }
            }
        }
    }

    static int Msiexec(string[] args)
    {
        string text = "msiexec " + string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
        Console.WriteLine(text);
        int log = Array.FindIndex(args, a => a.Equals("/L*V", StringComparison.OrdinalIgnoreCase));
        if (log >= 0 && log + 1 < args.Length)
        {
            File.WriteAllText(args[log + 1], text + Environment.NewLine, Encoding.Unicode);
        }
        return 0;
    }

    static int Netsh(string command)
    {
        string store = Path.Combine(Here, "firewall-rules.txt");
        List<string> rules = File.Exists(store) ? File.ReadAllLines(store).ToList() : new List<string>();
        Match name = Regex.Match(command, @"name\s*=\s*(.+?)(?=\s+\w+=|$)");
        Match verb = Regex.Match(command, @"^advfirewall firewall (show|add|delete) rule ");
        if (!name.Success || !verb.Success)
        {
            Console.Error.WriteLine("The syntax supplied for this command is not valid.");
            return 1;
        }
        string rule = name.Groups[1].Value;
        bool exists = rules.Any(r => r.Split('\t')[0] == rule);
        switch (verb.Groups[1].Value)
        {
            case "show":
                Console.WriteLine(exists ? "Rule Name: " + rule : "No rules match the specified criteria.");
                return exists ? 0 : 1;
            case "add":
                rules.Add(rule + "\t" + command);
                Console.WriteLine("Ok.");
                break;
            default:
                rules.RemoveAll(r => r.Split('\t')[0] == rule);
                Console.WriteLine(exists ? "Deleted rule(s)." : "No rules match the specified criteria.");
                break;
        }
        File.WriteAllLines(store, rules);
        return exists || verb.Groups[1].Value == "add" ? 0 : 1;
    }

    static int Agent(string[] args)
    {
        string store = Path.Combine(Here, "panels.txt");
        List<string> panels = File.Exists(store) ? File.ReadAllLines(store).ToList() : new List<string>();
        if (args.Length == 2 && args[0] == "/install" && File.Exists(args[1]))
        {
            string panel = Path.GetFileNameWithoutExtension(args[1]);
            panels.Remove(panel);
            panels.Add(panel);
            Console.WriteLine("Installation successful: " + args[1]);
        }
        else if (args.Length == 2 && args[0] == "/remove" && panels.Remove(args[1]))
        {
            Console.WriteLine("Removal successful: " + args[1]);
        }
        else
        {
            Console.Error.WriteLine("Failed: " + string.Join(" ", args));
            return 1;
        }
        File.WriteAllLines(store, panels);
        return 0;
    }
}
