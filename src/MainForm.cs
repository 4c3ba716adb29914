/*
 * Shows a fixed-size window whose centred label names the invite being joined, and takes in later
 * invites. LeaveInvite writes an invite to a file. Each time Program.Wake is signalled, the window
 * reads and deletes that file, shows its invite, and comes to the front.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Obvilor
{
    class MainForm : Form
    {
        // A second start leaves its invite here for the window that is already open.
        static readonly string InviteFile = Path.Combine(Path.GetDirectoryName(HostLog.Dir), "invite");
        readonly Label invite = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11f) };
        RegisteredWaitHandle wait;

        internal MainForm(string invite)
        {
            Text = "obvilor";
            ClientSize = new Size(480, 160);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(this.invite);
            Join(invite);
        }

        internal static void LeaveInvite(string invite)
        {
            // The parent folder may not exist yet, so it is created first. WriteAllText overwrites
            // any earlier file, so only the latest invite waits.
            Directory.CreateDirectory(Path.GetDirectoryName(InviteFile));
            File.WriteAllText(InviteFile, invite);
        }

        void Join(string code) { invite.Text = code == null ? "No invite is open." : "Joining invite " + code; }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // This is registered once the handle exists because the callback uses BeginInvoke,
            // which needs one. A timeout of -1 never expires, and false keeps the wait registered
            // after each signal, so Woken is queued on the UI thread every time.
            wait = ThreadPool.RegisterWaitForSingleObject(Program.Wake, (s, t) => BeginInvoke((Action)Woken), null, -1, false);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Once this returns no wake is taken, and none is still on its way here.
            using (var done = new ManualResetEvent(false)) { wait.Unregister(done); done.WaitOne(); }
            base.OnFormClosed(e);
        }

        void Woken()
        {
            // If there is no file, the label is left as it is, but the window is still brought
            // forward.
            if (File.Exists(InviteFile))
            {
                Join(File.ReadAllText(InviteFile));
                File.Delete(InviteFile);
            }
            // A minimized window is restored before Activate so that it actually shows.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }
    }
}
