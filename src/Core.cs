/*
 * Installs a licensed program on the current user's account by activating a licence code, checking
 * the signed lease the server returns, then downloading a signed zip package and unpacking it into
 * a per-user folder. Run does the whole install: it gets and checks the licence, checks and
 * extracts the package, copies this program beside it, saves the server reply, and writes a
 * desktop shortcut and an uninstall registry entry. Update rereads the saved reply and calls Run
 * again with the code from that reply's lease. Uninstall removes what Run wrote, apart from the
 * data folder. TestRoot and ServerOverride, when set, redirect every folder and the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace ElreRio
{
    internal static class Core
    {
        /// <summary>
        /// When TestRoot is non-null, it replaces the root of every special folder used through
        /// Folder. When ServerOverride is non-null, Run uses it in place of Config.Server.
        /// </summary>
        public static string TestRoot, ServerOverride;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Run writes this key under HKCU and Uninstall deletes it, so both use this same path.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Config.UninstallKey;

        // In test mode TestRoot stands in for each special folder.
        private static string Folder(Environment.SpecialFolder f, string name) => Path.Combine(TestRoot ?? Environment.GetFolderPath(f), name);
        private static string InstallFolder => Folder(Environment.SpecialFolder.LocalApplicationData, Config.InstallDir);
        private static string LicenceFile => Path.Combine(Folder(Environment.SpecialFolder.ApplicationData, Config.DataDir), "licence.json");
        private static string Shortcut => Folder(Environment.SpecialFolder.DesktopDirectory, Config.ShortcutName + ".url");

        /// <summary>
        /// Keeps only letters and digits, then uppercases them; for example "ab-12 cd" becomes
        /// "AB12CD".
        /// </summary>
        public static string NormCode(string code) => new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        /// <summary>
        /// Lowercase hex of a SHA-256 hash, so it is 64 characters and stays the same on each call
        /// on the same machine. Run sends it to the server, and CheckLicence compares it with the
        /// lease's "device".
        /// </summary>
        private static string DeviceId() =>
            string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Config.Salt + Environment.MachineName)).Select(b => b.ToString("x2")));

        /// <summary>
        /// publicKey is the base64 of an encoded public key in the form PublicKeyFactory.CreateKey
        /// reads. A wrong signature returns false, while bad base64 throws.
        /// </summary>
        private static bool Verify(string publicKey, byte[] data, byte[] sig)
        {
            var signer = new Ed25519Signer();
            signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey)));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(sig);
        }

        // Checks a reply of the licence server and returns its lease.
        private static Dictionary<string, object> CheckLicence(string reply)
        {
            // If the reply has an "error" entry, that text becomes the exception message before
            // the lease is read.
            var r = Json.Deserialize<Dictionary<string, object>>(reply);
            if (r.ContainsKey("error")) throw new Exception((string)r["error"]);
            byte[] lease = Convert.FromBase64String((string)r["lease"]);
            // The signature covers the raw lease bytes, so the lease is parsed only after they
            // verify.
            if (!Verify(Config.LeasePublic, lease, Convert.FromBase64String((string)r["sig"]))) throw new Exception("The activation is not valid.");
            var l = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(lease));
            if ((string)l["app"] != Config.AppCode || (string)l["device"] != DeviceId()) throw new Exception("The activation is for another computer.");
            // Only a date strictly before today fails, so a lease that expires today still passes.
            if (DateTime.ParseExact((string)l["expires"], "yyyy-MM-dd", CultureInfo.InvariantCulture) < DateTime.Today)
                throw new Exception("The licence expired on " + l["expires"] + ".");
            return l;
        }

        // Copies this program into dir and returns the copy's path.
        private static string CopySelf(string dir)
        {
            // Both files are overwritten, so reinstalling into the same folder replaces the
            // earlier copy.
            string self = typeof(Core).Assembly.Location, exe = Path.Combine(dir, Config.PkgName + ".exe");
            File.Copy(self, exe, true);
            File.Copy(Path.Combine(Path.GetDirectoryName(self), "BouncyCastle.Cryptography.dll"), Path.Combine(dir, "BouncyCastle.Cryptography.dll"), true);
            return exe;
        }

        public static string Run(string code, string activation, string package, Action<string, int> prog)
        {
            // With an activation file, no server call is made, so the code may be empty.
            if (code == "" && activation == null) throw new Exception("Enter the licence code.");
            prog("Checking the licence", 0);
            string server = ServerOverride ?? Config.Server, reply;
            byte[] pkg;
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                reply = activation != null ? File.ReadAllText(activation)
                    : web.UploadString(server + "/activate", Json.Serialize(new { app = Config.AppCode, code, device = DeviceId() }));
                // The licence is checked before the package is fetched, so a rejected licence
                // stops the install before any download. The reply is kept so it can be saved
                // later.
                CheckLicence(reply);
                pkg = package != null ? File.ReadAllBytes(package) : web.DownloadData(server + "/packages/" + Config.PkgName);
            }
            // A package is the 64-byte signature of a zip, followed by that zip.
            byte[] zip = pkg.Skip(64).ToArray();
            // For example, a 1,000-byte package gives a 936-byte zip checked against its first 64
            // bytes.
            if (!Verify(Config.ReleasePublic, zip, pkg.Take(64).ToArray())) throw new Exception("The package is damaged or not genuine.");
            string dir = InstallFolder;
            using (var archive = new ZipArchive(new MemoryStream(zip)))
                for (int i = 0; i < archive.Entries.Count; i++)
                {
                    var entry = archive.Entries[i];
                    string to = Path.Combine(dir, entry.FullName);
                    // Progress spreads the entries over 10 to 89 with integer division; with 5
                    // entries it reports 10, 26, 42, 58 and 74.
                    prog(entry.FullName, 10 + 80 * i / archive.Entries.Count);
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    // An entry with an empty Name is a folder entry, so it only gets the folder
                    // created above.
                    if (entry.Name == "") continue;
                    using (var from = entry.Open())
                    using (var file = File.Create(to))
                        from.CopyTo(file);
                }
            // The version comes from the installed exe, so the package must contain
            // Config.ExeName.
            string exe = Path.Combine(dir, Config.ExeName), version = FileVersionInfo.GetVersionInfo(exe).FileVersion;
            string self = CopySelf(dir);
            Directory.CreateDirectory(Path.GetDirectoryName(LicenceFile));
            // The whole reply is saved, not just the lease, so Update can check its signature
            // again.
            File.WriteAllText(LicenceFile, reply);
            File.WriteAllText(Shortcut, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\n");
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", Config.Title);
                key.SetValue("DisplayVersion", version);
                // Uninstall runs the copy made by CopySelf inside the install folder, passing
                // /uninstall.
                key.SetValue("UninstallString", "\"" + self + "\" /uninstall");
            }
            prog(Config.Title + " " + version + " is installed.", 100);
            return version;
        }

        public static string Update(Action<string, int> prog)
        {
            if (!File.Exists(LicenceFile)) throw new Exception(Config.Title + " is not activated on this computer.");
            // The saved reply is checked again for signature, device and expiry, so an expired
            // licence stops the update. Then the code stored in its lease goes through a fresh
            // activation and download.
            return Run((string)CheckLicence(File.ReadAllText(LicenceFile))["code"], null, null, prog);
        }

        // The data folder, with the school's data and the licence, stays.
        public static void Uninstall()
        {
            if (Directory.Exists(InstallFolder)) Directory.Delete(InstallFolder, true);
            File.Delete(Shortcut);
            // Passing false means a missing key raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }

        // Runs this program from the temp folder, so that the install folder can be replaced or removed.
        public static bool RelaunchFromTemp(string[] args)
        {
            string temp = Path.Combine(Path.GetTempPath(), Config.PkgName);
            // Returns false when already running from the temp folder; true means a copy there has
            // been started.
            if (string.Equals(Path.GetDirectoryName(typeof(Core).Assembly.Location), temp, StringComparison.OrdinalIgnoreCase)) return false;
            Directory.CreateDirectory(temp);
            string exe = CopySelf(temp);
            bool mono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the copied exe is passed to mono as its first argument.
            Process.Start(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + string.Join(" ", args));
            return true;
        }
    }
}
