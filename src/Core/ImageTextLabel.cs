/*
 * Paints the label itself on a transparent background: the image vertically centered at one edge
 * and the text beside it in the remaining width, mirrored when RightToLeft is Yes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Core
{
  // Label that draws its image and its text side by side.
  public class ImageTextLabel : Label
  {
    #region Constructors
    public ImageTextLabel()
    {
      // WinForms accepts a transparent BackColor only after this style is enabled, so this must
      // come before the next assignment.
      this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
      this.BackColor =
        Color.Transparent;
    }
    #endregion

    #region Protected methods
    protected override void
      OnPaint(PaintEventArgs
      e)
    {
      try
      {
        int
          height =
            this.ClientRectangle.Height;
        // Stays 0 without an image, so the text then gets the full client width.
        int
          textOffset =
            0;
        // Draw the icon, vertically centered.
        if (Image !=
            null)
        {
          // Example: height 40 and a 16-pixel image give y = 20 - 8 = 12; x is 0, or Width - 16
          // for right-to-left.
          Rectangle
            imageBounds = RightToLeft == RightToLeft.Yes ? new Rectangle(this.ClientRectangle.Width - Image.Width, height / 2 - Image.Height / 2, Image.Width, Image.Height) : new Rectangle(0, height / 2 - Image.Height / 2, Image.Width, Image.Height);
          e.Graphics.DrawImage(Image, imageBounds);
          // The x-offset with which the text starts.
          textOffset = Image.Width *
            4 / 3;
        }

        // Draw the text.
        if (Text.Length > 0)
        {
          // A 16-pixel image makes textOffset 16 * 4 / 3 = 21, leaving a 5-pixel gap.
          Rectangle
            textBounds = RightToLeft == RightToLeft.Yes ? new Rectangle(0, 0, this.ClientRectangle.Width - textOffset, height) : new Rectangle(textOffset, 0, this.ClientRectangle.Width - textOffset, height);
          TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, ForeColor, (RightToLeft == RightToLeft.Yes ? TextFormatFlags.RightToLeft | TextFormatFlags.Right : TextFormatFlags.Left) | TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
      }
      catch
      {
      }
    }
    #endregion
  }
}
