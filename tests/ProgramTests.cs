/*
 * Runs Program.Main through reflection on a separate STA thread and checks what can be seen from
 * outside. That covers the window's label, the host log and crash marker under a temporary data
 * folder, and passing an invite to a window that is already open. Tests run one at a time because
 * they share that folder, its log file and Application.OpenForms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Obvilor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    /// <summary>
    /// A new GUID for each run keeps these files apart from real data and from earlier runs.
    /// </summary>
    static readonly string Data = Path.Combine(Path.GetTempPath(), "obvilor-tests-" + Guid.NewGuid().ToString("N"));
    static readonly string Log = Path.Combine(Data, "logs", "host.log");

    /// <summary>
    /// LOCALCODE_DATA_DIR points at the temporary folder before any test body runs. Log expects the
    /// host log under its logs subfolder.
    /// </summary>
    static ProgramTests() { Environment.SetEnvironmentVariable("LOCALCODE_DATA_DIR", Data); }

    /// <summary>
    /// Main is not public, so it is found by reflection. The link is passed as the only element of
    /// args, so a null link gives an array holding null.
    /// </summary>
    static void Main(string link) { typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { link } }); }

    static void Until(Func<bool> done)
    {
        // Polls every 50 ms and fails after 200 tries, which is about ten seconds.
        for (int i = 0; !done(); i++) { Assert.True(i < 200, "timed out"); Thread.Sleep(50); }
    }

    static Form Find(string title) { return Application.OpenForms.Cast<Form>().FirstOrDefault(o => o.Text == title); }

    static Form Window(string title)
    {
        Form f = null;
        // The assignment inside the condition keeps the form that was found.
        Until(() => (f = Find(title)) != null);
        return f;
    }

    /// <summary>
    /// Recursive, so it covers the whole tree, with each control's descendants coming before the
    /// control itself.
    /// </summary>
    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(o => All(o).Concat(new[] { o })); }

    /// <summary>
    /// Goes through Invoke because the form belongs to the thread running Main. In MainForm, the
    /// first control is the invite label.
    /// </summary>
    static string Shown(Form f) { return (string)f.Invoke((Func<string>)(() => f.Controls[0].Text)); }

    // The first start runs on a thread of its own, as the program's one window.
    static Thread Start(string link)
    {
        var t = new Thread(() => Main(link));
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return t;
    }

    static void Close(Form f, Thread t)
    {
        // Close runs on the form's own thread. The Join checks that Main returned within ten
        // seconds.
        f.Invoke((Action)f.Close);
        Assert.True(t.Join(10000));
    }

    [Fact]
    public void StartWithLinkShowsItsInviteAndLogsStartAndClose()
    {
        // Deleting the log first makes its last line come from this run's close.
        if (File.Exists(Log)) File.Delete(Log);
        var t = Start("obvilor://join/gc2-first-invite");
        var f = Window("obvilor");
        Until(() => Shown(f).Contains("gc2-first-invite"));
        Close(f, t);
        var lines = File.ReadAllLines(Log);
        Assert.Contains(lines, l => l.Contains("start: obvilor"));
        Assert.EndsWith("closed", lines.Last());
    }

    [Fact]
    public void SecondStartHandsItsInviteToTheOpenWindow()
    {
        var t = Start("obvilor://join/gc2-first-invite");
        var f = Window("obvilor");
        // This runs on the test thread while f is open, and the test expects the second invite to
        // reach f.
        Main("obvilor://join/gc2-second-invite");
        Until(() => Shown(f).Contains("gc2-second-invite"));
        Close(f, t);
    }

    [Fact]
    public void CrashInTheWindowIsLoggedMarkedAndTold()
    {
        var t = Start(null);
        var f = Window("obvilor");
        // Raised on the window's own thread, as an unhandled exception in a UI event would be.
        f.BeginInvoke((Action)(() => Application.OnThreadException(new InvalidOperationException())));
        const string title = "obvilor ran into a problem";
        var told = Window(title);
        Assert.Contains(File.ReadAllLines(Log), l => l.Contains("window error: InvalidOperationException"));
        Assert.Equal("host: window error\n", File.ReadAllText(Path.Combine(Data, "logs", "crashed")));
        // Under Mono, Application.ThreadException keeps the handler of each earlier start in this process: each tells once.
        for (; told != null; told = Find(title))
        {
            told.Invoke((Action)(() => All(told).OfType<Button>().Single(b => b.Text == "Open the logs folder").PerformClick()));
            Until(() => told.IsDisposed);
            // An empty Invoke lets f's thread work through its queue before Find looks again.
            f.Invoke((Action)(() => { }));
        }
        Close(f, t);
    }

    [Fact]
    public void InviteFromTakesOnlyGoodLinks()
    {
        // Leading spaces, a trailing slash and an upper-case scheme are accepted. A six-character
        // code, a gc1 prefix, another scheme, an over-long code and null all give null.
        Assert.Equal("gc2-abcd1234", Program.InviteFrom("obvilor://join/gc2-abcd1234"));
        Assert.Equal("gc2-abcd1234", Program.InviteFrom(" obvilor://join/gc2-abcd1234/"));
        Assert.Equal("gc2-abcd1234", Program.InviteFrom("OBVILOR://JOIN/gc2-abcd1234"));
        Assert.Null(Program.InviteFrom("obvilor://join/gc2-abc123"));
        Assert.Null(Program.InviteFrom("obvilor://join/gc1-abcd1234"));
        Assert.Null(Program.InviteFrom("https://join/gc2-abcd1234"));
        Assert.Null(Program.InviteFrom("obvilor://join/gc2-" + new string('a', 2100)));
        Assert.Null(Program.InviteFrom(null));
    }

    [Fact]
    public void HostLogHidesThePersonAndRollsOver()
    {
        HostLog.Write("at " + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + " by " + Environment.UserName + " on " + Environment.MachineName);
        // Names under three letters stay: they would stand for any word in the log.
        Func<string, string> hidden = n => n.Length >= 3 ? "[name]" : n;
        // The profile path becomes ~, and names of three or more letters become [name].
        Assert.EndsWith("at ~ by " + hidden(Environment.UserName) + " on " + hidden(Environment.MachineName), File.ReadAllLines(Log).Last());
        // A 1 MiB line makes the next write roll host.log over to host.log.1, leaving only "after"
        // in the new log.
        HostLog.Write(new string('x', 1 << 20));
        HostLog.Write("after");
        Assert.True(File.Exists(Log + ".1"));
        Assert.EndsWith("after", File.ReadAllLines(Log).Single());
    }
}
