using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App.Forms;
using Xunit;
using static Tests.MainWindowTests;

namespace Tests
{
    /// <summary>
    /// Starts the program as its start does (Program.Main on an STA thread) and lets a test script
    /// the window from the test thread: calls go through Invoke, and modal dialogs are found in
    /// Application.OpenForms and answered there.
    /// </summary>
    internal static class ProgramWindow
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static void SetField(object owner, string name, object value)
        {
            owner.GetType().GetField(name, Members).SetValue(owner, value);
        }

        internal static object Call(object owner, string name, params object[] args)
        {
            return owner.GetType().GetMethod(name, Members).Invoke(owner, args);
        }

        /// <summary>
        /// Runs Main with the arguments, hands the shown window to the script, then waits for a
        /// running job to end and closes the window.
        /// </summary>
        internal static void Run(string[] args, Action<DumpForm> script)
        {
            Exception error = null;
            Thread ui = new Thread(() =>
            {
                try
                {
                    typeof(App.Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            DumpForm window = (DumpForm)WaitForForm(form => form is DumpForm);
            // Mono shows the window before its Load handler runs, and sets is_loaded once it has.
            FieldInfo loaded = typeof(Form).GetField("is_loaded", BindingFlags.Instance | BindingFlags.NonPublic);
            WaitUntil(() => (bool)loaded.GetValue(window));
            try
            {
                script(window);
            }
            finally
            {
                WaitUntil(() => OnUi(window, () => Field<Thread>(window, "workerThread") == null));
                window.BeginInvoke(new MethodInvoker(window.Close));
                Assert.True(ui.Join(60000), "the window did not close");
            }
            Assert.Null(error);
        }

        internal static T OnUi<T>(Control control, Func<T> action)
        {
            return (T)control.Invoke(action);
        }

        internal static void OnUi(Control control, Action action)
        {
            control.Invoke(action);
        }

        /// <summary>
        /// Waits for a message box that the window shows, answers it and returns its text.
        /// </summary>
        internal static string Answer(Form window, DialogResult result)
        {
            Form box = WaitForForm(form => form.GetType().Name == "MessageBoxForm" && form.Owner == window);
            string text = OnUi(box, () =>
            {
                box.DialogResult = result;
                return Field<string>(box, "msgbox_text");
            });
            // Modal turns false once ShowDialog has left its message loop.
            WaitUntil(() => !box.Modal);
            return text;
        }

        internal static Form WaitForForm(Func<Form, bool> match)
        {
            Form found = null;
            WaitUntil(() => (found = Array.Find(OpenForms(), form => match(form) && form.Visible)) != null);
            return found;
        }

        internal static void WaitUntil(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
        }

        private static Form[] OpenForms()
        {
            while (true)
            {
                try
                {
                    return Application.OpenForms.Cast<Form>().ToArray();
                }
                catch (InvalidOperationException)
                {
                    // The list changed while it was copied.
                }
            }
        }
    }
}
