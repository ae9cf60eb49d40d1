using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App.Forms;
using Xunit;

namespace Tests
{
    public class MainWindowTests
    {
        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        [Fact]
        public void MainOpensTheWindowWithItsTabsAndDriveLists()
        {
            int tabCount = -1, listed = -1, found = -2;
            Exception error = null;
            Thread ui = new Thread(() =>
            {
                try
                {
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
                    timer.Tick += (s, e) =>
                    {
                        foreach (Form form in Application.OpenForms)
                        {
                            DumpForm window = form as DumpForm;
                            if (window == null || !window.Visible) continue;
                            timer.Stop();
                            tabCount = Field<TabControl>(window, "tabs").TabPages.Count;
                            listed = Field<Core.DiscListView>(window, "backupList").Items.Count;
                            found = Core.DriveScanner.BuildDriveSources().Count;
                            window.Close();
                            return;
                        }
                    };
                    timer.Start();
                    typeof(App.Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new string[0] });
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(60000), "the window did not close");
            Assert.Null(error);
            Assert.Equal(3, tabCount);
            Assert.Equal(found, listed);
        }
    }
}
