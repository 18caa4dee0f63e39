using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GardeVio.Contracts;
using GardeVio.UI;
using GardeVio.UI.Helpers;

namespace GardeVio
{
    /// <summary>
    /// The building blocks the tabs are made of, and the host they are lent to plug-ins through.
    /// </summary>
    public partial class MainForm : Form
    {
        private Panel CreateContentHeaderPanel(Point pos, Size size, string iconStr, string titleText, Point titlePos, Color titleColor,
            string subtitleText, Point subtitlePos, bool isDarkMode, bool roundedCorners)
        {
            var header = new Panel { Location = pos, Size = size, BackColor = transparentColor };
            header.SetDoubleBuffered(true);
            header.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var rect = new Rectangle(0, 0, header.Width - 1, header.Height - 1);
                int radius = roundedCorners ? 12 : 0;
                using (var brush = isDarkMode
                    ? (Brush)new LinearGradientBrush(rect, Color.FromArgb(15, 23, 42), Color.FromArgb(30, 41, 59), 135f)
                    : new SolidBrush(surfaceColor))
                {
                    if (radius > 0) e.Graphics.FillRoundedRectangle(brush, rect, radius);
                    else e.Graphics.FillRectangle(brush, rect);
                }
                using (var accent = new SolidBrush(titleColor))
                    e.Graphics.FillRectangle(accent, radius, header.Height - 3, header.Width - radius * 2, 3);
            };

            Panel icon = CreateIconPanel(new Point(20, (size.Height - 50) / 2), new Size(50, 50), iconStr, titleColor, transparentColor, 6);
            var title = new Label
            {
                Text = titleText,
                Font = sectionTitleFont,
                ForeColor = isDarkMode ? textOnDarkColor : titleColor,
                Location = titlePos,
                AutoSize = true,
                BackColor = transparentColor,
                UseMnemonic = false
            };
            var subtitle = new Label
            {
                Text = subtitleText,
                Font = captionFont,
                ForeColor = isDarkMode ? lightColorActive : textSecondaryColor,
                Location = subtitlePos,
                AutoSize = true,
                BackColor = transparentColor,
                UseMnemonic = false
            };
            header.Controls.AddRange(new Control[] { icon, title, subtitle });
            return header;
        }

        /// <summary>A StyleHelper card placed and sized, with an optional title and left accent stripe.</summary>
        private Panel CreateModernCard(Point pos, Size size, string headerText, bool shadow, Color? accentColor = null)
        {
            var card = StyleHelper.CreateCardPanel(accentColor);
            card.Location = pos;
            card.Size = size;
            card.Padding = new Padding(shadow ? 12 : 8);
            if (!string.IsNullOrEmpty(headerText))
                card.Controls.Add(new Label { Text = headerText, Font = _navBoldFont, ForeColor = textColor, Location = new Point(16, 14), AutoSize = true, BackColor = transparentColor });
            return card;
        }

        /// <summary>A round icon followed by a bold title and a muted line beneath it.</summary>
        private Panel CreateSectionHeaderWithIcon(string iconName, string headerText, string iconStr, Color iconColor, int circleSize, int headerWidth)
        {
            int diameter = circleSize * 2 + 4;
            var header = new Panel { Size = new Size(headerWidth, Math.Max(diameter, 40)), BackColor = transparentColor };
            Color tint = iconColor.A == 0 ? primaryColor : iconColor;
            var circle = new Panel { Location = new Point(0, (header.Height - diameter) / 2), Size = new Size(diameter, diameter), BackColor = transparentColor };
            circle.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(Color.FromArgb(28, tint)))
                    e.Graphics.FillEllipse(brush, 0, 0, diameter - 1, diameter - 1);
            };
            circle.Controls.Add(CreateIconPanel(new Point(4, 4), new Size(diameter - 8, diameter - 8), iconStr, tint, transparentColor, 1));

            var title = new Label { Text = iconName, Font = _navBoldFont, ForeColor = textColor, Location = new Point(diameter + 10, 2), AutoSize = true, BackColor = transparentColor, UseMnemonic = false };
            var line = new Label { Text = headerText, Font = captionFont, ForeColor = textMutedColor, Location = new Point(diameter + 10, 22), AutoSize = true, BackColor = transparentColor, UseMnemonic = false };
            header.Controls.AddRange(new Control[] { circle, title, line });
            return header;
        }

        /// <summary>StyleHelper's info card as a dark tile; callers put the value label inside.</summary>
        private Panel CreateMetricCard(Point pos, Size size, string title, Color accentColor)
        {
            var card = StyleHelper.CreateInfoCard(title.ToLowerInvariant(), title, "", accentColor);
            card.Location = pos;
            card.Size = size;
            card.BackColor = ColorScheme.DarkColorHover;
            foreach (Control c in card.Controls)
                if (c is Label l) l.ForeColor = textOnDarkColor;
            // The caller's value label goes in front of the card's own (empty) body.
            card.ControlAdded += (s, e) => e.Control.BringToFront();
            return card;
        }

        private Button CreateModernButton(string text, Color color, int width) => ControlExtensions.CreateModernButton(text, color, Point.Empty, width);

        private TextBox CreateModernTextBox(Point location, Size size, bool isPassword) => ControlExtensions.CreateModernTextBox(location, size, isPassword);

        private ControlExtensions.ModernTimePicker CreateModernTimePicker(Point location, DateTime value)
        {
            return new ControlExtensions.ModernTimePicker { Location = location, Value = value };
        }

        /// <summary>
        /// An on/off card: the card is the CheckBox, painted with an icon, a title, a description,
        /// an optional badge and a switch on the right.
        /// </summary>
        private CheckBox CreateModernToggleCard(string title, string description, string badge, string iconKey, Color iconColor,
            Point location, Size size, int borderWidth, bool rounded)
        {
            var card = new ToggleCard(this, title, description, badge, iconKey, iconColor, borderWidth, rounded)
            {
                Location = location,
                Size = size
            };
            return card;
        }

        private Label CreateInAppLabel(string text, Point location)
        {
            return new Label { Text = text, Font = labelFont, ForeColor = textSecondaryColor, Location = location, AutoSize = true, BackColor = transparentColor, UseMnemonic = false };
        }

        /// <summary>A caption on the left and the field (or the bordered host of a modern text box) 120 px to its right.</summary>
        private void AddFormField(Control parent, string caption, Control field, Point location)
        {
            var label = new Label { Text = caption, Font = labelFont, ForeColor = textSecondaryColor, Location = new Point(location.X, location.Y + 9), AutoSize = true, BackColor = transparentColor };
            Control placed = field.Tag as Control ?? field;
            placed.Location = new Point(location.X + 120, location.Y);
            parent.Controls.Add(label);
            parent.Controls.Add(placed);
        }

        private sealed class ToggleCard : CheckBox
        {
            private readonly MainForm _form;
            private readonly string _title, _description, _badge, _iconKey;
            private readonly Color _iconColor;
            private readonly int _borderWidth;
            private readonly bool _rounded;
            private bool _hover;

            public ToggleCard(MainForm form, string title, string description, string badge, string iconKey, Color iconColor, int borderWidth, bool rounded)
            {
                _form = form; _title = title; _description = description; _badge = badge; _iconKey = iconKey;
                _iconColor = iconColor; _borderWidth = borderWidth; _rounded = rounded;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
                Cursor = Cursors.Hand;
                AccessibleName = title;
                Text = title;
            }

            protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Parent?.BackColor.A == 255 ? Parent.BackColor : _form.backgroundSecondaryColor);
                var rect = new Rectangle(_borderWidth / 2, _borderWidth / 2, Width - _borderWidth - 1, Height - _borderWidth - 1);
                int radius = _rounded ? 10 : 0;
                Color border = Checked && Enabled ? _form.primaryColor : _hover && Enabled ? ColorScheme.BorderSecondaryColor : ColorScheme.BorderColor;
                using (var fill = new SolidBrush(Enabled ? _form.surfaceColor : ColorScheme.SurfaceSecondaryColor))
                using (var pen = new Pen(border, Math.Max(1, _borderWidth)))
                {
                    if (radius > 0) { g.FillRoundedRectangle(fill, rect, radius); g.DrawRoundedRectangle(pen, rect, radius); }
                    else { g.FillRectangle(fill, rect); g.DrawRectangle(pen, rect); }
                }

                int iconSize = Math.Min(28, Height - 20);
                Color tint = _iconColor.A == 0 ? _form.primaryColor : _iconColor;
                _form.DrawIcon(g, _iconKey, Enabled ? tint : _form.textMutedColor, new Rectangle(12, (Height - iconSize) / 2, iconSize, iconSize));

                Color titleColor = Enabled ? _form.textColor : _form.textMutedColor;
                int x = 12 + iconSize + 10;
                TextRenderer.DrawText(g, _title, _form._navBoldFont, new Point(x, 10), titleColor, TextFormatFlags.NoPrefix);
                if (!string.IsNullOrEmpty(_badge))
                {
                    int tx = x + TextRenderer.MeasureText(_title, _form._navBoldFont).Width + 4;
                    TextRenderer.DrawText(g, _badge, _form.captionFont, new Point(tx, 12), _form.warningColor, TextFormatFlags.NoPrefix);
                }
                var descRect = new Rectangle(x, 30, Width - x - 60, Height - 32);
                TextRenderer.DrawText(g, _description, _form.captionFont, descRect, _form.textMutedColor, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);

                // The switch: a pill with its knob on the right when on.
                var track = new Rectangle(Width - 50, (Height - 20) / 2, 38, 20);
                using (var trackBrush = new SolidBrush(Checked ? (Enabled ? _form.primaryColor : ColorScheme.DisabledColor) : ColorScheme.LightColorActive))
                    g.FillRoundedRectangle(trackBrush, track, 10);
                int knobX = Checked ? track.Right - 18 : track.X + 2;
                using (var knob = new SolidBrush(Color.White))
                    g.FillEllipse(knob, knobX, track.Y + 2, 16, 16);
            }
        }

        /// <summary>The host the plug-ins build their settings panels with: the window's own factories.</summary>
        private sealed class PluginUIHostImpl : IPluginUIHost
        {
            private readonly MainForm _form;

            public PluginUIHostImpl(MainForm form)
            {
                _form = form;
            }

            public TextBox CreateTextBox(Point location, Size size, bool isPassword = false)
                => _form.CreateModernTextBox(location, size, isPassword);

            public CheckBox CreateToggle(string title, string subtitle, string iconKey, Point location, Size size)
                => _form.CreateModernToggleCard(title, subtitle, "", iconKey, Color.Transparent, location, size, 2, true);

            public PluginNumericInput CreateNumericInput(Point location, Size size, string tooltip, int min, int max, int defaultValue, string unitLabel = null)
            {
                var container = new Panel { Location = location, Size = size, BackColor = Color.Transparent };
                int unitWidth = string.IsNullOrEmpty(unitLabel) ? 0 : TextRenderer.MeasureText(unitLabel, _form.captionFont).Width + 6;
                var input = new NumericUpDown
                {
                    Minimum = min,
                    Maximum = max,
                    Value = Math.Max(min, Math.Min(max, defaultValue)),
                    Font = _form.inputFont,
                    Location = new Point(0, 0),
                    Width = Math.Max(40, size.Width - unitWidth)
                };
                container.Controls.Add(input);
                if (unitWidth > 0)
                    container.Controls.Add(new Label { Text = unitLabel, Font = _form.captionFont, ForeColor = _form.textMutedColor, AutoSize = true, Location = new Point(input.Right + 4, 4), BackColor = Color.Transparent });
                if (!string.IsNullOrEmpty(tooltip))
                    _form.toolTip.SetToolTip(input, tooltip);

                return new PluginNumericInput
                {
                    ContainerControl = container,
                    GetValue = () => input.Value,
                    SetValue = v => input.Value = Math.Max(input.Minimum, Math.Min(input.Maximum, v)),
                    BindValueChanged = handler => input.ValueChanged += handler
                };
            }

            public Button CreateButton(string text, Point location, Size size, Color? accentColor = null)
            {
                var button = _form.CreateModernButton(text, accentColor ?? _form.primaryColor, size.Width);
                button.Location = location;
                button.Height = size.Height;
                return button;
            }

            public void Log(string message) => Logger.Log(message);

            public void ApplyTheme(Control root)
            {
                if (root == null) return;
                foreach (Control c in root.Controls)
                {
                    if (c is ControlExtensions.ModernButton mb)
                    {
                        mb.FillColor = _form.primaryColor;
                        mb.HoverColor = ColorScheme.PrimaryColorHover;
                        mb.ActiveColor = ColorScheme.PrimaryColorActive;
                    }
                    else if (c is Button b)
                    {
                        b.FlatStyle = FlatStyle.Flat;
                        b.FlatAppearance.BorderColor = _form.primaryColor;
                        b.ForeColor = _form.primaryColor;
                    }
                    ApplyTheme(c);
                }
            }

            public bool IsPremiumUser => LicenseManager.IsPremiumActive() || LicenseManager.IsTrialActive();
        }
    }
}
