/*
 * Checks how InstallSettings.ConfigureInstall combines three sources: a .config file next to a
 * fake exe path, the command-line SettingValue list, and an uninstall registry entry holding
 * InstallLocation. Each test gets its own temp folder and a random product name, so the registry
 * entries it writes don't clash with real ones, and Dispose removes them. Test parallelization is
 * turned off because every test changes InstallSettings' static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WCClientInstaller.Tests
{
    public class InstallSettingsTests : IDisposable
    {
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "wcitest-" + Guid.NewGuid().ToString("N"));
        private readonly string mProduct = "WCClientInstallerTest" + Guid.NewGuid().ToString("N");

        public InstallSettingsTests()
        {
            Directory.CreateDirectory(mDir);
            // The exe path lies inside the temp folder, and the first test writes
            // WCClientInstaller.exe.config beside it and expects its values to be used.
            InstallSettings.DecodeAppExeName(Path.Combine(mDir, "WCClientInstaller.exe"));
            InstallSettings.InstallTempRoot = mDir + "\\temp";
        }

        public void Dispose()
        {
            // ProductName is set back to this test's random name first, so the uninstall entry
            // deleted below is this test's own.
            InstallSettings.ProductName = mProduct;
            InstallSettings.UseProxy = false;
            InstallUtils.DeleteUninstallRegVaue();
            Directory.Delete(mDir, true);
        }

        [Fact]
        public void ConfigureInstallAppliesConfigThenCommandLineThenInstalledLocation()
        {
            File.WriteAllText(Path.Combine(mDir, "WCClientInstaller.exe.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                "<add key=\"ProductName\" value=\"" + mProduct + "\" />" +
                "<add key=\"dbtype\" value=\"1\" />" +
                "<add key=\"Publisher\" value=\"From config\" />" +
                "</appSettings></configuration>");
            // The entry is written under the random name, and ProductName is then changed away
            // from it. The asserts can only pass if the config file's ProductName is applied
            // before the installed location is looked up.
            InstallSettings.ProductName = mProduct;
            InstallUtils.AddUninstallRegVaue("InstallLocation", "C:\\Program Files\\Installed");
            InstallSettings.ProductName = "Windows Client";

            // The lower-case publisher still overrides the config file's Publisher, and the
            // unknown setting is expected to be passed over without failing the call.
            InstallSettings.ConfigureInstall(new List<SettingValue>
            {
                new SettingValue("publisher", "From command line"),
                new SettingValue("NoSuchSetting", "x"),
                new SettingValue("UseProxy", "true"),
            });

            Assert.Equal(mProduct, InstallSettings.ProductName);
            Assert.Equal(1, InstallSettings.DBType);
            Assert.Equal("From command line", InstallSettings.Publisher);
            Assert.True(InstallSettings.UseProxy);
            // An InstallLocation was found, so the run is not a new installation and InstallPath
            // takes that location.
            Assert.False(InstallSettings.NewInstallation);
            Assert.Equal("C:\\Program Files\\Installed", InstallSettings.InstallPath);
            Assert.True(Directory.Exists(InstallSettings.InstallTempRoot));
        }

        [Fact]
        public void ConfigureInstallWithoutInstalledProgramIsNewAndAGivenInstallPathWins()
        {
            InstallSettings.ProductName = mProduct;
            InstallSettings.DBType = 0;
            // An unparsable DBType is expected to leave the earlier 0 in place; with no registry
            // entry, the install counts as new and the path ends with the product name.
            InstallSettings.ConfigureInstall(new List<SettingValue> { new SettingValue("DBType", "not a number") });
            Assert.True(InstallSettings.NewInstallation);
            Assert.EndsWith("\\" + mProduct, InstallSettings.InstallPath);
            Assert.Equal(0, InstallSettings.DBType);

            InstallUtils.AddUninstallRegVaue("InstallLocation", "C:\\Program Files\\Installed");
            // A command-line installpath wins even when an installed location exists.
            InstallSettings.ConfigureInstall(new List<SettingValue> { new SettingValue("installpath", "D:\\Chosen") });
            Assert.False(InstallSettings.NewInstallation);
            Assert.Equal("D:\\Chosen", InstallSettings.InstallPath);
        }
    }
}
