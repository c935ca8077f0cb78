/*
 * Reads the command line and picks one of four paths: a headless test run, an uninstall, an update
 * or an install. With /test, it works under a given test folder, may swap in a local server, runs
 * the chosen Core step and writes a log to result.txt in that folder. It returns 0 on success, 1
 * on an exception and 2 on bad test arguments. Without /test, it shows the standard Windows UI.
 * Uninstall and update first try RelaunchFromTemp and exit straight away if that call returns
 * true.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ElreRio
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var argList = args.ToList();
            // Returns the token after the first matching flag, or null if the flag is absent or is
            // the last token, e.g. "/code AB" gives "AB" but a trailing "/code" gives null.
            Func<string, string> argVal = n =>
            {
                int i = argList.FindIndex(x => x.Equals(n, StringComparison.OrdinalIgnoreCase));
                return i >= 0 && i + 1 < argList.Count ? argList[i + 1] : null;
            };
            Func<string, bool> argHas = n => argList.Any(x => x.Equals(n, StringComparison.OrdinalIgnoreCase));

            if (argHas("/test"))
            {
                Core.TestRoot = argVal("/test");
                // A /test flag with no folder after it ends with exit code 2 before anything is
                // created.
                if (string.IsNullOrEmpty(Core.TestRoot)) return 2;
                Directory.CreateDirectory(Core.TestRoot);
                string server = argVal("/server");
                if (server != null)
                {
                    if (!server.StartsWith("http://127.0.0.1:") && !server.StartsWith("http://localhost:")) return 2;
                    Core.ServerOverride = server.TrimEnd('/');
                }
                var log = new StringBuilder();
                // Only start (p <= 0) and finish (p == 100) messages are logged; a step reported
                // at 50 is dropped.
                Action<string, int> prog = (t, p) => { if (p <= 0 || p == 100) log.AppendLine(t); };
                try
                {
                    // /uninstall takes precedence over /update, and with neither flag it installs,
                    // passing an empty code to NormCode when /code is missing.
                    if (argHas("/uninstall")) Core.Uninstall();
                    else if (argHas("/update")) log.AppendLine("version " + Core.Update(prog));
                    else log.AppendLine("version " + Core.Run(Core.NormCode(argVal("/code") ?? ""), argVal("/activation"), argVal("/package"), prog));
                    log.AppendLine("OK");
                    File.WriteAllText(Path.Combine(Core.TestRoot, "result.txt"), log.ToString());
                    return 0;
                }
                catch (Exception e)
                {
                    // result.txt is written on failure too, so it keeps the lines logged before
                    // the error message.
                    log.AppendLine("ERROR " + e.Message);
                    File.WriteAllText(Path.Combine(Core.TestRoot, "result.txt"), log.ToString());
                    return 1;
                }
            }

            Application.EnableVisualStyles();
            if (argHas("/uninstall"))
            {
                // If RelaunchFromTemp returns true, this process exits with 0 and does nothing
                // else.
                if (Core.RelaunchFromTemp(new[] { "/uninstall" })) return 0;
                if (MessageBox.Show("Remove " + Config.Title + " from this computer?\n\nSchool data, backups and the licence stay safe on this computer.",
                    Config.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
                // An error during removal is shown in a message box and the process returns 1.
                try { Core.Uninstall(); MessageBox.Show(Config.Title + " was removed. School data was not touched.", Config.Title); return 0; }
                catch (Exception e) { MessageBox.Show(e.Message, Config.Title); return 1; }
            }
            if (argHas("/update"))
            {
                if (Core.RelaunchFromTemp(new[] { "/update" })) return 0;
                Application.Run(new Window("update"));
                return 0;
            }
            Application.Run(new Window("install"));
            return 0;
        }
    }
}
