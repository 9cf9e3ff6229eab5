// A stand-in for the simulator's client API and for the simulator itself, not the real one.
// StandIn is the small public entry through which tests and tries read the simulated world and
// play script commands; it also holds the log and the window wake-up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect
{
    public static class StandIn
    {
        /// <summary>The one lock over the world, every connection and the log.</summary>
        public static readonly object Sync = new object();
        static readonly List<string> log = new List<string>();
        static World world;

        /// <summary>The world of SIMCONNECT_WORLD, loaded on the first connection (again when the path changes or after Reset).</summary>
        internal static World Open()
        {
            string path = Environment.GetEnvironmentVariable("SIMCONNECT_WORLD");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new COMException("no simulator running (SIMCONNECT_WORLD names no world file)");
            if (world == null || world.Path != path)
            {
                world = new World(path);
                Write("world loaded: " + path);
            }
            if (world.Quit) throw new COMException("the simulator has quit");
            return world;
        }

        /// <summary>Forgets the world: the next connection loads the world file again.</summary>
        public static void Reset()
        {
            lock (Sync)
            {
                foreach (SimConnect c in world?.Connections.ToArray() ?? new SimConnect[0]) c.Dispose();
                world = null;
                log.Clear();
            }
        }

        /// <summary>Runs one script command now (a script line without its @seconds).</summary>
        public static void Run(string command)
        {
            lock (Sync)
            {
                if (world == null) throw new InvalidOperationException("no world loaded");
                world.Run(command);
            }
        }

        /// <summary>Copies of the objects: the user aircraft (id 1) first, then AI aircraft and simulated objects.</summary>
        public static List<SimObject> Objects()
        {
            lock (Sync) return world?.Objects.Select(o => o.Copy()).ToList() ?? new List<SimObject>();
        }

        /// <summary>A copy of one object (0 or 1 is the user aircraft), or null.</summary>
        public static SimObject Object(uint id)
        {
            lock (Sync) return world?.Find(id)?.Copy();
        }

        /// <summary>The text of the open menu (items separated by '|'), or null.</summary>
        public static string Menu
        {
            get { lock (Sync) return world?.Menu?.text; }
        }

        /// <summary>The active flight plan file ("" when none).</summary>
        public static string FlightPlan
        {
            get { lock (Sync) return world?.FlightPlan; }
        }

        /// <summary>A state the system events set: "Sim", "View", "Pause".</summary>
        public static uint State(string name)
        {
            lock (Sync) return world != null && world.States.TryGetValue(name, out uint v) ? v : 0;
        }

        /// <summary>Every log line so far (calls received "&lt;-", replies sent "-&gt;").</summary>
        public static string[] Log
        {
            get { lock (Sync) return log.ToArray(); }
        }

        internal static void Write(string line)
        {
            lock (Sync) log.Add(line);
            Console.Error.WriteLine("[sim] " + line);
        }

        // ---- waking the window: post the user message to it ----------------------------------

        static MethodInfo xplatPost;
        static Type msgType;

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        internal static void Post(IntPtr hWnd, uint msg)
        {
            if (hWnd == IntPtr.Zero) return;
            if (Type.GetType("Mono.Runtime") == null)
            {
                PostMessage(hWnd, msg, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            if (xplatPost == null)
            {
                Type x = Type.GetType("System.Windows.Forms.XplatUI, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", true);
                msgType = x.Assembly.GetType("System.Windows.Forms.Msg", true);
                xplatPost = x.GetMethod("PostMessage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                    new[] { typeof(IntPtr), msgType, typeof(IntPtr), typeof(IntPtr) }, null);
            }
            xplatPost.Invoke(null, new object[] { hWnd, Enum.ToObject(msgType, msg), IntPtr.Zero, IntPtr.Zero });
        }
    }
}
