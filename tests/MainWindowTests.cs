using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static Tests.ProgramWindow;

namespace Tests
{
    [Collection("Window")]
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
            Run(new string[0], window => OnUi(window, () =>
            {
                tabCount = Field<TabControl>(window, "tabs").TabPages.Count;
                listed = Field<Core.DiscListView>(window, "backupList").Items.Count;
                found = Core.DriveScanner.BuildDriveSources().Count;
            }));
            Assert.Equal(3, tabCount);
            Assert.Equal(found, listed);
        }
    }
}
