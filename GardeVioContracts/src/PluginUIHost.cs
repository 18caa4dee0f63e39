using System;
using System.Drawing;
using System.Windows.Forms;

namespace GardeVio.Contracts
{
    /// <summary>
    /// Flags indicating what media a login notification plugin wants captured with a login event.
    /// Combine with the bitwise OR operator (|) in output e.g MediaRequirements.WebcamPhoto | MediaRequirements.Screenshot.
    /// </summary>
    [Flags]
    public enum MediaRequirements
    {
        /// <summary>
        /// Zero is the empty set; test flags with HasFlag or a bitwise AND, not equality.
        /// </summary>
        None = 0,
        /// <summary>
        /// Each value is a distinct power of two so flags combine without overlap; a new member
        /// must use 8, 16 and so on.
        /// </summary>
        WebcamPhoto = 1,
        Screenshot = 2,
        AudioRecording = 4
    }

    /// <summary>
    /// Handle returned by <see cref="IPluginUIHost.CreateNumericInput"/>.
    /// Exposes the inner <see cref="NumericUpDown"/> for layout, plus read/write/event
    /// hooks that plugins can use without referencing WinForms' NumericUpDown directly
    /// (which would create a hard dependency from the plugin assembly on the control's type).
    /// </summary>
    public class PluginNumericInput
    {
        /// <summary>
        /// Place ContainerControl in the layout; read and write the number through the delegates.
        /// </summary>
        public Control ContainerControl { get; set; }
        public Func<decimal> GetValue { get; set; }
        public Action<decimal> SetValue { get; set; }
        /// <summary>
        /// Attaches a handler that runs whenever the value changes.
        /// </summary>
        public Action<System.EventHandler> BindValueChanged { get; set; }
    }

    public interface IPluginUIHost
    {
        TextBox CreateTextBox(Point location, Size size, bool isPassword = false);
        CheckBox CreateToggle(string title, string subtitle, string iconKey, Point location, Size size);
        /// <summary>
        /// min and max bound the input; defaultValue should lie between them.
        /// </summary>
        PluginNumericInput CreateNumericInput(Point location, Size size, string tooltip, int min, int max, int defaultValue, string unitLabel = null);
        Button CreateButton(string text, Point location, Size size, Color? accentColor = null);
        void Log(string message); // For the plugin to write to the host's debug console
        void ApplyTheme(Control root); // Ask the host to style this plugin's panel with the host's accent colour
        /// <summary>
        /// Plugins can use this to enable or hide premium-only options.
        /// </summary>
        bool IsPremiumUser { get; }
    }
}
