using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;
using GardeVio.UI.Helpers;

namespace GardeVio.UI
{
    /// <summary>
    /// Factories and helpers for the app's modern-styled controls.
    /// </summary>
    public static class ControlExtensions
    {
        private static readonly PropertyInfo DoubleBufferedProperty =
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Turns the protected DoubleBuffered flag on or off for any control, to stop flicker on
        /// custom-painted panels.
        /// </summary>
        public static void SetDoubleBuffered(this Control control, bool enabled)
        {
            if (control == null) return;
            DoubleBufferedProperty?.SetValue(control, enabled, null);
        }

        /// <summary>
        /// Creates a rounded, owner-drawn button filled with the given color. A non-empty icon
        /// (a symbol character) is shown before the text.
        /// </summary>
        public static ModernButton CreateModernButton(string text, Color color, Point location, int width, string icon = null)
        {
            return new ModernButton
            {
                Text = string.IsNullOrEmpty(icon) ? text : icon + "  " + text,
                Location = location,
                Size = new Size(width, 36),
                FillColor = color,
                HoverColor = ControlPaint.Dark(color, 0.05f),
                ActiveColor = ControlPaint.Dark(color, 0.15f),
                ForeColor = ColorScheme.TextOnPrimaryColor,
                Font = StyleHelper.ButtonFont,
                BorderRadius = 6,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Creates a borderless TextBox inside a rounded, bordered host panel placed at location
        /// with the given size. The host is kept in the TextBox's Tag: callers add the host to
        /// their containers and use the TextBox for input.
        /// </summary>
        public static TextBox CreateModernTextBox(Point location, Size size, bool isPassword)
        {
            var host = new Panel
            {
                Location = location,
                Size = size,
                BackColor = ColorScheme.InputColor,
                Cursor = Cursors.IBeam
            };
            host.SetDoubleBuffered(true);

            var textBox = new TextBox
            {
                BorderStyle = BorderStyle.None,
                Font = StyleHelper.DefaultFont,
                BackColor = ColorScheme.InputColor,
                ForeColor = ColorScheme.TextColor,
                UseSystemPasswordChar = isPassword,
                Tag = host
            };

            // The text box is centred vertically with a 10 px inset on each side, and follows the
            // host when callers resize it.
            Action layout = () =>
            {
                textBox.Location = new Point(10, Math.Max(0, (host.Height - textBox.Height) / 2));
                textBox.Width = Math.Max(10, host.Width - 20);
            };
            host.Resize += (s, e) => layout();
            layout();

            host.Paint += (s, e) =>
            {
                Color border = textBox.Focused ? ColorScheme.InputFocusColor : ColorScheme.InputBorderColor;
                using (var pen = new Pen(border, 1f))
                    e.Graphics.DrawRoundedRectangle(pen, new Rectangle(0, 0, host.Width - 1, host.Height - 1), 6);
            };
            textBox.GotFocus += (s, e) => host.Invalidate();
            textBox.LostFocus += (s, e) => host.Invalidate();
            host.Click += (s, e) => textBox.Focus();

            host.Controls.Add(textBox);
            return textBox;
        }

        public static CheckBox CreateModernCheckBox(string text, Point location, bool isChecked)
        {
            return new CheckBox
            {
                Text = text,
                Location = location,
                Checked = isChecked,
                AutoSize = true,
                Font = StyleHelper.DefaultFont,
                ForeColor = ColorScheme.TextColor,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// A button that paints itself as a rounded rectangle in FillColor, HoverColor while the
        /// pointer is over it and ActiveColor while pressed, with an optional border.
        /// </summary>
        public class ModernButton : Button
        {
            private bool _hover;
            private bool _pressed;
            private Color _fillColor = ColorScheme.PrimaryColor;
            private Color _hoverColor = ColorScheme.PrimaryColorHover;
            private Color _activeColor = ColorScheme.PrimaryColorActive;
            private Color _borderColor = Color.Transparent;
            private int _borderThickness;
            private int _borderRadius = 6;

            public ModernButton()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                         ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                         ControlStyles.SupportsTransparentBackColor, true);
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                BackColor = Color.Transparent;
                ForeColor = ColorScheme.TextOnPrimaryColor;
                Font = StyleHelper.ButtonFont;
            }

            public Color FillColor { get => _fillColor; set { _fillColor = value; Invalidate(); } }
            public Color HoverColor { get => _hoverColor; set { _hoverColor = value; Invalidate(); } }
            public Color ActiveColor { get => _activeColor; set { _activeColor = value; Invalidate(); } }
            public Color BorderColor { get => _borderColor; set { _borderColor = value; Invalidate(); } }
            public int BorderThickness { get => _borderThickness; set { _borderThickness = value; Invalidate(); } }
            public int BorderRadius { get => _borderRadius; set { _borderRadius = value; Invalidate(); } }

            protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } base.OnMouseDown(e); }
            protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }
            protected override void OnEnabledChanged(EventArgs e) { _hover = _pressed = false; Invalidate(); base.OnEnabledChanged(e); }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // Outside the rounded shape the parent's colour shows through.
                g.Clear(ParentBackColor());

                Color fill = !Enabled ? ColorScheme.DisabledColor
                    : _pressed ? _activeColor
                    : _hover ? _hoverColor
                    : _fillColor;

                var rect = new Rectangle(0, 0, Width - 1, Height - 1);
                if (fill.A > 0)
                    using (var brush = new SolidBrush(fill))
                        g.FillRoundedRectangle(brush, rect, _borderRadius);

                if (_borderThickness > 0 && _borderColor.A > 0)
                    using (var pen = new Pen(_borderColor, _borderThickness))
                        g.DrawRoundedRectangle(pen, rect, _borderRadius);

                Color text = Enabled ? ForeColor : ColorScheme.TextMutedColor;
                TextRenderer.DrawText(g, Text, Font, ClientRectangle, text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }

            private Color ParentBackColor()
            {
                // Walk up past transparent parents to the first real background colour.
                Control p = Parent;
                while (p != null && p.BackColor.A < 255) p = p.Parent;
                return p?.BackColor ?? ColorScheme.SurfaceColor;
            }
        }

        /// <summary>
        /// A time-of-day picker (hours and minutes) with up/down arrows; Value carries the time.
        /// </summary>
        public class ModernTimePicker : DateTimePicker
        {
            public ModernTimePicker()
            {
                Format = DateTimePickerFormat.Custom;
                CustomFormat = "HH:mm";
                ShowUpDown = true;
                Font = StyleHelper.DefaultFont;
                Width = 90;
            }
        }
    }
}
