using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Obvilor
{
    static class Program
    {
        /// <summary>
        /// The Local\ prefix scopes both named objects to the current login session, and the
        /// "-lock" and "-wake" suffixes derive their names from this one string.
        /// </summary>
        const string Instance = @"Local\obvilor-window-7f3c";
        internal static EventWaitHandle Wake;

        [STAThread]
        static void Main(string[] args)
        {
            string invite = null;
            foreach (string arg in args ?? new string[0]) invite = InviteFrom(arg) ?? invite;

            // first is true only in the process that created the mutex and got initial ownership
            // of it.
            using (var one = new Mutex(true, Instance + "-lock", out bool first))
            {
            // Every launch opens the same named auto-reset event, so a Set from a later process
            // reaches the running one.
            Wake = new EventWaitHandle(false, EventResetMode.AutoReset, Instance + "-wake");
            if (!first)
            {
                // The invite is handed over before Wake is set, so it is already stored when the
                // signal arrives.
                if (invite != null) MainForm.LeaveInvite(invite);
                Wake.Set();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A crash in here must not vanish leaving a blank window for the
            // whole team to look at.
            Application.ThreadException += (s, e) => Crashed(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crashed(e.ExceptionObject as Exception);
            HostLog.Write("start: obvilor " + Application.ProductVersion + " on Windows " + Environment.OSVersion.Version + (Environment.Is64BitOperatingSystem ? " 64-bit" : ""));
            Application.Run(new MainForm(invite));
            HostLog.Write("closed");
            // This keeps the mutex reachable until the window has closed. The using block releases
            // it afterwards.
            GC.KeepAlive(one);
            }
        }

        /// <summary>
        /// Returns only the captured token starting with "gc2-", or null. It needs 8 to 2000 token
        /// characters and allows one optional trailing slash. Matching ignores case, but the
        /// returned token keeps its own casing. The 2100-character cap is checked before the regex
        /// runs.
        /// </summary>
        internal static string InviteFrom(string link)
        {
            if (link == null || link.Length > 2100) return null;
            var m = System.Text.RegularExpressions.Regex.Match(link.Trim(),
                "^obvilor://join/(gc2-[A-Za-z0-9_-]{8,2000})/?$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            return m.Success ? m.Groups[1].Value : null;
        }

        static void Crashed(Exception ex)
        {
            // Only the exception type, method name and HResult are logged, never the message text.
            HostLog.Write("window error: " + (ex == null ? "unknown" : ex.GetType().Name + " in " + (ex.TargetSite != null ? ex.TargetSite.Name : "?") + " (0x" + ex.HResult.ToString("X8") + ")"));
            // The crashed marker is written before the dialog blocks.
            HostLog.MarkCrashed("host: window error");
            Fail("Something went wrong in the obvilor window, and what you were doing may not have finished. Close obvilor and start it again.", "obvilor ran into a problem");
        }

        // A window that opens is not enough -- a blank page still says no to
        // the person. This puts the words in a window we cannot fail to render.
        internal static void Fail(string why) { Fail(why, "obvilor couldn't start"); }
        /// <summary>
        /// Enter and Esc both act as OK. Only the logs-folder button returns Yes.
        /// </summary>
        internal static void Fail(string why, string title)
        {
            HostLog.Write("told the person: " + title);
            using (var f = new Form
            {
                Text = title, FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false, MaximizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                AutoScaleMode = AutoScaleMode.Dpi, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Font = new Font("Segoe UI", 9.75f),
                Padding = new Padding(16)
            })
            {
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            panel.Controls.Add(new Label { Text = title, AutoSize = true, MaximumSize = new Size(440, 0), Font = new Font("Segoe UI", 11f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 6) });
            panel.Controls.Add(new Label { Text = why + "\n\nThe logs folder has what went wrong. You can send its files to the people who make obvilor.", AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(0, 0, 0, 16) });
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
            var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK, Padding = new Padding(8, 2, 8, 2) };
            var open = new Button { Text = "Open the logs folder", AutoSize = true, DialogResult = DialogResult.Yes, Padding = new Padding(8, 2, 8, 2) };
            buttons.Controls.Add(ok);
            // With right-to-left flow, OK, added first, sits at the right edge.
            buttons.Controls.Add(open);
            panel.Controls.Add(buttons);
            f.Controls.Add(panel);
            f.AcceptButton = ok;
            f.CancelButton = ok;
            // The folder is created first in case nothing has been logged yet. Any failure to open
            // it is ignored.
            if (f.ShowDialog() == DialogResult.Yes)
                try { Directory.CreateDirectory(HostLog.Dir); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + HostLog.Dir + "\"") { UseShellExecute = true }); } catch { }
            }
        }
    }

    static class HostLog
    {
        /// <summary>
        /// Uses LOCALCODE_DATA_DIR when it is set and non-empty, otherwise .localcode in the user
        /// profile, with "logs" appended to either.
        /// </summary>
        internal static readonly string Dir = Path.Combine(Environment.GetEnvironmentVariable("LOCALCODE_DATA_DIR") is string d && d.Length > 0 ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".localcode"), "logs");
        static readonly object Lock = new object();

        // The person's own name must never reach the log someone might send.
        static string Plain(string s)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The home path is replaced first, so a profile path containing the user name becomes
            // "~" rather than "[name]".
            if (!string.IsNullOrEmpty(home)) s = s.Replace(home, "~");
            string u = Environment.UserName;
            // Values shorter than three characters are left alone, so they don't rewrite every
            // matching pair of letters in a line.
            if (!string.IsNullOrEmpty(u) && u.Length >= 3) s = s.Replace(u, "[name]");
            string m = Environment.MachineName;
            if (!string.IsNullOrEmpty(m) && m.Length >= 3) s = s.Replace(m, "[name]");
            return s;
        }

        internal static void Write(string line)
        {
            lock (Lock)
            {
                // A logging failure is swallowed, so it can never raise an error of its own.
                try
                {
                    Directory.CreateDirectory(Dir);
                    var file = Path.Combine(Dir, "host.log");
                    var info = new FileInfo(file);
                    // 1 << 20 is 1,048,576 bytes. The size is checked before appending, so the
                    // file can grow slightly past it. Only one older file, host.log.1, is kept.
                    if (info.Exists && info.Length > 1 << 20)
                    {
                        var old = file + ".1";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(file, old);
                    }
                    // The timestamp is local time in invariant format, and the text is written as
                    // UTF-8 with no byte-order mark.
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " [windows app] " + Plain(line) + "\r\n", new System.Text.UTF8Encoding(false));
                }
                catch { }
            }
        }

        internal static void MarkCrashed(string why)
        {
            // Each call overwrites the marker with the latest reason.
            try { Directory.CreateDirectory(Dir); File.WriteAllText(Path.Combine(Dir, "crashed"), why + "\n"); } catch { }
        }
    }
}
