using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WCClientInstaller
{
    /// <summary>
    /// The settings of this setup. Each can be given on the command line as name:value or in the
    /// appSettings of WCClientInstaller.exe.config beside the installer.
    /// </summary>
    public class InstallSettings
    {
        public static String ProductName { get; set; } = "Windows Client";
        public static String InstallProductName { get; set; } = "Windows Client";
        public static String PackageVersion { get; set; } = "1.0.0.0";
        public static String CopyRight { get; set; } = "Copyright (C) Windows Client";
        public static String Publisher { get; set; } = "Windows Client";
        public static bool ServerAgentInstallation { get; set; } = false;
        public static bool RemoveInstallation { get; set; } = false;

        public static bool UseProxy { get; set; } = false;
        public static String PorxyAddr { get; set; } = "";
        public static String ProxyPort { get; set; } = "";
        public static String ProxyUser { get; set; } = "";
        public static String ProxyPwd { get; set; } = "";
        public static String ProxyByPass { get; set; } = "";

        // 0: no database server, 1: install PostgreSQL, 2: use an existing PostgreSQL
        public static int DBType { get; set; } = 0;
        public static String DBPort { get; set; } = "5432";
        public static String DBUserName { get; set; } = "postgres";
        public static String DBPassword { get; set; } = "";

        public static String InstallPath { get; set; } = "";
        public static String InstallTempRoot { get; set; } = "";
        public static String FullPackageName { get; set; } = "WCClientInstaller.package.FullPkg.zip";
        public static String MainColor { get; set; } = "#0078D7";
        public static String BrLib { get; set; } = "";
        public static String MuiLib { get; set; } = "";
        public static String ProductOverLayIconName { get; set; } = "Windows Client";
        public static String PostgreSvcName { get; set; } = "postgresql";
        public static String PostgreSQLDownloadUrl { get; set; } = "https://get.enterprisedb.com/postgresql/postgresql-16.4-1-windows-x64-binaries.zip";
        public static String ChromeDownloadUrl64 { get; set; } = "";
        public static String ChromeDownloadUrl32 { get; set; } = "";

        public static bool NewInstallation { get; private set; } = true;
        public static String InstallerName { get; private set; } = "";

        public static String BasePackagePath
        {
            get { return UnzippedBasePackagePath + ".zip"; }
        }

        public static String FullPackagePath
        {
            get { return UnzippedFullPackagePath + ".zip"; }
        }

        public static String UnzippedBasePackagePath
        {
            get { return InstallTempRoot + "\\WindowsPkg"; }
        }

        /// <summary>
        /// The full package's zip holds one top folder named as the resource ends:
        /// WCClientInstaller.package.FullPkg.zip unzips to FullPkg.
        /// </summary>
        public static String UnzippedFullPackagePath
        {
            get
            {
                string name = Path.GetFileNameWithoutExtension(FullPackageName);
                return InstallTempRoot + "\\" + name.Substring(name.LastIndexOf('.') + 1);
            }
        }

        public static String ClientBinPath
        {
            get { return InstallPath + "\\CoDesktopClient.exe"; }
        }

        public static String ClientShellBinPath
        {
            get { return InstallPath + "\\ClientShell.exe"; }
        }

        public static String WindowsClientShellBinPath
        {
            get { return InstallPath + "\\WindowsClientShell.exe"; }
        }

        public static String SAMMCPath
        {
            get { return InstallPath + "\\GTaskMMC.exe"; }
        }

        public static String ProductIcon
        {
            get { return InstallPath + "\\brand.ico"; }
        }

        public static String ChromeDestPath64
        {
            get { return InstallPath + "\\ChromeExtension64.crx"; }
        }

        public static String ChromeDestPath32
        {
            get { return InstallPath + "\\ChromeExtension32.crx"; }
        }

        public static String PackagePath
        {
            get { return UnzippedPackagePath + ".zip"; }
        }

        public static String UnzippedPackagePath
        {
            get { return InstallTempRoot + "\\postgresql"; }
        }

        public static String PostgreInstallPath
        {
            get { return InstallPath + "\\PostgreSQL"; }
        }

        public static String PostgreInstallBinPath
        {
            get { return PostgreInstallPath + "\\pgsql\\bin"; }
        }

        public static String PostgreInstallDataPath
        {
            get { return PostgreInstallPath + "\\data"; }
        }

        public static bool IsARM
        {
            get { return RuntimeInformation.OSArchitecture == Architecture.Arm64; }
        }

        public static void DecodeAppExeName(String path)
        {
            InstallerName = path;
            try
            {
                string version = FileVersionInfo.GetVersionInfo(path).FileVersion;
                if (!String.IsNullOrEmpty(version))
                {
                    PackageVersion = version;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[wcinstaller][settings]version of " + path + ":" + e.Message);
            }
        }

        /// <summary>
        /// Applies the installer's config file, then the command-line settings over it, then finds
        /// out from the uninstall key whether the product is installed already.
        /// </summary>
        public static void ConfigureInstall(List<SettingValue> Settings)
        {
            bool pathGiven = false;
            foreach (SettingValue setting in ReadConfigFile())
            {
                pathGiven |= ApplySetting(setting);
            }
            foreach (SettingValue setting in Settings)
            {
                pathGiven |= ApplySetting(setting);
            }

            string location = null;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(InstallUtils.UninstallKeyPath))
                {
                    if (key != null)
                    {
                        location = key.GetValue("InstallLocation") as string;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[wcinstaller][settings]uninstall key:" + e.Message);
            }

            NewInstallation = String.IsNullOrEmpty(location);
            if (!pathGiven)
            {
                InstallPath = NewInstallation
                    ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\" + ProductName
                    : location;
            }

            if (String.IsNullOrEmpty(InstallTempRoot))
            {
                InstallTempRoot = Path.Combine(Path.GetTempPath(), "WCClientInstaller");
            }
            Directory.CreateDirectory(InstallTempRoot);
            Trace.WriteLine("[wcinstaller][settings]new:" + NewInstallation + ", path:" + InstallPath);
        }

        private static List<SettingValue> ReadConfigFile()
        {
            List<SettingValue> settings = new List<SettingValue>();
            try
            {
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                map.ExeConfigFilename = Path.GetDirectoryName(InstallerName) + "\\WCClientInstaller.exe.config";
                if (!File.Exists(map.ExeConfigFilename))
                {
                    return settings;
                }

                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
                foreach (KeyValueConfigurationElement element in config.AppSettings.Settings)
                {
                    settings.Add(new SettingValue(element.Key, element.Value));
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[wcinstaller][settings]config file:" + e.Message);
            }
            return settings;
        }

        /// <summary>
        /// Sets the member that the setting names; returns true when that member is InstallPath.
        /// </summary>
        private static bool ApplySetting(SettingValue setting)
        {
            PropertyInfo property = typeof(InstallSettings).GetProperty(setting.Name,
                BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (property == null || property.GetSetMethod() == null)
            {
                Trace.WriteLine("[wcinstaller][settings]unknown setting:" + setting.Name);
                return false;
            }

            try
            {
                property.SetValue(null, Convert.ChangeType(setting.Value, property.PropertyType));
            }
            catch (Exception e)
            {
                Trace.WriteLine("[wcinstaller][settings]" + setting.Name + ":" + e.Message);
                return false;
            }
            return property.Name == "InstallPath";
        }
    }
}
