using System.Windows.Forms;

namespace Core
{
  // Picture box that ignores errors while painting.
  public class SafePictureBox : PictureBox
  {
    #region Protected methods
    protected override void
      OnPaint(PaintEventArgs
      e)
    {
      // Any exception from the base painting is discarded.
      try
      {
        base.OnPaint(e);
      }
      catch
      {
      }
    }
    #endregion
  }
}
