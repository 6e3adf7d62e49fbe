using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Nordelin.Core.Config;
using Nordelin.Core.Runtime;
using Xunit;

namespace Nordelin.Tests.Gui
{
    /// <summary>
    /// Runs Nordelin's forms in the test process the way Program.Main sets them up: settings in a
    /// temporary XDG_CONFIG_HOME, the forms on one STA thread under the X display. Modal dialogs
    /// are answered by clicking one of their buttons.
    /// </summary>
    public sealed class GuiSession : IDisposable
    {
        public readonly string Root;

        public GuiSession()
        {
            Root = Path.Combine(Path.GetTempPath(), "nordelin-gui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("HOME", Root);
            NordelinAppSettings.Load(NordelinRuntime.Load("Nordelin"));
        }

        public string Folder(string name)
        {
            var path = Path.Combine(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Runs the body on a fresh STA thread and fails the test on its exception or after two
        /// minutes.
        /// </summary>
        public static void RunUi(Action body)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try { body(); }
                catch (Exception ex) { error = ex; }
                finally { foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose(); }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(120000), "UI thread timed out");
            if (error != null) throw new Exception("UI thread failed", error);
        }

        /// <summary>
        /// Processes window messages until the condition holds; false after the timeout.
        /// </summary>
        public static bool Pump(Func<bool> condition, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Runs the action; the modal dialog it opens is prepared, then answered with the button of
        /// that text. Returns the dialog's caption and texts (a message box's message included).
        /// </summary>
        public static string Answer(Action open, string button, Action<Form> prepare = null)
        {
            string seen = null;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                if (dialog == null || Find<Button>(dialog, b => true) == null) return;
                timer.Stop();
                seen = Describe(dialog);
                if (prepare != null) prepare(dialog);
                Press(dialog, button);
            };
            timer.Start();
            open();
            timer.Dispose();
            Assert.True(seen != null, "no dialog opened");
            return seen;
        }

        public static void Press(Control dialog, string button)
        {
            Find<Button>(dialog, b => b.Visible && b.Text.Replace("&", "") == button).PerformClick();
        }

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                var found = child as T;
                if (found != null && match(found)) return found;
                found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        private static string Describe(Control control)
        {
            var text = control.Text;
            var message = control.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (message != null) text += " " + message.GetValue(control);
            foreach (Control child in control.Controls) text += " " + Describe(child);
            return text;
        }

        /// <summary>
        /// Calls a form's private event handler, as its menu item or button would.
        /// </summary>
        public static void Click(object form, string handler)
        {
            form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { form, EventArgs.Empty });
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public void Dispose()
        {
            Nordelin.Tests.Cli.CloudCmdSession.KillProcessesOf(Path.Combine(Root, "config"));
            // Work the forms started in the background (a commit, its cancel, a sync, a retrieval)
            // still reads the settings files; shutting down under it would close them in use.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            foreach (var volume in NordelinRuntime.Instance.GetVolumes())
            {
                while ((volume.CommitProcessor.IsBusy || volume.SyncProcessor.IsBusy || volume.ExportQueue.GetIncompletedRequestCount() > 0)
                    && DateTime.UtcNow < deadline)
                    Thread.Sleep(100);
            }
            Thread.Sleep(1000);
            NordelinRuntime.Instance.Shutdown();
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
