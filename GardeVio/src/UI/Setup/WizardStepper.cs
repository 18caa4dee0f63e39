using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GardeVio.UI.Helpers;

namespace GardeVio.UI.Setup
{
    /// <summary>
    /// The row of numbered step circles at the top of the setup wizard. Steps before
    /// CurrentStepIndex show a check mark, the current one is filled with StepColor, later ones
    /// are outlined; a line joins each step to the next.
    /// </summary>
    public class WizardStepper : Control
    {
        private List<string> _steps = new List<string>();
        private Color _stepColor = ColorScheme.PrimaryColor;
        private int _currentStepIndex;
        private static readonly Font CurrentStepFont = new Font(StyleHelper.CaptionFont, FontStyle.Bold);

        public WizardStepper()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = ColorScheme.SurfaceColor;
            Font = StyleHelper.CaptionFont;
        }

        public List<string> Steps
        {
            get => _steps;
            set { _steps = value ?? new List<string>(); Invalidate(); }
        }

        public Color StepColor
        {
            get => _stepColor;
            set { _stepColor = value; Invalidate(); }
        }

        public int CurrentStepIndex
        {
            get => _currentStepIndex;
            set { _currentStepIndex = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int count = _steps.Count;
            if (count == 0) return;

            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            const int d = 26;           // circle diameter
            const int top = 8;
            float slot = (float)Width / count;
            Func<int, float> centerX = i => slot * i + slot / 2;

            // Connecting lines first, so the circles sit on top of them.
            for (int i = 0; i < count - 1; i++)
            {
                Color lineColor = i < _currentStepIndex ? _stepColor : ColorScheme.BorderColor;
                using (var pen = new Pen(lineColor, 2f))
                    g.DrawLine(pen, centerX(i) + d / 2f + 4, top + d / 2f, centerX(i + 1) - d / 2f - 4, top + d / 2f);
            }

            for (int i = 0; i < count; i++)
            {
                var circle = new RectangleF(centerX(i) - d / 2f, top, d, d);
                bool done = i < _currentStepIndex;
                bool current = i == _currentStepIndex;

                if (done || current)
                {
                    using (var brush = new SolidBrush(_stepColor))
                        g.FillEllipse(brush, circle);
                }
                else
                {
                    using (var brush = new SolidBrush(ColorScheme.SurfaceColor))
                        g.FillEllipse(brush, circle);
                    using (var pen = new Pen(ColorScheme.BorderSecondaryColor, 2f))
                        g.DrawEllipse(pen, circle);
                }

                string mark = done ? "✓" : (i + 1).ToString();
                Color markColor = done || current ? ColorScheme.TextOnPrimaryColor : ColorScheme.TextMutedColor;
                TextRenderer.DrawText(g, mark, StyleHelper.LabelFont, Rectangle.Round(circle), markColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                var labelRect = new Rectangle((int)(slot * i), top + d + 4, (int)slot, 20);
                Color labelColor = current ? ColorScheme.TextColor : ColorScheme.TextMutedColor;
                TextRenderer.DrawText(g, _steps[i], current ? CurrentStepFont : Font, labelRect, labelColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.EndEllipsis);
            }
        }
    }
}
