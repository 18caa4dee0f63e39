using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GardeVio.UI.Helpers;

namespace GardeVio.UI.Controls
{
    /// <summary>
    /// An on/off switch: a CheckBox painted as a pill with a sliding knob. Checked and
    /// CheckedChanged work as on any CheckBox.
    /// </summary>
    public class ModernToggleSwitch : CheckBox
    {
        public ModernToggleSwitch()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor, true);
            AutoSize = false;
            Size = new Size(44, 22);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            Invalidate();
            base.OnCheckedChanged(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Control p = Parent;
            while (p != null && p.BackColor.A < 255) p = p.Parent;
            g.Clear(p?.BackColor ?? ColorScheme.SurfaceColor);

            Color track = Checked ? ColorScheme.SuccessColor : ColorScheme.BorderSecondaryColor;
            // A disabled switch keeps its on/off colour but faded.
            if (!Enabled) track = Color.FromArgb(120, track);

            int h = Height - 1;
            using (var brush = new SolidBrush(track))
                g.FillRoundedRectangle(brush, new Rectangle(0, 0, Width - 1, h), h / 2);

            int knob = h - 4;
            int x = Checked ? Width - 1 - knob - 2 : 2;
            using (var knobBrush = new SolidBrush(ColorScheme.WhiteColor))
                g.FillEllipse(knobBrush, x, 2, knob, knob);
        }
    }
}
