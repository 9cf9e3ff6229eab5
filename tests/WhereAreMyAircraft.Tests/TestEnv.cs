using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhereAreMyAircraft.Tests
{
    /// <summary>
    /// Test helpers: a fresh profile folder per test, the stand-in's world file, a message pump,
    /// and reflection into the program's private members.
    /// </summary>
    public static class TestEnv
    {
        public const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Drops the singletons and points the config folder (settings, positions, SQLite) at a
        /// new temporary folder. Returns that folder.
        /// </summary>
        public static string NewProfile()
        {
            CloseDialog();
            Definitions old = (Definitions)typeof(Definitions).GetField("instance", All).GetValue(null);
            if (old != null) old.CloseDatabase();
            typeof(Definitions).GetField("instance", All).SetValue(null, null);
            string dir = Path.Combine(Path.GetTempPath(), "wama-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
            Environment.SetEnvironmentVariable("SIMCONNECT_WORLD", null);
            return dir;
        }

        /// <summary>
        /// Writes a world file for the simulator stand-in and names it in SIMCONNECT_WORLD.
        /// </summary>
        public static string World(string dir, string text)
        {
            string file = Path.Combine(dir, "test.world");
            File.WriteAllText(file, text);
            Environment.SetEnvironmentVariable("SIMCONNECT_WORLD", file);
            return file;
        }

        public static void CloseDialog()
        {
            FieldInfo f = typeof(MainDialog).GetField("instance", All);
            MainDialog d = (MainDialog)f.GetValue(null);
            if (d != null && !d.IsDisposed)
            {
                Set(d, "ShutMeDown", true);
                Call(d, "closeConnection");
                d.Dispose();
            }
            f.SetValue(null, null);
            // the editor keeps the profile it was made with: a new profile gets a new editor
            (Get(typeof(DatabaseEditor), "instance") as Form)?.Dispose();
        }

        /// <summary>
        /// Runs the message loop until the condition holds; false when it timed out.
        /// </summary>
        public static bool Pump(Func<bool> until, int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (until()) return true;
                Thread.Sleep(10);
            }
            return until();
        }

        public static object Get(object o, string name)
        {
            Type t = o as Type ?? o.GetType();
            object target = o is Type ? null : o;
            FieldInfo f = t.GetField(name, All);
            if (f != null) return f.GetValue(target);
            return t.GetProperty(name, All).GetValue(target);
        }

        public static void Set(object o, string name, object value)
        {
            o.GetType().GetField(name, All).SetValue(o, value);
        }

        public static object Call(object o, string name, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            return t.GetMethod(name, All).Invoke(o is Type ? null : o, args);
        }

        public static void Click(MainDialog d, string handler)
        {
            Call(d, handler, null, EventArgs.Empty);
        }
    }
}
