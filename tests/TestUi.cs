/*
 * Drives the program's forms the way its message loop would: pumps messages until a condition
 * holds, finds controls by text or type, raises their protected input handlers and answers modal
 * dialogs from a timer that runs inside their loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms share one display, one clipboard and the global shortcuts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickSnip.Tests
{
    static class TestUi
    {
        static readonly List<MainForm> Shown = new List<MainForm>();

        public static MainForm ShowMainForm(AppSettings settings = null, bool startHidden = false)
        {
            // await in MainForm resumes through this context, on the thread that pumps.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var form = new MainForm(settings ?? new AppSettings(), startHidden);
            Shown.Add(form);
            form.Show();
            Pump(() => form.IsHandleCreated);
            return form;
        }

        /// <summary>
        /// Ends each window as the tray's Exit does, so its tray icon goes with it on this thread;
        /// one left to the finalizer hangs Mono's message queue.
        /// </summary>
        public static void ExitAll()
        {
            foreach (var form in Shown.Where(f => !f.IsDisposed)) Call(form, "ExitApp");
            Shown.Clear();
        }

        public static void Pump(Func<bool> until, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(until(), "timed out waiting");
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().SelectMany(c => All<T>(c).Prepend(c as T)).Where(c => c != null);

        public static T Find<T>(Control root, string text) where T : Control =>
            All<T>(root).Single(c => c.Text == text);

        public static System.Drawing.Image Preview(MainForm form) => All<PictureBox>(form).Single().Image;

        public static string Status(MainForm form) => All<Label>(form).Single().Text;

        /// <summary>Calls a protected handler such as OnMouseDown, as the control's WndProc does.</summary>
        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length)
                .Invoke(target, args);

        public static void Mouse(Control c, string handler, MouseButtons button, int x, int y) =>
            Call(c, handler, new MouseEventArgs(button, 1, x, y, 0));

        /// <summary>ProcessCmdKey, as a key press reaches the form before any control.</summary>
        public static void Key(Form form, Keys keys) => Call(form, "ProcessCmdKey", new Message(), keys);

        /// <summary>
        /// Mono cannot read an image back from its own clipboard, so a copy shows as the text it
        /// replaced.
        /// </summary>
        public static void AssertCopiesImage(Action copy)
        {
            Clipboard.SetText("stale");
            copy();
            Assert.False(Clipboard.ContainsText());
        }

        /// <summary>Runs act on the first open form that matches, once, from inside any modal loop.</summary>
        public static void WhenOpen<T>(Action<T> act, Func<T, bool> match = null) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
                if (form == null) return;
                timer.Dispose();
                act(form);
            };
            timer.Start();
        }
    }
}
