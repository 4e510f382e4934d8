/*
 * Rectangle helpers for sizing and centering.
 */
using System.Drawing;

namespace Cyvira.Core.Util
{
    public static class ShapeUtil
    {
        public static RectangleF Center(this RectangleF source, double wPercent, double hPercent)
        {
            var width = (float)wPercent / 100 * source.Width;
            var height = (float)hPercent / 100 * source.Height;
            // The result uses the source's own coordinates, ignoring its X and Y: a 200x100 source
            // at 50 and 50 percent gives (50, 25, 100, 50).
            return new RectangleF((source.Width - width) / 2, (source.Height - height) / 2, width, height);
        }

        public static RectangleF CenterOn(this RectangleF source, RectangleF target)
        {
            // Keeps the source size and moves its center onto the target's center.
            return new RectangleF(target.X + (target.Width - source.Width) / 2, target.Y + (target.Height - source.Height) / 2, source.Width, source.Height);
        }
    }
}
