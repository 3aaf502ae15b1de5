/*
 * Paints an icon onto a new bitmap of the icon's size over a solid background, so transparent
 * pixels take the background color. The caller owns the returned bitmap.
 */
using System.Drawing;

namespace Mews.Application
{
    internal static class IconHelper
    {
        internal static Bitmap ConvertToBitmap(Icon icon, Color backgroundColor)
        {
            using (ScopeGuard<Bitmap> bitmapGuard = ScopeGuard.Create(
                new Bitmap(icon.Width, icon.Height)))
            using (Graphics graphics = Graphics.FromImage(bitmapGuard.Resource))
            using (SolidBrush brush = new SolidBrush(backgroundColor))
            {
                graphics.FillRectangle(brush, 0, 0, bitmapGuard.Resource.Width, bitmapGuard.Resource.Height);
                graphics.DrawIcon(icon, 0, 0);
                // Dismiss is reached only after filling and drawing both succeed, just before the
                // bitmap is handed out.
                bitmapGuard.Dismiss();
                return bitmapGuard.Resource;
            }
        }
    }
}
