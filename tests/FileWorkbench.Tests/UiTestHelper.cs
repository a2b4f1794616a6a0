/*
 * Test support that builds the main window, finds controls by walking the control tree, and fakes
 * user input by calling protected On... methods through reflection. Every Raise ends with a short
 * Pump, so handlers and anything they post run before the next step. ShowMainWindow gives the
 * calling thread a Windows Forms synchronization context, so later helpers should run on that same
 * thread. The assembly attribute makes xUnit run these tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QFile.Tests
{
    /// <summary>
    /// Builds the windows as the program does and drives their controls as a user would.
    /// </summary>
    internal static class UiTestHelper
    {
        public static string ConfigPath
        {
            // Resolved against the test assembly's base directory, not the working directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"); }
        }

        public static string CreateTempFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call makes a fresh
            // folder.
            string path = Path.Combine(Path.GetTempPath(), "fwtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static FrmDemo ShowMainWindow()
        {
            // Work posted to the current context is queued to this thread's message loop, where
            // Pump processes it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));

            var form = new FrmDemo();
            form.Show();
            // Lets the shown form process its first messages before a test touches it.
            Pump(200);
            return form;
        }

        /// <summary>
        /// Depth-first, pre-order: each child is tested before its descendants, and the root itself
        /// is never tested; returns null when nothing matches.
        /// </summary>
        public static T Find<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T found)
                    return found;

                var nested = Find<T>(child);
                if (nested != null)
                    return nested;
            }

            return null;
        }

        public static string StatusText(Form form)
        {
            // Throws if the form has no StatusStrip, since Find then returns null.
            return Find<StatusStrip>(form).Items[0].Text;
        }

        public static string[] ListPaths(Form form)
        {
            // Reads the fourth column (index 3) of each row, in list order.
            return Find<ListView>(form).Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text).ToArray();
        }

        /// <summary>
        /// Calls a control's protected On... method, as the control does for a user's input.
        /// </summary>
        public static void Raise(object target, string method, EventArgs e)
        {
            // If no method matches, GetMethod returns null and Invoke throws; exceptions from the
            // handler arrive wrapped in TargetInvocationException.
            target.GetType()
                .GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { e.GetType() }, null)
                .Invoke(target, new object[] { e });
            Pump(50);
        }

        /// <summary>
        /// Clicks the breadcrumb bar's empty part, types the text and presses Enter.
        /// </summary>
        public static void TypePath(Form form, string text)
        {
            var bar = Find<BreadcrumbBar>(form);
            var panel = Find<FlowLayoutPanel>(bar);
            // Coordinates are relative to the panel: five pixels in from its right edge, five
            // down.
            Raise(panel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, panel.Width - 5, 5, 0));

            var box = Find<TextBox>(bar);
            box.Text = text;
            PressKey(box, Keys.Enter);
        }

        /// <summary>
        /// Clicks the X display at a screen point with xdotool, as a user's mouse does.
        /// </summary>
        public static void ClickScreen(System.Drawing.Point point)
        {
            using (var process = Process.Start(new ProcessStartInfo("xdotool", "mousemove " + point.X + " " + point.Y + " click 1") { UseShellExecute = false }))
            {
                // Only the xdotool process is waited on; the click's messages still need a Pump to
                // be handled.
                process.WaitForExit();
            }
        }

        public static void PressKey(Control control, Keys key)
        {
            Raise(control, "OnKeyDown", new KeyEventArgs(key));
        }

        public static void Pump(int milliseconds)
        {
            // The condition is never true, so this always waits the full time.
            PumpUntil(() => false, milliseconds);
        }

        public static bool PumpUntil(Func<bool> done, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the timeout, so one that is already true returns
            // true without pumping.
            while (!done())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;

                Application.DoEvents();
                Thread.Sleep(10);
            }

            return true;
        }
    }
}
