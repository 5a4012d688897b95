// Stand-in for Windows Installer's part in running a custom action of InstallerSupport.dll:
//   MsiHost.exe ACTION [NAME=VALUE ...] [-f FEATURE=REQUEST/CURRENT ...]
// builds a session from the properties and feature states (InstallState names), calls the
// [CustomAction] method ACTION, and prints its result, the session log and every property.
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

static class Program
{
    static int Main(string[] args)
    {
        var properties = new Dictionary<string, string>();
        var features = new Dictionary<string, FeatureInfo>();
        for (int i = 1; i < args.Length; i++)
        {
            bool feature = args[i] == "-f" && i + 1 < args.Length;
            if (feature)
            {
                i++;
            }
            int split = args[i].IndexOf('=');
            if (split <= 0)
            {
                Console.Error.WriteLine("Expected NAME=VALUE, got '" + args[i] + "'.");
                return 2;
            }
            string name = args[i].Substring(0, split);
            string value = args[i].Substring(split + 1);
            if (feature)
            {
                string[] states = value.Split('/');
                // Feature states come from the command line here. In Windows Installer, the
                // current state comes from what is installed and the request state from the user's
                // selection.
                features[name] = new FeatureInfo(
                    (InstallState)Enum.Parse(typeof(InstallState), states[0]),
                    (InstallState)Enum.Parse(typeof(InstallState), states.Length > 1 ? states[1] : "Unknown"));
            }
            else
            {
                properties[name] = value;
            }
        }

        MethodInfo action = args.Length == 0 ? null : typeof(InstallerSupport.InstallerSupport).GetMethod(args[0]);
        if (action == null || action.GetCustomAttribute<CustomActionAttribute>() == null)
        {
            Console.Error.WriteLine("Usage: MsiHost.exe ACTION [NAME=VALUE ...] [-f FEATURE=REQUEST/CURRENT ...]");
            return 2;
        }

        var session = new Session(properties, features);
        var result = action.Invoke(null, new object[] { session });
        Console.WriteLine("Result: " + result);
        Console.WriteLine("Log:");
        session.LogLines.ForEach(line => Console.WriteLine("  " + line));
        Console.WriteLine("Properties:");
        foreach (var property in session.Properties)
        {
            Console.WriteLine("  " + property.Key + "=" + property.Value);
        }
        return 0;
    }
}
