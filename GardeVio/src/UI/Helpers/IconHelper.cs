using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GardeVio.UI.Helpers
{
    /// <summary>
    /// Small icons by key. No image files ship with the app, so each known key is drawn as a
    /// plain vector glyph; an unknown key gives null and callers then show no image.
    /// </summary>
    public static class IconHelper
    {
        private static readonly Dictionary<string, (Color color, Action<Graphics, Pen, Brush, float> draw)> Glyphs =
            new Dictionary<string, (Color, Action<Graphics, Pen, Brush, float>)>(StringComparer.OrdinalIgnoreCase)
            {
                ["free"] = (ColorScheme.SuccessColor, DrawStar),
                ["diamond"] = (ColorScheme.PrimaryColor, DrawDiamond),
                ["plugin"] = (ColorScheme.SecondaryColor, DrawPlug),
                ["giftbox"] = (ColorScheme.PrimaryColor, DrawGiftBox),
                ["lock"] = (ColorScheme.TextSecondaryColor, DrawLock),
            };

        // Rendered icons are kept and shared, since paint handlers ask for the same icon on
        // every repaint; callers must not dispose them.
        private static readonly Dictionary<(string, int, int), Image> Cache = new Dictionary<(string, int, int), Image>();

        /// <summary>Returns the icon for key in its own colour, or null for an unknown key.</summary>
        public static Image GetIcon(string key, int size)
        {
            if (key == null || !Glyphs.TryGetValue(key, out var glyph)) return null;
            return Render(key, glyph.draw, glyph.color, size);
        }

        /// <summary>Returns the icon for key drawn in color, or null for an unknown key.</summary>
        public static Image GetTintedIcon(string key, Color color, int size)
        {
            if (key == null || !Glyphs.TryGetValue(key, out var glyph)) return null;
            return Render(key, glyph.draw, color, size);
        }

        private static Image Render(string key, Action<Graphics, Pen, Brush, float> draw, Color color, int size)
        {
            if (size <= 0) return null;
            var cacheKey = (key.ToLowerInvariant(), color.ToArgb(), size);
            lock (Cache)
            {
                if (Cache.TryGetValue(cacheKey, out var cached)) return cached;
            }
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            using (var pen = new Pen(color, Math.Max(1f, size / 12f)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var brush = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                draw(g, pen, brush, size);
            }
            lock (Cache) Cache[cacheKey] = bmp;
            return bmp;
        }

        // Each glyph is drawn inside a size x size square with a small margin.

        private static void DrawStar(Graphics g, Pen pen, Brush brush, float s)
        {
            var pts = new PointF[10];
            float cx = s / 2, cy = s / 2 + s * 0.04f, outer = s * 0.45f, inner = s * 0.19f;
            for (int i = 0; i < 10; i++)
            {
                double a = -Math.PI / 2 + i * Math.PI / 5;
                float r = i % 2 == 0 ? outer : inner;
                pts[i] = new PointF(cx + (float)(r * Math.Cos(a)), cy + (float)(r * Math.Sin(a)));
            }
            g.FillPolygon(brush, pts);
        }

        private static void DrawDiamond(Graphics g, Pen pen, Brush brush, float s)
        {
            var outline = new[]
            {
                new PointF(s * 0.25f, s * 0.15f), new PointF(s * 0.75f, s * 0.15f),
                new PointF(s * 0.92f, s * 0.38f), new PointF(s * 0.5f, s * 0.88f),
                new PointF(s * 0.08f, s * 0.38f)
            };
            g.FillPolygon(brush, outline);
            using (var line = new Pen(Color.FromArgb(160, Color.White), pen.Width * 0.6f))
                g.DrawLine(line, s * 0.08f, s * 0.38f, s * 0.92f, s * 0.38f);
        }

        private static void DrawPlug(Graphics g, Pen pen, Brush brush, float s)
        {
            // Two prongs, the plug body and the cable.
            g.DrawLine(pen, s * 0.38f, s * 0.08f, s * 0.38f, s * 0.3f);
            g.DrawLine(pen, s * 0.62f, s * 0.08f, s * 0.62f, s * 0.3f);
            using (var body = GraphicsExtensions.CreateRoundedRectanglePath(
                new Rectangle((int)(s * 0.22f), (int)(s * 0.3f), (int)(s * 0.56f), (int)(s * 0.32f)), (int)Math.Max(1, s * 0.08f)))
                g.FillPath(brush, body);
            g.DrawLine(pen, s * 0.5f, s * 0.62f, s * 0.5f, s * 0.92f);
        }

        private static void DrawGiftBox(Graphics g, Pen pen, Brush brush, float s)
        {
            // Lid, box, ribbon and bow.
            g.DrawRectangle(pen, s * 0.12f, s * 0.32f, s * 0.76f, s * 0.18f);
            g.DrawRectangle(pen, s * 0.18f, s * 0.5f, s * 0.64f, s * 0.4f);
            g.DrawLine(pen, s * 0.5f, s * 0.32f, s * 0.5f, s * 0.9f);
            g.DrawEllipse(pen, s * 0.28f, s * 0.12f, s * 0.22f, s * 0.2f);
            g.DrawEllipse(pen, s * 0.5f, s * 0.12f, s * 0.22f, s * 0.2f);
        }

        private static void DrawLock(Graphics g, Pen pen, Brush brush, float s)
        {
            // Shackle over a filled body.
            g.DrawArc(pen, s * 0.3f, s * 0.1f, s * 0.4f, s * 0.44f, 180, 180);
            g.DrawLine(pen, s * 0.3f, s * 0.32f, s * 0.3f, s * 0.45f);
            g.DrawLine(pen, s * 0.7f, s * 0.32f, s * 0.7f, s * 0.45f);
            using (var body = GraphicsExtensions.CreateRoundedRectanglePath(
                new Rectangle((int)(s * 0.18f), (int)(s * 0.45f), (int)(s * 0.64f), (int)(s * 0.45f)), (int)Math.Max(1, s * 0.08f)))
                g.FillPath(brush, body);
        }
    }
}
