// Stand-in for a third-party control: the ribbon control the program was built against is not
// served by any package registry, so this class holds only the members the program calls.
using System;
using System.Drawing;

namespace System.Windows.Forms
{
    /// <summary>
    /// A ribbon bar control. The program only tests for it when mirroring layouts (RightToLeft,
    /// inherited from Control) and asks it for the height of a line of text in a font.
    /// </summary>
    public class Ribbon : Control
    {
        /// <summary>
        /// Height in pixels of one line of text in the given font, measured on the screen so that
        /// the current display resolution is taken into account.
        /// </summary>
        public static int GetTextHeight(Font font)
        {
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                return (int)Math.Ceiling(font.GetHeight(graphics));
            }
        }
    }
}
