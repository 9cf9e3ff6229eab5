// These are blank placeholder images, not the program's art: plain shapes drawn in code in the
// colour each name says, created once on first use.
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WhereAreMyAircraft.Properties
{
    internal static class Resources
    {
        private static Image wamaOn, wamaOff, ledGreenBright, ledGreenDark, ledOrange, ledYellowBright, icon;

        /// <summary>Toggle switched on: green bar, knob on the right.</summary>
        public static Image WAMA_on { get { return wamaOn ?? (wamaOn = Toggle(Color.FromArgb(0, 170, 0), true)); } }

        /// <summary>Toggle switched off: grey bar, knob on the left.</summary>
        public static Image WAMA_off { get { return wamaOff ?? (wamaOff = Toggle(Color.Gray, false)); } }

        public static Image led_circle_green_bright { get { return ledGreenBright ?? (ledGreenBright = Led(Color.Lime)); } }

        public static Image led_circle_green_dark { get { return ledGreenDark ?? (ledGreenDark = Led(Color.DarkGreen)); } }

        public static Image led_circle_orange { get { return ledOrange ?? (ledOrange = Led(Color.Orange)); } }

        public static Image led_circle_yellow_bright { get { return ledYellowBright ?? (ledYellowBright = Led(Color.Yellow)); } }

        /// <summary>Program icon: a plain orange square.</summary>
        public static Image wamaicon
        {
            get
            {
                if (icon == null)
                {
                    Bitmap b = new Bitmap(32, 32);
                    using (Graphics g = Graphics.FromImage(b))
                    {
                        g.Clear(ColorTranslator.FromHtml("#FF5A00"));
                    }
                    icon = b;
                }
                return icon;
            }
        }

        // 32x16 rounded bar in the given colour with a white knob at one end.
        private static Image Toggle(Color color, bool on)
        {
            Bitmap b = new Bitmap(32, 16);
            using (Graphics g = Graphics.FromImage(b))
            using (Brush brush = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(brush, 0, 0, 15, 15);
                g.FillEllipse(brush, 16, 0, 15, 15);
                g.FillRectangle(brush, 8, 0, 16, 16);
                g.FillEllipse(Brushes.White, on ? 18 : 2, 2, 11, 11);
            }
            return b;
        }

        // 16x16 filled circle in the given colour.
        private static Image Led(Color color)
        {
            Bitmap b = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(b))
            using (Brush brush = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(brush, 1, 1, 14, 14);
            }
            return b;
        }
    }
}
