/*
 * Holds the application's palette as static readonly System.Drawing colours that UI code reads
 * directly; nothing is computed beyond the one-time static initialisation. Most groups give a base
 * shade plus Hover and Active variants, each darker than the one before, so a control can deepen
 * its colour as the pointer enters and then presses. Several fields repeat the same RGB triple
 * under different names, and since each is a separate field, changing one leaves its twins as they
 * were. Every three-argument FromArgb call yields a fully opaque colour.
 */
using System.Drawing;

namespace GardeVio.UI.Helpers
{
    /// <summary>
    /// Professional color scheme for the application
    /// </summary>
    public static class ColorScheme
    {
        // Primary colors
        public static readonly Color PrimaryColor = Color.FromArgb(59, 130, 246);
        /// <summary>
        /// Each step darkens all three channels, e.g. blue 246 to 235 to 216.
        /// </summary>
        public static readonly Color PrimaryColorHover = Color.FromArgb(37, 99, 235);
        public static readonly Color PrimaryColorActive = Color.FromArgb(29, 78, 216);

        // Secondary colors
        public static readonly Color SecondaryColor = Color.FromArgb(107, 114, 128);
        public static readonly Color SecondaryColorHover = Color.FromArgb(75, 85, 99);
        public static readonly Color SecondaryColorActive = Color.FromArgb(55, 65, 81);

        // Success colors
        public static readonly Color SuccessColor = Color.FromArgb(34, 197, 94);
        public static readonly Color SuccessColorHover = Color.FromArgb(22, 163, 74);
        public static readonly Color SuccessColorActive = Color.FromArgb(21, 128, 61);

        // Warning colors
        public static readonly Color WarningColor = Color.FromArgb(245, 158, 11);
        public static readonly Color WarningColorHover = Color.FromArgb(217, 119, 6);
        public static readonly Color WarningColorActive = Color.FromArgb(180, 83, 9);

        // Danger colors
        public static readonly Color DangerColor = Color.FromArgb(239, 68, 68);
        public static readonly Color DangerColorHover = Color.FromArgb(220, 38, 38);
        public static readonly Color DangerColorActive = Color.FromArgb(185, 28, 28);

        // Info colors
        public static readonly Color InfoColor = Color.FromArgb(6, 182, 212);
        public static readonly Color InfoColorHover = Color.FromArgb(8, 145, 178);
        public static readonly Color InfoColorActive = Color.FromArgb(14, 116, 144);

        // Light colors
        public static readonly Color LightColor = Color.FromArgb(243, 244, 246);
        public static readonly Color LightColorHover = Color.FromArgb(229, 231, 235);
        public static readonly Color LightColorActive = Color.FromArgb(209, 213, 219);

        // Dark colors
        public static readonly Color DarkColor = Color.FromArgb(55, 65, 81);
        /// <summary>
        /// The Active shade here (17,24,39) is the same triple as TextColor.
        /// </summary>
        public static readonly Color DarkColorHover = Color.FromArgb(31, 41, 55);
        public static readonly Color DarkColorActive = Color.FromArgb(17, 24, 39);

        // Background colors
        public static readonly Color BackgroundColor = Color.FromArgb(255, 255, 255);
        public static readonly Color BackgroundSecondaryColor = Color.FromArgb(249, 250, 251);
        /// <summary>
        /// Same value as BackgroundColor; editing one does not change the other.
        /// </summary>
        public static readonly Color SurfaceColor = Color.FromArgb(255, 255, 255);
        /// <summary>
        /// Repeats LightColor.
        /// </summary>
        public static readonly Color SurfaceSecondaryColor = Color.FromArgb(243, 244, 246);

        // Border colors
        public static readonly Color BorderColor = Color.FromArgb(229, 231, 235);
        /// <summary>
        /// Same triple as InputBorderColor and LightColorActive.
        /// </summary>
        public static readonly Color BorderSecondaryColor = Color.FromArgb(209, 213, 219);

        // Text colors
        public static readonly Color TextColor = Color.FromArgb(17, 24, 39);
        /// <summary>
        /// Same triple as DarkColor and SecondaryColorActive, while TextMutedColor repeats
        /// SecondaryColor.
        /// </summary>
        public static readonly Color TextSecondaryColor = Color.FromArgb(55, 65, 81);
        public static readonly Color TextMutedColor = Color.FromArgb(107, 114, 128);
        public static readonly Color TextOnPrimaryColor = Color.FromArgb(255, 255, 255);
        public static readonly Color TextOnDarkColor = Color.FromArgb(255, 255, 255);

        // Input colors
        public static readonly Color InputColor = Color.FromArgb(255, 255, 255);
        public static readonly Color InputBorderColor = Color.FromArgb(209, 213, 219);
        /// <summary>
        /// Matches PrimaryColor, so a focused input shows the primary blue.
        /// </summary>
        public static readonly Color InputFocusColor = Color.FromArgb(59, 130, 246);

        // Disabled colors
        public static readonly Color DisabledColor = Color.FromArgb(200, 200, 200);

        // Navigation colors
        public static readonly Color NavColor = Color.FromArgb(30, 41, 59);
        /// <summary>
        /// Unlike the other groups, the hover shade is lighter than NavColor (51,65,85 against
        /// 30,41,59) while the active shade is darker.
        /// </summary>
        public static readonly Color NavHoverColor = Color.FromArgb(51, 65, 85);
        public static readonly Color NavActiveColor = Color.FromArgb(15, 23, 42);

        // Utility colors
        public static readonly Color TransparentColor = Color.Transparent;
        /// <summary>
        /// With four arguments the first is alpha, so 128 of 255 gives roughly half opacity.
        /// </summary>
        public static readonly Color OverlayColor = Color.FromArgb(128, 0, 0, 0); // Semi-transparent black
        /// <summary>
        /// Built from RGB rather than taken from Color.White, so Color equality against Color.White
        /// returns false even though the channels match.
        /// </summary>
        public static readonly Color WhiteColor = Color.FromArgb(255, 255, 255);
        public static readonly Color BlackColor = Color.FromArgb(0, 0, 0);
    }
}
