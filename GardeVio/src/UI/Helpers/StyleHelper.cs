/*
 * Holds the shared fonts and the methods that build or restyle buttons, card panels, section
 * labels and metric cards, so dialogs and pages look alike. Each button method has two paths. A
 * ControlExtensions.ModernButton gets its fill, hover and active colours as properties. A plain
 * Button is switched to flat style and given mouse handlers that swap its BackColor.
 * CreateCardPanel is the base other builders use: it re-clips the panel to a rounded region on
 * each size change and paints the border and optional stripes on each Paint, and CreateInfoCard
 * adds an icon chip, a title and a body label whose width follows the card.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GardeVio.UI.Controls;

namespace GardeVio.UI.Helpers
{
    /// <summary>
    /// Provides consistent styling methods for WinForms controls
    /// </summary>
    public static class StyleHelper
    {
        #region Typography Constants

        /// <summary>Page titles</summary>
        public static readonly Font TitleFont = new Font("Segoe UI", 20, FontStyle.Regular);

        /// <summary>Section headers</summary>
        public static readonly Font HeaderFont = new Font("Segoe UI", 16, FontStyle.Bold);

        /// <summary>Section titles</summary>
        public static readonly Font SectionTitleFont = new Font("Segoe UI", 14, FontStyle.Bold);

        /// <summary>Section subtitles</summary>
        public static readonly Font SectionSubtitleFont = new Font("Segoe UI", 10, FontStyle.Regular);

        /// <summary>Body text</summary>
        public static readonly Font DefaultFont = new Font("Segoe UI", 10, FontStyle.Regular);

        /// <summary>Buttons</summary>
        public static readonly Font ButtonFont = new Font("Segoe UI", 10, FontStyle.Regular);

        /// <summary>Labels and secondary text</summary>
        public static readonly Font LabelFont = new Font("Segoe UI", 9, FontStyle.Regular);

        /// <summary>Captions and hints</summary>
        public static readonly Font CaptionFont = new Font("Segoe UI", 9, FontStyle.Regular);

        #endregion

        #region Button Styling Methods

        /// <summary>
        /// Applies primary button styling (primary fill, light text, rounded corners)
        /// </summary>
        public static void ApplyPrimaryButtonStyle(Button btn)
        {
            // ModernButton draws its own states from these properties, so this path attaches no
            // handlers; the plain Button path below emulates hover and press itself.
            if (btn is ControlExtensions.ModernButton modernBtn)
            {
                modernBtn.FillColor = ColorScheme.PrimaryColor;
                modernBtn.HoverColor = ColorScheme.PrimaryColorHover;
                modernBtn.ActiveColor = ColorScheme.PrimaryColorActive;
                modernBtn.BorderRadius = 6;
                modernBtn.ForeColor = ColorScheme.TextOnPrimaryColor;
                modernBtn.Font = ButtonFont;
                modernBtn.Cursor = Cursors.Hand;
            }
            else
            {
                // BorderSize 0 removes the flat-style border so only the fill colour shows.
                btn.FlatStyle = FlatStyle.Flat;
                btn.FlatAppearance.BorderSize = 0;
                btn.BackColor = ColorScheme.PrimaryColor;
                btn.ForeColor = ColorScheme.TextOnPrimaryColor;
                btn.Font = ButtonFont;
                btn.Cursor = Cursors.Hand;

                // Hover and pressed states using event handlers
                btn.MouseEnter += (s, e) => btn.BackColor = ColorScheme.PrimaryColorHover;
                btn.MouseLeave += (s, e) => btn.BackColor = ColorScheme.PrimaryColor;
                // Colour cycle for a plain Button: entering sets hover, pressing sets active, and
                // leaving restores the base colour; no handler here reacts to mouse-up.
                btn.MouseDown += (s, e) => btn.BackColor = ColorScheme.PrimaryColorActive;
            }
        }

        /// <summary>
        /// Applies secondary button styling
        /// </summary>
        public static void ApplySecondaryButtonStyle(Button btn)
        {
            if (btn is ControlExtensions.ModernButton modernBtn)
            {
                // Same structure as the primary style with its own three colours; the text colour
                // is still TextOnPrimaryColor.
                modernBtn.FillColor = ColorScheme.SecondaryColor;
                modernBtn.HoverColor = ColorScheme.SecondaryColorHover;
                modernBtn.ActiveColor = ColorScheme.SecondaryColorActive;
                modernBtn.BorderRadius = 6;
                modernBtn.ForeColor = ColorScheme.TextOnPrimaryColor;
                modernBtn.Font = ButtonFont;
                modernBtn.Cursor = Cursors.Hand;
            }
            else
            {
                btn.FlatStyle = FlatStyle.Flat;
                btn.FlatAppearance.BorderSize = 0;
                btn.BackColor = ColorScheme.SecondaryColor;
                btn.ForeColor = ColorScheme.TextOnPrimaryColor;
                btn.Font = ButtonFont;
                btn.Cursor = Cursors.Hand;

                btn.MouseEnter += (s, e) => btn.BackColor = ColorScheme.SecondaryColorHover;
                btn.MouseLeave += (s, e) => btn.BackColor = ColorScheme.SecondaryColor;
                btn.MouseDown += (s, e) => btn.BackColor = ColorScheme.SecondaryColorActive;
            }
        }

        /// <summary>
        /// Applies success button styling
        /// </summary>
        public static void ApplySuccessButtonStyle(Button btn)
        {
            if (btn is ControlExtensions.ModernButton modernBtn)
            {
                // Same structure as the primary style with the success colours.
                modernBtn.FillColor = ColorScheme.SuccessColor;
                modernBtn.HoverColor = ColorScheme.SuccessColorHover;
                modernBtn.ActiveColor = ColorScheme.SuccessColorActive;
                modernBtn.BorderRadius = 6;
                modernBtn.ForeColor = ColorScheme.TextOnPrimaryColor;
                modernBtn.Font = ButtonFont;
                modernBtn.Cursor = Cursors.Hand;
            }
            else
            {
                btn.FlatStyle = FlatStyle.Flat;
                btn.FlatAppearance.BorderSize = 0;
                btn.BackColor = ColorScheme.SuccessColor;
                btn.ForeColor = ColorScheme.TextOnPrimaryColor;
                btn.Font = ButtonFont;
                btn.Cursor = Cursors.Hand;

                btn.MouseEnter += (s, e) => btn.BackColor = ColorScheme.SuccessColorHover;
                btn.MouseLeave += (s, e) => btn.BackColor = ColorScheme.SuccessColor;
                btn.MouseDown += (s, e) => btn.BackColor = ColorScheme.SuccessColorActive;
            }
        }

        /// <summary>
        /// Applies danger button styling (for destructive actions)
        /// </summary>
        public static void ApplyDangerButtonStyle(Button btn)
        {
            if (btn is ControlExtensions.ModernButton modernBtn)
            {
                // Same structure as the primary style with the danger colours.
                modernBtn.FillColor = ColorScheme.DangerColor;
                modernBtn.HoverColor = ColorScheme.DangerColorHover;
                modernBtn.ActiveColor = ColorScheme.DangerColorActive;
                modernBtn.BorderRadius = 6;
                modernBtn.ForeColor = ColorScheme.TextOnPrimaryColor;
                modernBtn.Font = ButtonFont;
                modernBtn.Cursor = Cursors.Hand;
            }
            else
            {
                btn.FlatStyle = FlatStyle.Flat;
                btn.FlatAppearance.BorderSize = 0;
                btn.BackColor = ColorScheme.DangerColor;
                btn.ForeColor = ColorScheme.TextOnPrimaryColor;
                btn.Font = ButtonFont;
                btn.Cursor = Cursors.Hand;

                btn.MouseEnter += (s, e) => btn.BackColor = ColorScheme.DangerColorHover;
                btn.MouseLeave += (s, e) => btn.BackColor = ColorScheme.DangerColor;
                btn.MouseDown += (s, e) => btn.BackColor = ColorScheme.DangerColorActive;
            }
        }

        /// <summary>
        /// Applies outline button styling (surface background, border, regular text color)
        /// </summary>
        public static void ApplyOutlineButtonStyle(Button btn)
        {
            if (btn is ControlExtensions.ModernButton modernBtn)
            {
                // Unlike the filled styles, this adds a 1px BorderColor outline and regular text
                // colour on a surface fill; ActiveColor equals FillColor, so a press shows the
                // base fill.
                modernBtn.FillColor = ColorScheme.SurfaceColor;
                modernBtn.HoverColor = ColorScheme.SurfaceSecondaryColor;
                modernBtn.ActiveColor = ColorScheme.SurfaceColor;
                modernBtn.BorderColor = ColorScheme.BorderColor;
                modernBtn.BorderThickness = 1;
                modernBtn.BorderRadius = 6;
                modernBtn.ForeColor = ColorScheme.TextColor;
                modernBtn.Font = ButtonFont;
                modernBtn.Cursor = Cursors.Hand;
            }
            else
            {
                btn.FlatStyle = FlatStyle.Flat;
                btn.FlatAppearance.BorderSize = 1;
                btn.FlatAppearance.BorderColor = ColorScheme.BorderColor;
                btn.BackColor = ColorScheme.SurfaceColor;
                btn.ForeColor = ColorScheme.TextColor;
                btn.Font = ButtonFont;
                btn.Cursor = Cursors.Hand;

                // This path has no MouseDown handler, so a press keeps the hover colour.
                btn.MouseEnter += (s, e) => btn.BackColor = ColorScheme.SurfaceSecondaryColor;
                btn.MouseLeave += (s, e) => btn.BackColor = ColorScheme.SurfaceColor;
            }
        }

        /// <summary>
        /// Applies flat button styling (transparent, for tertiary actions)
        /// </summary>
        public static void ApplyFlatButtonStyle(Button btn)
        {
            if (btn is ControlExtensions.ModernButton modernBtn)
            {
                // A transparent fill lets the parent's background show through until hover or
                // press switches it to SurfaceSecondaryColor.
                modernBtn.FillColor = System.Drawing.Color.Transparent;
                modernBtn.HoverColor = ColorScheme.SurfaceSecondaryColor;
                modernBtn.ActiveColor = ColorScheme.SurfaceSecondaryColor;
                modernBtn.BorderRadius = 6;
                modernBtn.ForeColor = ColorScheme.TextColor;
                modernBtn.Font = ButtonFont;
                modernBtn.Cursor = Cursors.Hand;
            }
            else
            {
                btn.FlatStyle = FlatStyle.Flat;
                btn.FlatAppearance.BorderSize = 0;
                btn.BackColor = System.Drawing.Color.Transparent;
                btn.ForeColor = ColorScheme.TextColor;
                btn.Font = ButtonFont;
                btn.Cursor = Cursors.Hand;

                btn.MouseEnter += (s, e) => btn.BackColor = ColorScheme.SurfaceSecondaryColor;
                btn.MouseLeave += (s, e) => btn.BackColor = System.Drawing.Color.Transparent;
            }
        }

        #endregion

        #region Panel Styling Methods

        /// <summary>
        /// Creates a card panel with rounded corners, a thin border and
        /// optional accent stripes.
        /// </summary>
        /// <param name="leftStripeColor">Optional thick left stripe color</param>
        public static Panel CreateCardPanel(Color? leftStripeColor = null, Color? topStripeColor = null, int cornerRadius = 8)
        {
            // Padding 20 sets the default inner spacing, which CreateInfoCard clears; the 15px
            // bottom margin only applies inside layout containers that honour Margin.
            var panel = new Panel
            {
                BackColor = ColorScheme.SurfaceColor,
                Padding = new Padding(20),
                Margin = new Padding(0, 0, 0, 15)
            };

            // Rebuilds the clipping region on every size change so the rounded outline matches the
            // current size; a zero width or height is skipped.
            panel.SizeChanged += (s, e) =>
            {
                if (panel.Width > 0 && panel.Height > 0)
                {
                    // The path is disposed as soon as the Region has been built from it.
                    using (var path = GraphicsExtensions.CreateRoundedRectanglePath(
                        new Rectangle(0, 0, panel.Width, panel.Height), cornerRadius))
                    {
                        // Setting Region clips both drawing and mouse hit-testing to the rounded
                        // shape.
                        panel.Region = new Region(path);
                    }
                }
            };

            panel.Paint += (s, e) =>
            {
                // The rectangle is one pixel smaller than the panel so a 1px border on the right
                // and bottom edges stays inside the client area; a 444x160 panel gives (0, 0, 443,
                // 159). Null stripe colours are passed straight to DrawCardWithStripe.
                e.Graphics.DrawCardWithStripe(
                    new Rectangle(0, 0, panel.Width - 1, panel.Height - 1),
                    cornerRadius,
                    ColorScheme.BorderColor,
                    1,
                    topStripeColor,
                    leftStripeColor);
            };

            // cornerRadius and the stripe colours are captured by both handlers, so they stay
            // fixed for the life of the panel.
            return panel;
        }

        #endregion

        /// <summary>
        /// Creates a section title label
        /// </summary>
        public static Label CreateSectionTitle(string text)
        {
            // AutoSize fits the label to its text; the 10px bottom margin separates it from the
            // next control in a layout container.
            return new Label
            {
                Text = text,
                Font = SectionTitleFont,
                ForeColor = ColorScheme.TextColor,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 10)
            };
        }

        /// <summary>
        /// Creates a section subtitle label
        /// </summary>
        public static Label CreateSectionSubtitle(string text)
        {
            // Same pattern as CreateSectionTitle with the subtitle font, secondary text colour and
            // a larger 20px bottom margin.
            return new Label
            {
                Text = text,
                Font = SectionSubtitleFont,
                ForeColor = ColorScheme.TextSecondaryColor,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 20)
            };
        }

        /// <summary>
        /// Creates a consistent metric/info card with an accent-tinted icon chip,
        /// a bold metric title, and muted body copy. Keeps dashboard and endpoint
        /// cards visually aligned.
        /// </summary>
        public static Panel CreateInfoCard(string iconKey, string title, string body, Color accentColor)
        {
            // leftStripe = null: the icon chip carries the accent; a tall stripe
            // reads as out of place in a compact metric card.
            var card = CreateCardPanel(null, accentColor, cornerRadius: 8);
            // Clears the 20px padding set by CreateCardPanel; the children below are all placed by
            // absolute Location values.
            card.Padding = new Padding(0);

            // Icon chip — soft accent tint (~11%) with the icon stamped inside.
            const int chipSize = 36;
            // Shared left inset: the chip, title and body all start at x = 14, and the body reflow
            // subtracts it once for each side.
            int chipMarginLeft = 14;
            var chip = new Panel
            {
                Size = new Size(chipSize, chipSize),
                Location = new Point(chipMarginLeft, 14),
                BackColor = Color.Transparent
            };
            // Only the RGB of accentColor is kept and the alpha is replaced with 28, so an accent
            // with its own transparency still gets the same tint strength.
            chip.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(Color.FromArgb(28, accentColor.R, accentColor.G, accentColor.B)))
                {
                    // Corner radius 8 matches the card's default corner radius.
                    e.Graphics.FillRoundedRectangle(brush, new Rectangle(0, 0, chip.Width, chip.Height), 8);
                }
            };

            const int iconSize = 20;
            // Centring: (36 - 20) / 2 = 8, so the icon sits at (8, 8) inside the chip, leaving an
            // 8px band of tint on every side.
            var picIcon = new PictureBox
            {
                Size = new Size(iconSize, iconSize),
                Location = new Point((chipSize - iconSize) / 2, (chipSize - iconSize) / 2),
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = Color.Transparent
            };
            var iconImg = IconHelper.GetIcon(iconKey, iconSize);
            // When no image comes back for iconKey the PictureBox stays empty and only the tinted
            // chip shows.
            if (iconImg != null) picIcon.Image = iconImg;
            chip.Controls.Add(picIcon);

            // The title sits 6px below the chip (top 14 + size 36 = 50, label at 56); its 9.5pt
            // bold font is created per card rather than taken from the shared fonts.
            var lblTitle = new Label
            {
                Text = title,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = ColorScheme.TextColor,
                Location = new Point(chipMarginLeft, 56),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            // A fixed 180x50 box with AutoSize off, so long text wraps inside it; the card's first
            // resize replaces this width.
            var lblBody = new Label
            {
                Text = body,
                Font = CaptionFont,
                ForeColor = ColorScheme.TextSecondaryColor,
                AutoSize = false,
                BackColor = Color.Transparent,
                Location = new Point(chipMarginLeft, 78),
                Size = new Size(180, 50)
            };

            // Reflow body width if host card resizes (e.g., tile grid on resize)
            card.Resize += (s, e) =>
            {
                // Keeps equal 14px insets on both sides with a floor of 50px: a 240px card gives
                // 212, while a 60px card would give 32 and is raised to 50.
                lblBody.Width = Math.Max(50, card.Width - chipMarginLeft * 2);
            };

            // The chip already contains its PictureBox, so only the three top-level children are
            // added here.
            card.Controls.AddRange(new Control[] { chip, lblTitle, lblBody });
            return card;
        }
    }
}
