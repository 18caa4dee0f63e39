using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GardeVio.UI
{
    /// <summary>
    /// Rounded-rectangle drawing used by cards, buttons and inputs.
    /// </summary>
    public static class GraphicsExtensions
    {
        /// <summary>
        /// Builds a closed rounded-rectangle path. roundedCorners lists which corners are
        /// rounded (top-left, top-right, bottom-right, bottom-left); null rounds all four.
        /// </summary>
        public static GraphicsPath CreateRoundedRectanglePath(Rectangle rect, int radius, bool[] roundedCorners = null)
        {
            var path = new GraphicsPath();
            // The diameter cannot exceed the rectangle, or the arcs would overlap.
            int d = Math.Min(radius * 2, Math.Min(rect.Width, rect.Height));
            if (d <= 0)
            {
                path.AddRectangle(rect);
                return path;
            }

            Func<int, bool> round = i => roundedCorners == null || (roundedCorners.Length > i && roundedCorners[i]);

            if (round(0)) path.AddArc(rect.X, rect.Y, d, d, 180, 90);
            else path.AddLine(rect.X, rect.Y, rect.X, rect.Y);

            if (round(1)) path.AddArc(rect.Right - d, rect.Y, d, d, 270, 90);
            else path.AddLine(rect.Right, rect.Y, rect.Right, rect.Y);

            if (round(2)) path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0, 90);
            else path.AddLine(rect.Right, rect.Bottom, rect.Right, rect.Bottom);

            if (round(3)) path.AddArc(rect.X, rect.Bottom - d, d, d, 90, 90);
            else path.AddLine(rect.X, rect.Bottom, rect.X, rect.Bottom);

            path.CloseFigure();
            return path;
        }

        public static void DrawRoundedRectangle(this Graphics g, Pen pen, Rectangle rect, int radius)
        {
            using (var path = CreateRoundedRectanglePath(rect, radius))
            {
                var oldMode = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawPath(pen, path);
                g.SmoothingMode = oldMode;
            }
        }

        public static void FillRoundedRectangle(this Graphics g, Brush brush, Rectangle rect, int radius)
        {
            using (var path = CreateRoundedRectanglePath(rect, radius))
            {
                var oldMode = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillPath(brush, path);
                g.SmoothingMode = oldMode;
            }
        }

        /// <summary>
        /// Draws a card outline with optional accent stripes along the top and/or left edge;
        /// the stripes are clipped to the rounded shape. The card's fill is its own BackColor.
        /// </summary>
        public static void DrawCardWithStripe(this Graphics g, Rectangle rect, int radius, Color borderColor,
            int borderWidth, Color? topStripeColor, Color? leftStripeColor, int stripeThickness = 4)
        {
            var oldMode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = CreateRoundedRectanglePath(rect, radius))
            {
                if (topStripeColor.HasValue || leftStripeColor.HasValue)
                {
                    var savedClip = g.Clip;
                    g.SetClip(path, CombineMode.Intersect);
                    if (topStripeColor.HasValue)
                        using (var b = new SolidBrush(topStripeColor.Value))
                            g.FillRectangle(b, rect.X, rect.Y, rect.Width + 1, stripeThickness);
                    if (leftStripeColor.HasValue)
                        using (var b = new SolidBrush(leftStripeColor.Value))
                            g.FillRectangle(b, rect.X, rect.Y, stripeThickness, rect.Height + 1);
                    g.Clip = savedClip;
                }

                if (borderWidth > 0)
                    using (var pen = new Pen(borderColor, borderWidth))
                        g.DrawPath(pen, path);
            }
            g.SmoothingMode = oldMode;
        }
    }
}
