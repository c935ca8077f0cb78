/*
 * Shows one window that either installs with a typed licence code or updates using the saved
 * licence. The button runs Core.Run or Core.Update off the UI thread, and progress goes back to
 * the status label and bar through BeginInvoke. On success the window closes; on failure it shows
 * the error and enables the button again.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElreRio
{
    // The install or update window: job is "install" or "update".
    internal class Window : Form
    {
        public Window(string job)
        {
            Text = Config.Title;
            Width = 600;
            Height = 520;
            var about = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            // Each '|'-separated caption goes on its own line under the about text.
            about.Text = Config.About + "\r\n\r\n" + string.Join("\r\n", Config.Captions.Split('|'));
            var code = new TextBox { Dock = DockStyle.Top };
            var button = new Button { Text = job == "install" ? "Install" : "Update", Dock = DockStyle.Bottom };
            var bar = new ProgressBar { Dock = DockStyle.Bottom };
            var status = new Label { Dock = DockStyle.Bottom };
            // Docked controls are laid out from the last added to the first.
            Controls.Add(about);
            // Only install asks for a code, because update takes it from the saved licence.
            if (job == "install") Controls.AddRange(new Control[] { code, new Label { Text = "Licence code", Dock = DockStyle.Top } });
            Controls.AddRange(new Control[] { status, bar, button });
            // Core calls this from a worker thread, so the control updates are posted to the UI
            // thread without waiting.
            Action<string, int> prog = (t, p) => BeginInvoke((Action)(() => { status.Text = t; bar.Value = p; }));
            button.Click += async (s, e) =>
            {
                // Disabled while a job runs, so a second click cannot start a parallel install.
                button.Enabled = false;
                try
                {
                    string version = await Task.Run(() => job == "install" ? Core.Run(Core.NormCode(code.Text), null, null, prog) : Core.Update(prog));
                    MessageBox.Show(Config.Title + " " + version + " is ready.", Config.Title);
                    Close();
                }
                catch (Exception x)
                {
                    MessageBox.Show(x.Message, Config.Title);
                    button.Enabled = true;
                }
            };
        }
    }
}
