/*
 * Exercises InstallUtils against the real file system, registry and network. The tests cover
 * unpacking and copying the embedded package, registry records, COM and shell extension
 * registration, recursive deletion, downloading through an authenticating proxy, string
 * encryption, branding patches and running commands. Each test works under a fresh temp folder and
 * a random product name, so the registry keys it touches are its own. Dispose deletes the
 * uninstall, product and autostart entries and the folder even when a test fails midway. The
 * asserts expect most calls to return null on success and non-null on failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace WCClientInstaller.Tests
{
    public class InstallUtilsTests : IDisposable
    {
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "wcitest-" + Guid.NewGuid().ToString("N"));
        private readonly string mProduct = "WCClientInstallerTest" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// The calls that take this worker can call ReportProgress on it, which throws unless
        /// WorkerReportsProgress is true.
        /// </summary>
        private readonly BackgroundWorker mWorker = new BackgroundWorker { WorkerReportsProgress = true };

        public InstallUtilsTests()
        {
            Directory.CreateDirectory(mDir);
            InstallSettings.DecodeAppExeName(Path.Combine(mDir, "WCClientInstaller.exe"));
            InstallSettings.ProductName = mProduct;
            // InstallPath and the temp root sit inside the test folder, so Dispose's recursive
            // delete removes whatever the tests write there.
            InstallSettings.InstallPath = mDir + "\\install";
            InstallSettings.InstallTempRoot = mDir + "\\temp";
        }

        public void Dispose()
        {
            InstallSettings.ProductName = mProduct;
            InstallSettings.UseProxy = false;
            InstallUtils.DeleteUninstallRegVaue();
            InstallUtils.DeleteGladRegValue();
            InstallUtils.DeleteAutoStart();
            Directory.Delete(mDir, true);
        }

        /// <summary>
        /// Reads the 64-bit registry view explicitly, so the asserts look where the values land; it
        /// returns null for a missing key or value.
        /// </summary>
        private static object Read(RegistryHive hive, string keyPath, string name)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(keyPath))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        [Fact]
        public void NewInstallationUnzipsTheEmbeddedPackageAndCopiesItIntoTheInstallFolder()
        {
            Directory.CreateDirectory(InstallSettings.InstallTempRoot);
            // The package is a manifest resource, copied to BasePackagePath first because
            // UnzipFile takes a file path.
            using (Stream stream = typeof(InstallUtils).Assembly.GetManifestResourceStream("WCClientInstaller.package.WindowsPkg.zip"))
            using (FileStream file = File.Create(InstallSettings.BasePackagePath))
            {
                stream.CopyTo(file);
            }

            Assert.Null(InstallUtils.UnzipFile(InstallSettings.BasePackagePath, InstallSettings.InstallTempRoot, mWorker));
            // mTotalFiles is a static count set by UnzipFile; the embedded package is expected to
            // hold two files, README.txt among them.
            Assert.Equal(2, InstallUtils.mTotalFiles);
            // A nested folder is added after unzipping to show that CopyFolder recreates
            // subfolders, not only top-level files.
            Directory.CreateDirectory(InstallSettings.UnzippedBasePackagePath + "\\sub");
            File.WriteAllText(InstallSettings.UnzippedBasePackagePath + "\\sub\\nested.txt", "nested");

            Assert.Null(InstallUtils.CopyFolder(mWorker, InstallSettings.UnzippedBasePackagePath, InstallSettings.InstallPath));
            Assert.True(File.Exists(InstallSettings.InstallPath + "\\README.txt"));
            Assert.Equal("nested", File.ReadAllText(InstallSettings.InstallPath + "\\sub\\nested.txt"));

            Assert.Null(InstallUtils.CopyFile(InstallSettings.InstallPath + "\\sub\\nested.txt", InstallSettings.InstallPath + "\\copy.txt", mWorker));
            Assert.Equal("nested", File.ReadAllText(InstallSettings.InstallPath + "\\copy.txt"));

            // copy.txt is plain text, not a zip, so UnzipFile must report failure rather than
            // throw.
            Assert.NotNull(InstallUtils.UnzipFile(InstallSettings.InstallPath + "\\copy.txt", InstallSettings.InstallTempRoot, mWorker));
        }

        [Fact]
        public void InstalledProgramRecordsAreWrittenAndRemoved()
        {
            string uninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + mProduct;
            string runKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
            // The Run value points at a different shell binary on ARM, and its expected data is
            // that path in quotes.
            string shell = InstallSettings.IsARM ? InstallSettings.WindowsClientShellBinPath : InstallSettings.ClientShellBinPath;

            Assert.Null(InstallUtils.AddUninstallRegVaue("DisplayName", mProduct));
            // NoModify is passed as an int and read back as the int 1, so its integer type is kept
            // rather than turned into a string.
            Assert.Null(InstallUtils.AddUninstallRegVaue("NoModify", 1));
            Assert.Null(InstallUtils.AddGladRegValue("Product", mProduct));
            Assert.Null(InstallUtils.AddGladBrandingRegValue("222", "#123456"));
            Assert.Null(InstallUtils.AddToAutoStart());

            Assert.Equal(mProduct, Read(RegistryHive.LocalMachine, uninstallKey, "DisplayName"));
            Assert.Equal(1, Read(RegistryHive.LocalMachine, uninstallKey, "NoModify"));
            Assert.Equal(mProduct, Read(RegistryHive.LocalMachine, "SOFTWARE\\" + mProduct, "Product"));
            Assert.Equal("#123456", Read(RegistryHive.LocalMachine, "SOFTWARE\\" + mProduct + "\\Branding", "222"));
            Assert.Equal("\"" + shell + "\"", Read(RegistryHive.LocalMachine, runKey, mProduct));

            // Deleting the product key must also remove its Branding subkey, which the second read
            // below checks.
            Assert.Null(InstallUtils.DeleteUninstallRegVaue());
            Assert.Null(InstallUtils.DeleteGladRegValue());
            Assert.Null(InstallUtils.DeleteAutoStart());
            Assert.Null(Read(RegistryHive.LocalMachine, uninstallKey, "DisplayName"));
            Assert.Null(Read(RegistryHive.LocalMachine, "SOFTWARE\\" + mProduct + "\\Branding", "222"));
            Assert.Null(Read(RegistryHive.LocalMachine, runKey, mProduct));
        }

        [Fact]
        public void ShellExtensionsAreRegisteredAndUnregistered()
        {
            // Fresh GUIDs in braces form, so registration writes keys no other component uses and
            // the test can check each one is removed.
            string clsid = Guid.NewGuid().ToString("B");
            string plainClsid = Guid.NewGuid().ToString("B");
            string overlayClsid = Guid.NewGuid().ToString("B");
            string typeLib = Guid.NewGuid().ToString("B");
            string appId = Guid.NewGuid().ToString("B");
            string plainAppId = Guid.NewGuid().ToString("B");
            string overlayAppId = Guid.NewGuid().ToString("B");
            string progId = mProduct + ".Handler";
            string overlayKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\" + mProduct + " Icon Overlay";
            string shellexKey = "Directory\\shellex\\ContextMenuHandlers\\Open with " + mProduct;

            Assert.Null(InstallUtils.RegisterCOMModule(progId, clsid, typeLib, appId, "Handler", "C:\\Handler.dll"));
            // A null type library is passed for the plain module, and the test then expects no
            // TypeLib subkey.
            Assert.Null(InstallUtils.RegisterCOMModule(mProduct + ".Plain", plainClsid, null, plainAppId, "Plain", "C:\\Plain.dll"));
            Assert.Null(InstallUtils.RegisterShellExtension("Directory", "ContextMenuHandlers", "Open with " + mProduct, clsid));
            Assert.Null(InstallUtils.RegisterIconOverlay(mProduct + ".Overlay", overlayClsid, typeLib, overlayAppId, mProduct + " Icon Overlay", "C:\\Overlay.dll"));

            // An empty value name reads the key's default value.
            Assert.Equal("Handler", Read(RegistryHive.ClassesRoot, "CLSID\\" + clsid, ""));
            Assert.Equal(appId, Read(RegistryHive.ClassesRoot, "CLSID\\" + clsid, "AppID"));
            Assert.Equal("C:\\Handler.dll", Read(RegistryHive.ClassesRoot, "CLSID\\" + clsid + "\\InprocServer32", ""));
            Assert.Equal("Apartment", Read(RegistryHive.ClassesRoot, "CLSID\\" + clsid + "\\InprocServer32", "ThreadingModel"));
            Assert.Equal(progId, Read(RegistryHive.ClassesRoot, "CLSID\\" + clsid + "\\ProgID", ""));
            Assert.Equal(typeLib, Read(RegistryHive.ClassesRoot, "CLSID\\" + clsid + "\\TypeLib", ""));
            Assert.Equal(clsid, Read(RegistryHive.ClassesRoot, progId + "\\CLSID", ""));
            Assert.Equal("Handler", Read(RegistryHive.ClassesRoot, "AppID\\" + appId, ""));
            Assert.Equal("C:\\Plain.dll", Read(RegistryHive.ClassesRoot, "CLSID\\" + plainClsid + "\\InprocServer32", ""));
            Assert.Null(Read(RegistryHive.ClassesRoot, "CLSID\\" + plainClsid + "\\TypeLib", ""));
            Assert.Equal(clsid, Read(RegistryHive.ClassesRoot, shellexKey, ""));
            // The overlay identifier goes under HKEY_LOCAL_MACHINE, while its CLSID goes under
            // HKEY_CLASSES_ROOT like the other modules.
            Assert.Equal(overlayClsid, Read(RegistryHive.LocalMachine, overlayKey, ""));
            Assert.Equal("C:\\Overlay.dll", Read(RegistryHive.ClassesRoot, "CLSID\\" + overlayClsid + "\\InprocServer32", ""));

            Assert.Null(InstallUtils.UnRegisterCOMModule(progId, clsid, typeLib, appId, "Handler", "C:\\Handler.dll"));
            Assert.Null(InstallUtils.UnRegisterCOMModule(mProduct + ".Plain", plainClsid, null, plainAppId, "Plain", "C:\\Plain.dll"));
            Assert.Null(InstallUtils.UnRegisterShellExtension("Directory", "ContextMenuHandlers", "Open with " + mProduct, clsid));
            Assert.Null(InstallUtils.UnRegisterIconOverlay(mProduct + ".Overlay", overlayClsid, typeLib, overlayAppId, mProduct + " Icon Overlay", "C:\\Overlay.dll"));

            // Read returns null when either the key or its default value is gone, so these check
            // that each registered entry has been removed.
            Assert.Null(Read(RegistryHive.ClassesRoot, "CLSID\\" + clsid, ""));
            Assert.Null(Read(RegistryHive.ClassesRoot, progId + "\\CLSID", ""));
            Assert.Null(Read(RegistryHive.ClassesRoot, "AppID\\" + appId, ""));
            Assert.Null(Read(RegistryHive.ClassesRoot, "CLSID\\" + plainClsid, ""));
            Assert.Null(Read(RegistryHive.ClassesRoot, shellexKey, ""));
            Assert.Null(Read(RegistryHive.LocalMachine, overlayKey, ""));
            Assert.Null(Read(RegistryHive.ClassesRoot, "CLSID\\" + overlayClsid, ""));
        }

        [Fact]
        public void UninstallDeletesTheNestedInstallFolder()
        {
            // Two levels of folders with files at the top and bottom, so the delete must recurse
            // before it can remove InstallPath itself.
            Directory.CreateDirectory(InstallSettings.InstallPath + "\\a\\b");
            File.WriteAllText(InstallSettings.InstallPath + "\\top.txt", "top");
            File.WriteAllText(InstallSettings.InstallPath + "\\a\\b\\deep.txt", "deep");

            Assert.Null(InstallUtils.DeleteFolderRecur(mWorker, InstallSettings.InstallPath));
            Assert.False(Directory.Exists(InstallSettings.InstallPath));
        }

        [Fact]
        public void DownloadGoesThroughTheProxyWithItsCredentials()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            List<string> requests = new List<string>();
            // The fake proxy runs on its own thread because DownloadFile blocks until the response
            // arrives.
            Thread server = new Thread(() => ServeAsProxy(listener, requests));
            server.Start();
            InstallSettings.UseProxy = true;
            InstallSettings.PorxyAddr = "127.0.0.1";
            InstallSettings.ProxyPort = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            InstallSettings.ProxyUser = "proxyuser";
            InstallSettings.ProxyPwd = "proxypwd";
            InstallSettings.ProxyByPass = "";
            string dest = Path.Combine(mDir, "download.bin");

            // The .invalid domain never resolves, so the bytes can only come through the proxy.
            // The first request gets a 407, and the download is expected to retry with Basic
            // credentials.
            Assert.Null(InstallUtils.DownloadFile("http://client.invalid/package.zip", dest, mWorker));
            Assert.True(server.Join(10000));
            Assert.Equal("proxied bytes", File.ReadAllText(dest));
            // A request sent to a proxy carries the full URL on its request line, not just the
            // path.
            Assert.StartsWith("GET http://client.invalid/package.zip ", requests.Last());
            // Basic credentials are base64 of user:password; requests.Last() is the request that
            // got the 200 answer.
            Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("proxyuser:proxypwd")), requests.Last());

            listener.Stop();
            // With the listener stopped, the connection is refused and DownloadFile is expected to
            // return an error.
            Assert.NotNull(InstallUtils.DownloadFile("http://client.invalid/package.zip", dest, mWorker));
        }

        /// <summary>
        /// Asks for credentials until a request brings them, then answers with the file's bytes.
        /// </summary>
        private static void ServeAsProxy(TcpListener listener, List<string> requests)
        {
            // Serves at most three connections, and returns after the first authorized one so that
            // server.Join can finish.
            for (int i = 0; i < 3; i++)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // A read that waits longer than ten seconds throws, so a stalled client can't
                    // hold the server thread forever.
                    client.ReceiveTimeout = 10000;
                    NetworkStream stream = client.GetStream();
                    StringBuilder head = new StringBuilder();
                    // Reads one byte at a time up to the blank line that ends the headers; these
                    // GET requests carry no body, so nothing after it is needed.
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        head.Append((char)stream.ReadByte());
                    }
                    requests.Add(head.ToString());

                    // Any request with a Proxy-Authorization header is accepted; the test checks
                    // the credentials afterwards.
                    bool authorized = head.ToString().Contains("Proxy-Authorization:");
                    // Content-Length 13 matches the 13 bytes of "proxied bytes". Connection: close
                    // makes the client open a new connection for its retry, which is why each loop
                    // pass accepts a new client.
                    string response = authorized
                        ? "HTTP/1.1 200 OK\r\nContent-Length: 13\r\nConnection: close\r\n\r\nproxied bytes"
                        : "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"test\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                    byte[] bytes = Encoding.ASCII.GetBytes(response);
                    stream.Write(bytes, 0, bytes.Length);
                    if (authorized)
                    {
                        return;
                    }
                }
            }
        }

        [Fact]
        public void DatabaseSettingsAreEncryptedAndDecryptWithTheSameKey()
        {
            // Three newline-separated fields; the password is the text that must not appear in
            // clear in the result.
            string plain = "5432\npostgres\nsecret-password";
            byte[] data = Convert.FromBase64String(InstallUtils.EncryptString(plain, "test-key"));
            Assert.DoesNotContain("secret-password", Encoding.UTF8.GetString(data));

            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                // The layout the test expects: the key is the SHA-256 of the UTF-8 passphrase, the
                // first 16 bytes are the IV, and the rest is CBC ciphertext with PKCS7 padding
                // (Aes defaults). Example: the 29-byte text pads to 32 bytes, so the decoded data
                // is 48 bytes.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes("test-key"));
                aes.IV = data.Take(16).ToArray();
                byte[] cipher = data.Skip(16).ToArray();
                byte[] decrypted = aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
                Assert.Equal(plain, Encoding.UTF8.GetString(decrypted));
            }
        }

        [Fact]
        public void BrandingReplacesTheFilesItHoldsAndTheEula()
        {
            // The branding folder sits next to the exe path that the constructor set.
            string branding = Path.Combine(mDir, "branding");
            Directory.CreateDirectory(branding);
            File.WriteAllText(Path.Combine(mDir, "client.exe"), "original");
            File.WriteAllText(Path.Combine(mDir, "mmc.exe"), "original");
            // ResEula is expected to be null before the branding folder holds eula.rtf, and to
            // hold that file's ASCII bytes at the end.
            Assert.Null(InstallUtils.ResEula);

            File.WriteAllText(Path.Combine(branding, "301"), "branded");
            File.WriteAllText(Path.Combine(branding, "eula.rtf"), "{\\rtf1 branded eula}");

            // Id 301 has a file in branding, so client.exe is replaced. Id 302 has none, so
            // mmc.exe keeps its content and the call still returns null.
            Assert.Null(InstallUtils.PatchFileWithId(301, Path.Combine(mDir, "client.exe")));
            Assert.Null(InstallUtils.PatchFileWithId(302, Path.Combine(mDir, "mmc.exe")));
            Assert.Equal("branded", File.ReadAllText(Path.Combine(mDir, "client.exe")));
            Assert.Equal("original", File.ReadAllText(Path.Combine(mDir, "mmc.exe")));
            Assert.Equal(Encoding.ASCII.GetBytes("{\\rtf1 branded eula}"), InstallUtils.ResEula);
        }

        [Fact]
        public void CommandsRunWithTheirOutputCollectedAndFailuresReported()
        {
            StringBuilder output = new StringBuilder();
            // The started process is returned and its output lines collect in the builder; the
            // test waits for exit before reading it and normalises line endings.
            Process process = InstallUtils.RunCmdWithOutput("/bin/sh", "-c \"echo first; echo second\"", output);
            Assert.NotNull(process);
            process.WaitForExit();
            Assert.Equal("first\nsecond\n", output.ToString().Replace("\r\n", "\n"));

            // A program that does not exist makes it return null instead of throwing.
            Assert.Null(InstallUtils.RunCmdWithOutput(Path.Combine(mDir, "no-such-program"), "", output));
            // A driver folder that was never created is expected to give a non-null error result.
            Assert.NotNull(InstallUtils.InstallGladrDriverWithPath(mDir + "\\gladr"));
        }
    }
}
