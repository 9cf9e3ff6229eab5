using System.Windows.Forms;

namespace WhereAreMyAircraft.Helpers
{
    /// <summary>
    /// Reports the keys pressed in the program's windows through an application message
    /// filter. Ctrl and Shift are reported as their left or right keys, as a low-level hook
    /// reports them.
    /// </summary>
    public static class KeyboardHook
    {
        public delegate void KeyAction(KeyArgs args);
        public static event KeyAction OnKeyAction;

        private static KeyFilter filter;

        public static void Start()
        {
            if (filter != null) return;
            filter = new KeyFilter();
            Application.AddMessageFilter(filter);
        }

        public static void Stop()
        {
            if (filter == null) return;
            Application.RemoveMessageFilter(filter);
            filter = null;
        }

        private class KeyFilter : IMessageFilter
        {
            const int WM_SYSKEYDOWN = 0x0104;
            const int WM_SYSKEYUP = 0x0105;

            public bool PreFilterMessage(ref Message m)
            {
                KeyboardMessages type;
                if (m.Msg == (int)KeyboardMessages.WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN) type = KeyboardMessages.WM_KEYDOWN;
                else if (m.Msg == (int)KeyboardMessages.WM_KEYUP || m.Msg == WM_SYSKEYUP) type = KeyboardMessages.WM_KEYUP;
                else return false;

                Keys key = (Keys)((long)m.WParam & 0xFFFF);
                long lParam = (long)m.LParam, scan = (lParam >> 16) & 0xFF;
                // Windows: the right Ctrl is scan code 0x1D with bit 24, the right Shift 0x36. Mono
                // on X11 passes the X key code (right Ctrl 0x69, right Shift 0x3E) and sets bit 24
                // for either Ctrl.
                if (key == Keys.ControlKey) key = scan == 0x69 || scan == 0x1D && ((lParam >> 24) & 1) == 1 ? Keys.RControlKey : Keys.LControlKey;
                if (key == Keys.ShiftKey) key = scan == 0x36 || scan == 0x3E ? Keys.RShiftKey : Keys.LShiftKey;
                OnKeyAction?.Invoke(new KeyArgs(type, (uint)key));
                return false;
            }
        }
    }
}
