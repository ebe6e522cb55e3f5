using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TALDARIO.PostalInventory;
using TALDARIO.PostalInventory.Native;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the real MainForm on an STA thread; each step answers the next modal form (dialog, message box, file dialog, preview) that opens.
public static class Ui
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "postal-inventory-tests");

    // A fresh store in a temp folder: the user's own data file and Desktop are never touched.
    public static PostalDatabase Fresh()
    {
        // Must be set before Initialize so the repository resolves its data file and Desktop under
        // Root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Root, "Desktop"));
        // Deletes the previous test's data, Desktop and exported files.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Path.Combine(Root, "Desktop")); // Mono's file dialogs ignore Open/Save while their start folder (kept in ~/.mono) is missing.
        (typeof(Repository).GetField("backgroundSync", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) as IDisposable)?.Dispose();
        // The previous background sync is disposed first so two timers never run against the same
        // static repository.
        Repository.Initialize();
        return Repository.DB;
    }

    public static void Run(Action<MainForm> body, params Action<Form>[] steps)
    {
        Exception error = null;
        var queue = new Queue<Action<Form>>(steps);
        var thread = new Thread(() =>
        {
            try
            {
                var form = new MainForm();
                form.Show();
                var handled = new HashSet<Form>();
                var timer = new System.Windows.Forms.Timer { Interval = 150 };
                timer.Tick += (s, e) =>
                {
                    // LastOrDefault takes the most recently opened form. The handled set answers
                    // each form once, even while it is still visible after its step runs.
                    var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != form && f.Visible && !handled.Contains(f));
                    if (top == null) return;
                    handled.Add(top);
                    // Any form opening after the steps run out fails the test and reports its
                    // caption and text.
                    var step = queue.Count > 0 ? queue.Dequeue() : f => throw new Exception("Unexpected dialog: " + Message(f));
                    // Posted, not called: a step may open the next modal form, and Mono does not re-enter a busy timer.
                    top.BeginInvoke((MethodInvoker)(() =>
                    {
                        try { step(top); }
                        catch (Exception ex) { error = error ?? ex; top.Close(); }
                    }));
                };
                timer.Start();
                body(form);
                // WaitFor pumps messages, so timer ticks keep answering dialogs while this waits
                // for every step to be used and every other form to close.
                WaitFor(() => queue.Count == 0 && !Application.OpenForms.Cast<Form>().Any(f => f != form && f.Visible));
                timer.Stop();
                form.Close();
            }
            catch (Exception ex) { error = error ?? (ex is TargetInvocationException ? ex.InnerException : ex); }
        });
        // WinForms dialogs need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Caps a hung UI at 90 seconds instead of blocking the test run.
        Assert.True(thread.Join(90000), "UI test timed out");
        if (error != null) throw new Exception(error.Message, error);
        // Steps left over mean some expected dialogs never opened.
        Assert.True(queue.Count == 0, queue.Count + " expected dialog(s) never opened");
    }

    // Waits out the first background sync that Initialize schedules, so that it cannot land in the middle of a test.
    public static void AfterFirstSync()
    {
        bool done = false;
        Action<bool, string> seen = (online, text) => done = true;
        Repository.OnSyncStatusChanged += seen;
        WaitFor(() => done);
        Repository.OnSyncStatusChanged -= seen;
    }

    // The folder the web bridge serves and writes under (beside the exe).
    public static string WebRoot
    {
        get { return (string)typeof(LocalWebServer).GetField("webRoot", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
    }

    public static object Call(MainForm form, string method, params object[] args)
    {
        // Searches public and non-public, instance and static members, so private handlers such as
        // ShowTab can be called. Run unwraps the TargetInvocationException this throws.
        return typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static).Invoke(form, args);
    }

    public static T Field<T>(MainForm form, string name)
    {
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t) yield return t;
            // Depth-first, with each control before its children. First and At pick the earliest
            // match in this order.
            foreach (var k in All<T>(c)) yield return k;
        }
    }

    public static string Text(Control root)
    {
        return string.Join("\n", All<Control>(root).Select(c => c.Text));
    }

    public static void Click(Control root, string text)
    {
        // Matches by substring, and the first match in tree order wins, so the text must pick out
        // a single button.
        All<Button>(root).First(b => b.Text.Contains(text)).PerformClick();
    }

    // Caption and body of a message box (Mono keeps the body in msgbox_text).
    public static string Message(Form f)
    {
        var field = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        // Forms that are not message boxes fall back to the text of all their controls.
        return f.Text + "\n" + (field != null ? field.GetValue(f) : Text(f));
    }

    public static Action<Form> Answer(string expected, string button = "OK")
    {
        return f => { Assert.Contains(expected, Message(f)); Click(f, button); };
    }

    // Types a full path into a Save / Open file dialog and confirms it.
    public static Action<Form> FileName(string path)
    {
        return f =>
        {
            // The editable combo box is the file-name box.
            All<ComboBox>(f).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            All<Button>(f).First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
        };
    }

    public static Action<Form> Preview = f => { Assert.IsType<PrintPreviewDialog>(f); f.Close(); };

    // A print preview whose document lays out the given number of pages.
    public static Action<Form> PreviewPages(int pages)
    {
        return f =>
        {
            var doc = ((PrintPreviewDialog)f).Document;
            var preview = new System.Drawing.Printing.PreviewPrintController();
            doc.PrintController = preview;
            doc.Print();
            // PreviewPrintController lays out pages without a printer, so the page count equals
            // the number of pages the document produced.
            Assert.Equal(pages, preview.GetPreviewPageInfo().Length);
            f.Close();
        };
    }

    public static void WaitFor(Func<bool> condition, int ms = 15000)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        while (!condition())
        {
            Assert.True(DateTime.Now < until, "condition not met in time");
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    // The control of type T that the dialog places at row y.
    public static T At<T>(Control root, int y) where T : Control
    {
        // Controls are found by exact Y position, so moving a dialog row breaks these lookups.
        return All<T>(root).First(c => c.Location.Y == y);
    }

    public static DataGridView Grid(MainForm form, string field)
    {
        return Field<DataGridView>(form, field);
    }

    public static List<string> Column(DataGridView grid, string column)
    {
        return grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToList();
    }
}
