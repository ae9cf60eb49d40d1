using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace Core
{
  // Panel with rounded corners and a horizontal gradient.
  public class RoundedGradientPanel : Panel
  {
    #region Constructors
    public RoundedGradientPanel()
    {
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
      // Any exception during painting is discarded.
      try
      {
        // Radius 16 gives 32-pixel corner arcs. The gradient runs from ForeColor to BackColor left
        // to right, and is reversed in right-to-left layout.
        base.OnPaint(e);

        //create the path we will fill with the color gradient
        using (GraphicsPath
          gp =
            CreateRoundedPath(ClientRectangle, 16))
        {
          //create a linear gradient brush from one side to the other
          using (LinearGradientBrush
            br =
              new LinearGradientBrush(
                ClientRectangle, RightToLeft == RightToLeft.Yes ? BackColor : ForeColor,
                RightToLeft == RightToLeft.Yes ? ForeColor : BackColor,
LinearGradientMode.Horizontal))
          {
            //fill the round rect with a gradient brush
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.FillPath(br, gp);
          }
        }
      }
      catch
      {
      }
    }

    protected override void
      OnResize(EventArgs
      e)
    {
      // The path and gradient are built from ClientRectangle, so a resize needs a full repaint.
      base.OnResize(e);
      //redraw the panel every time the size has changed
      Invalidate();
    }
    #endregion

    #region Private methods
    private GraphicsPath
      CreateRoundedPath(Rectangle
      bounds, int
      radius)
    {
      //size of the corner arcs
      int
        diameter =
          radius *
            2;
      Size

        arcSize =
          new Size(diameter, diameter);
      Rectangle
        arc =
          new Rectangle(bounds.Location, arcSize);
      GraphicsPath
        path =
          new GraphicsPath();
      //if the radius of the round rect is 0, then do
      //an ordinary non-rounded rectangle
      if (radius ==
          0)
      {
        path.AddRectangle(bounds);
        return
          path;
      }
      // Arcs go clockwise from the top-left corner at 180 degrees, and GraphicsPath joins them
      // with the straight edges.
      path.AddArc(arc, 180, 90);
      //move to the top right corner
      arc.X =
        bounds.Right - diameter;
      path.AddArc(arc, 270, 90);
      //move to the bottom right corner
      arc.Y =
        bounds.Bottom - diameter;
      path.AddArc(arc, 0, 90);
      //move to the bottom left corner
      arc.X =
        bounds.Left;
      path.AddArc(arc, 90, 90);
      //draw the rest of the line to close the area
      path.CloseFigure();
      return
        path;
    }
    #endregion
  }
}
