/*
 * Turns the installer's command-line arguments into an optional command word, an uninstall flag
 * and a list of name/value settings, then hands the settings to InstallSettings.ConfigureInstall
 * before running the command. "buildpackage" writes the settings into the installer's own config
 * file and packs the executable's directory into a self-extracting CSSetup.exe that runs the
 * installer after unpacking. "installdriver" installs a driver from the "gladr" subfolder and
 * offers a reboot. A static constructor hooks assembly resolution first, so that referenced DLLs
 * such as Ionic.Zip can be loaded from embedded resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Windows;
using Ionic.Zip;
using System.IO;
using System.Diagnostics;

namespace WCClientInstaller
{
    /// <summary>
    /// Holds one "name:value" argument from the command line; SaveConfigFile writes each one as an
    /// appSettings entry.
    /// </summary>
    public class SettingValue
    {
        public SettingValue(string n, string v)
        {
            Name = n;
            Value = v;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// A static constructor runs before any App member is used, so the resolver is registered
        /// before the first reference to an assembly that may exist only as an embedded resource.
        /// </summary>
        static App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
        }

        //from commond, default is to startup steps, builldpackage or installdriver
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            String action=null;
            List<SettingValue> paras = new List<SettingValue>();
            try
            {
                // Allows TLS 1.0, 1.1 and 1.2 for connections made through ServicePointManager
                // later in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11
                                                       | SecurityProtocolType.Tls12;
                //get application name & other info
                InstallSettings.DecodeAppExeName(Assembly.GetExecutingAssembly().Location);

                Trace.WriteLine("[App]Startup:" +
                    Assembly.GetExecutingAssembly().Location +
                    "," + e.Args.Length);

                if (e.Args.Length > 0)
                {
                    foreach (String str in e.Args)
                    {
                        Trace.WriteLine("[App]Startup:" +
                          Assembly.GetExecutingAssembly().Location +
                          "," + e.Args.Length);
                        // Splits at the first colon only, so "key:a:b" gives name "key" and value
                        // "a:b"; an argument with no colon is treated as a command.
                        int n = str.IndexOf(':');
                        if (n == -1)
                        {
                            //seems it is command
                            Trace.WriteLine("[App]Startup, para:" + str);
                            // The match ignores case; any other colon-free argument becomes the
                            // action, and a later one replaces an earlier one.
                            if ((String.Compare(str, "/u", true) == 0)
                                || (String.Compare(str, "-u", true) == 0))
                            {
                                Trace.WriteLine("[App]Startup, para, uninstall:" + str);
                                InstallSettings.RemoveInstallation = true;
                            }
                            else
                            {
                                action = str;
                            }
                        }
                        else
                        {
                            String name = str.Substring(0, n);
                            String value = str.Substring(n + 1);

                            paras.Add(new SettingValue(name, value));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged, and HandleCommand still runs with whatever was
                // parsed before the failure.
                Trace.WriteLine("[App]Startup, ex:" + ex.ToString());
            }

            // Also runs with no arguments, passing a null action and an empty list.
            HandleCommand(action, paras);
        }

        /// <summary>
        /// ConfigureInstall is called even when there is no command; an unrecognised command does
        /// nothing beyond that.
        /// </summary>
        private void HandleCommand(String cmd, List<SettingValue> Settings)
        {
            //set defaullt settings
            InstallSettings.ConfigureInstall(Settings);

            if (String.IsNullOrEmpty(cmd)) return;

            if (String.Compare(cmd,"buildpackage",true) == 0)
            {
                BuildPackage(Settings);
            }
            else if (String.Compare(cmd, "installdriver", true) == 0)
            {
                InstallDriver();
            }
        }

        public static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Replaces the executable's config file with a new one whose appSettings list every
        /// setting in order; duplicate names become duplicate keys.
        /// </summary>
        private void SaveConfigFile(List<SettingValue> Settings)
        {

            string fn = AssemblyDirectory;

            // Makes sure exactly one separator comes before the file name.
            if (!fn.EndsWith("\\"))
            {
                fn = fn + "\\";
            }

            fn = fn + "WCClientInstaller.exe.config";

            if (File.Exists(fn))
            {
                File.Delete(fn);
            }

            using (StreamWriter outputFile = new StreamWriter(fn))
            {
                outputFile.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                outputFile.WriteLine("<configuration>");
                //supported runtime version, should be same with what is in the app.config of CsClientSetup
                outputFile.WriteLine("    <startup>");
                outputFile.WriteLine("\t\t<supportedRuntime version=\"v4.0\" sku=\".NETFramework,Version=v4.0\"/>");
                outputFile.WriteLine("\t</startup>");

                outputFile.WriteLine("\t<appSettings>");
                foreach (SettingValue setting in Settings)
                {
                    // SecurityElement.Escape replaces <, >, &, quotes and apostrophes, so a name
                    // or value cannot break the XML attribute.
                    outputFile.WriteLine(String.Format(
                        "\t\t<add key=\"{0}\" value=\"{1}\" />",
                        SecurityElement.Escape(setting.Name), SecurityElement.Escape(setting.Value)));
                }

                outputFile.WriteLine("\t</appSettings>");
                outputFile.WriteLine("</configuration>");
            }
        }

        /// <summary>
        /// The config file must be written before zipping so that the packaged copy of the
        /// installer carries these settings.
        /// </summary>
        private void BuildPackage(List<SettingValue> Settings)
        {
            //save package version to config
            SaveConfigFile(Settings);

            using (ZipFile zip = new ZipFile())
            {
                // The whole directory goes under a folder named after the package version, which
                // is why PostExtractCommandLine starts the installer from inside that folder.
                zip.AddDirectory(AssemblyDirectory, InstallSettings.PackageVersion);
                zip.Comment = "This will be embedded into a self-extracting WinForms-based exe";
                // A quiet console extractor that runs the installer after unpacking and deletes
                // the unpacked files once it has run.
                SelfExtractorSaveOptions options = new SelfExtractorSaveOptions()
                {
                    Flavor = SelfExtractorFlavor.ConsoleApplication,
                    DefaultExtractDirectory = "",
                    PostExtractCommandLine = InstallSettings.PackageVersion + "\\WCClientInstaller.exe",
                    SfxExeWindowTitle = InstallSettings.ProductName + " - " + InstallSettings.PackageVersion,
                    RemoveUnpackedFilesAfterExecute = true,
                    Quiet = true,
                    ProductName = InstallSettings.ProductName,
                    ProductVersion = InstallSettings.PackageVersion
                };

                //weird, if putting as CSSetup-1.4.0.0.exe, sfx.Before sfx executes, it was already removed
                zip.SaveSelfExtractor("CSSetup.exe", options);
            }

            // Ends the application after the package has been written.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Maps the requested assembly to a manifest resource named "Name.dll", or
        /// "culture\Name.dll" for a non-invariant culture such as "fr-FR\Foo.resources.dll";
        /// returning null lets the runtime report the load failure.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);

            var dllName = assemblyName.Name + ".dll";

            if (!assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
            {
                dllName = String.Format("{0}\\{1}", assemblyName.CultureInfo, dllName);
            }

            Trace.WriteLine("[assm]:" + dllName);

            using (var stream = thisAssembly.GetManifestResourceStream(dllName))
            {
                if (stream == null)
                    return null;

                // The whole resource is read into a byte array and the assembly is loaded from
                // memory.
                var block = new byte[stream.Length];
                stream.Read(block, 0, block.Length);
                return Assembly.Load(block);
            }
        }

        /// <summary>
        /// Any non-empty error message from the driver install is shown and the process exits with
        /// code 1; otherwise the user is asked about rebooting, and the process exits with code 0
        /// whichever answer is given.
        /// </summary>
        private void InstallDriver()
        {
            string workdir = AssemblyDirectory;
            if (!workdir.EndsWith("\\"))
            {
                workdir = workdir + "\\";
            }

            Trace.WriteLine("[App]InstallDriver:" + workdir);

            string errMsg = InstallUtils.InstallGladrDriverWithPath(workdir+"gladr");
            if (!String.IsNullOrEmpty(errMsg))
            {
                MessageBox.Show("Failed to install driver:" + errMsg);
                Environment.Exit(1);
            }
            else
            {
                if (MessageBox.Show("Reboot is needed for driver installation, continue?", "Reboot",
                  MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    InstallUtils.Rebooting();
                }
                Environment.Exit(0);
            }
        }
    }
}
