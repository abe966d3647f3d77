using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using XenToolsInfo;

namespace XenTools.Tests
{
    public class TrayTests
    {
        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        [Fact]
        public void TrayStartsWithItsThreeMenuItems()
        {
            using (var tray = new BalloonTipInit())
            {
                var menu = Field<ContextMenu>(tray, "trayMenu");
                Assert.Equal(new[] { "About...", "Check for Updates...", "-", "Exit" },
                             menu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
                Assert.NotNull(Field<NotifyIcon>(tray, "trayIcon").Icon);
            }
        }
    }
}
