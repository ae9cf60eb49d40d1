/*
 * Subclass a list view and a panel to enable double buffering in their constructors, only when
 * Utilities.IsWindows is true.
 */
using System.Windows.Forms;

namespace Core
{
  // Double buffered controls.
  public class DiscListView : ListView
  {
    public DiscListView()
    {
      if (Utilities.IsWindows)
        this.DoubleBuffered = true;
    }
  }
  public class BufferedPanel : Panel
  {
    public BufferedPanel()
    {
      if (Utilities.IsWindows)
        this.DoubleBuffered = true;
    }
  }
}
