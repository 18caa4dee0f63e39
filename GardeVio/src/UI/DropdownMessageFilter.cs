using System.Drawing;
using System.Windows.Forms;

namespace GardeVio.UI
{
    /// <summary>
    /// Application-wide mouse filter that hides a floating dropdown when the user clicks anywhere
    /// outside it. Clicks on the toggle (the button that opens the dropdown) are left to the
    /// toggle's own handler, so it can close the dropdown itself. Register it with
    /// Application.AddMessageFilter while the dropdown exists and remove it afterwards.
    /// </summary>
    public class DropdownMessageFilter : IMessageFilter
    {
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_NCLBUTTONDOWN = 0x00A1;

        private readonly Control _dropdown;
        private readonly Control _toggle;

        public DropdownMessageFilter(Control dropdown, Control toggle)
        {
            _dropdown = dropdown;
            _toggle = toggle;
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_LBUTTONDOWN && m.Msg != WM_RBUTTONDOWN &&
                m.Msg != WM_MBUTTONDOWN && m.Msg != WM_NCLBUTTONDOWN)
                return false;

            if (_dropdown == null || _dropdown.IsDisposed || !_dropdown.Visible)
                return false;

            Point cursor = Control.MousePosition;
            if (ContainsScreenPoint(_dropdown, cursor) || ContainsScreenPoint(_toggle, cursor))
                return false;

            _dropdown.Visible = false;
            // The click itself still goes through to whatever was clicked.
            return false;
        }

        private static bool ContainsScreenPoint(Control control, Point screenPoint)
        {
            if (control == null || control.IsDisposed || !control.IsHandleCreated) return false;
            return control.RectangleToScreen(control.ClientRectangle).Contains(screenPoint);
        }
    }
}
