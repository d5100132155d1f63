using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// the forms share port 8877 and the working directory
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObmeTix.Tests
{
    // Runs MainForm on a thread of its own, as Program runs it, and works it as a user would.
    static class Ui
    {
        private static readonly List<MainForm> started = new List<MainForm>();

        // a new working directory holding the given config.ini (none for null)
        public static string Dir(string config)
        {
            var dir = Path.Combine(Path.GetTempPath(), "obmetix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (config != null) File.WriteAllText(Path.Combine(dir, "config.ini"), config);
            Directory.SetCurrentDirectory(dir);
            return dir;
        }

        public static MainForm Start()
        {
            MainForm form = null;
            var thread = new Thread(() => {
                form = new MainForm();
                form.Shown += (sender, e) => form.Tag = "shown";
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Until(() => form != null && form.IsHandleCreated);
            started.Add(form);
            return form;
        }

        // closes every form still open, for a test's Dispose
        public static void CloseAll()
        {
            foreach (var form in started.Where(f => !f.IsDisposed).ToList()) Close(form);
            started.Clear();
        }

        public static void Close(MainForm form)
        {
            // the program itself never stops its service: it ends with the process
            var server = Get<object>(Get<object>(Get<object>(form, "appServer"), "appServer"), "server");
            ((WebSocketSharp.Server.WebSocketServer) server).Stop();
            form.Invoke(new Action(form.Close));
            Until(() => form.IsDisposed);
        }

        public static T Get<T>(object owner, string field)
        {
            return (T) owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        // runs f on the form's thread once its load is done
        public static T Call<T>(Form form, Func<T> f)
        {
            Until(() => form.Tag != null);
            return (T) form.Invoke(f);
        }

        // presses a button without waiting for it, since it may open a modal window
        public static void Click(MainForm form, string button)
        {
            form.BeginInvoke(new Action(Get<Button>(form, button).PerformClick));
        }

        // the modal window that the given form has opened
        public static Form Modal(MainForm form)
        {
            Form modal = null;
            Until(() => (modal = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Visible && !(f is MainForm))) != null);
            return modal;
        }

        // the text of the message box that the form shows, closed after reading
        public static string Message(MainForm form)
        {
            var box = Modal(form);
            var text = Get<string>(box, "msgbox_text");
            box.Invoke(new Action(box.Close));
            Until(() => !box.Visible);
            return text;
        }

        public static void Until(Func<bool> condition)
        {
            var end = DateTime.Now.AddSeconds(30);
            while (!condition()) {
                if (DateTime.Now > end) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }
    }
}
