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
                long lParam = (long)m.LParam;
                // Bit 24 marks the right Ctrl; scan code 0x36 is the right Shift.
                if (key == Keys.ControlKey) key = ((lParam >> 24) & 1) == 1 ? Keys.RControlKey : Keys.LControlKey;
                if (key == Keys.ShiftKey) key = ((lParam >> 16) & 0xFF) == 0x36 ? Keys.RShiftKey : Keys.LShiftKey;
                OnKeyAction?.Invoke(new KeyArgs(type, (uint)key));
                return false;
            }
        }
    }
}
