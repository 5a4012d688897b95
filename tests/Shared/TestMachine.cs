using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// A test's own machine state. The test host runs with test.runsettings, so the registry it
    /// and its child processes use is the test run's own; the keys a test writes are deleted when
    /// it ends. Folders outside the test's folder are moved aside and put back.
    /// </summary>
    public sealed class TestMachine : IDisposable
    {
        static TestMachine()
        {
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            {
                throw new InvalidOperationException("Run the tests with tests/test.runsettings.");
            }
        }

        public static readonly string StandIns = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .Cast<System.Reflection.AssemblyMetadataAttribute>().First(a => a.Key == "StandIns").Value;

        readonly List<KeyValuePair<RegistryHive, string>> keys = new List<KeyValuePair<RegistryHive, string>>();
        readonly List<KeyValuePair<string, string>> movedFolders = new List<KeyValuePair<string, string>>();
        readonly List<KeyValuePair<string, string>> movedFiles = new List<KeyValuePair<string, string>>();

        public TestMachine()
        {
            Root = Path.Combine(Path.GetTempPath(), "installer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        public string Root { get; private set; }

        public static string CommonApplicationData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); }
        }

        public string Folder(params string[] parts)
        {
            string folder = Path.Combine(Root, Path.Combine(parts));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes a value in the 64-bit view; the first key named under a root is deleted at the end.
        /// </summary>
        public void SetValue(RegistryHive hive, string keyPath, string name, object value)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (var key = baseKey.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
            string top = keyPath.Split('\\')[0] + (keyPath.Contains("\\") ? "\\" + keyPath.Split('\\')[1] : "");
            keys.Add(new KeyValuePair<RegistryHive, string>(hive, top));
        }

        /// <summary>
        /// Moves an existing folder aside until the test ends, so that the test starts without it
        /// and what it leaves there is removed.
        /// </summary>
        public void ClaimFolder(string folder)
        {
            string aside = folder + ".aside";
            if (Directory.Exists(folder))
            {
                Directory.Move(folder, aside);
            }
            movedFolders.Add(new KeyValuePair<string, string>(folder, aside));
        }

        /// <summary>
        /// Puts a copy of the source at path until the test ends, moving aside what was there.
        /// </summary>
        public void PlaceFile(string path, string source)
        {
            string aside = path + ".aside";
            if (File.Exists(path))
            {
                File.Move(path, aside);
            }
            File.Copy(source, path);
            movedFiles.Add(new KeyValuePair<string, string>(path, aside));
        }

        /// <summary>
        /// Compiles a small program with this file version and product name, 64-bit unless told.
        /// </summary>
        public string BuildExecutable(string path, string fileVersion, string product = "", bool x64 = true)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var parameters = new CompilerParameters { GenerateExecutable = true, OutputAssembly = path, CompilerOptions = x64 ? "-platform:x64" : "-platform:x86" };
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "[assembly: System.Reflection.AssemblyFileVersion(\"" + fileVersion + "\")]" +
                "[assembly: System.Reflection.AssemblyProduct(\"" + product + "\")]" +
                "class Host { static void Main() { } }");
            if (results.Errors.HasErrors)
            {
                throw new InvalidOperationException(results.Errors[0].ToString());
            }
            return path;
        }

        /// <summary>
        /// A Photoshop as the code finds it: its LocalServer32 entry, a Plug-ins folder and the
        /// given locale folders beside the executable.
        /// </summary>
        public string RegisterPhotoshop(string clsid, string fileVersion, params string[] locales)
        {
            string folder = Folder("Photoshop " + clsid, "Plug-ins");
            string executable = BuildExecutable(Path.Combine(Path.GetDirectoryName(folder), "Photoshop.exe"), fileVersion);
            foreach (string locale in locales)
            {
                Folder("Photoshop " + clsid, "Locales", locale);
            }
            SetValue(RegistryHive.ClassesRoot, @"CLSID\" + clsid + @"\LocalServer32", null, executable + " /Automation");
            return executable;
        }

        public void Dispose()
        {
            foreach (var key in keys)
            {
                using (var baseKey = RegistryKey.OpenBaseKey(key.Key, RegistryView.Registry64))
                {
                    baseKey.DeleteSubKeyTree(key.Value, false);
                }
            }
            foreach (var folder in movedFolders)
            {
                if (Directory.Exists(folder.Key))
                {
                    Directory.Delete(folder.Key, true);
                }
                if (Directory.Exists(folder.Value))
                {
                    Directory.Move(folder.Value, folder.Key);
                }
            }
            foreach (var file in movedFiles)
            {
                File.Delete(file.Key);
                if (File.Exists(file.Value))
                {
                    File.Move(file.Value, file.Key);
                }
            }
            Directory.Delete(Root, true);
        }
    }
}
