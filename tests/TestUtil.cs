using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BengYiBeng.Tests
{
    // Settings and the MIDI stand-in's log go to a temporary folder, never to the user's.
    internal static class T
    {
        /// <summary>
        /// The process id keeps concurrent test runs from sharing settings or a MIDI log.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "bengyibeng-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string SettingsFile = Path.Combine(Dir, "BengYiBeng", "settings.txt");
        public static readonly string MidiLog = Path.Combine(Dir, "midi.log");
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // A first start: no settings, an empty MIDI log.
        public static void Fresh()
        {
            Directory.CreateDirectory(Dir);
            // Pointing the config home at Dir puts the settings under Dir/BengYiBeng, where
            // SettingsFile looks.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
            Environment.SetEnvironmentVariable("WINMM_LOG", MidiLog);
            File.Delete(SettingsFile);
            File.Delete(MidiLog);
        }

        public static object Get(object o, string field) { return o.GetType().GetField(field, Any).GetValue(o); }
        public static void Set(object o, string field, object v) { o.GetType().GetField(field, Any).SetValue(o, v); }
        public static Game GameOf(GameForm f) { return (Game)Get(f, "game"); }

        public static PointF At(Game g, string rect)
        {
            RectangleF r = (RectangleF)Get(g, rect);
            Assert.False(r.IsEmpty, rect + " is not on screen");
            return new PointF(r.X + r.Width / 2, r.Y + r.Height / 2);
        }

        public static Bitmap Frame(Game g)
        {
            Bitmap bmp = new Bitmap((int)g.W, (int)g.H);
            using (Graphics gr = Graphics.FromImage(bmp)) g.Draw(gr);
            return bmp;
        }

        public static void Draw(Game g) { Frame(g).Dispose(); }

        /// <summary>
        /// Drawing first lays out the rectangles, since At fails on an empty one.
        /// </summary>
        public static void Click(Game g, string rect) { Draw(g); g.OnPress(At(g, rect)); g.OnRelease(); }

        // The form's own handlers, reached through the events its constructor wired.
        public static void Raise(Control c, string method, EventArgs e)
        {
            // OnKeyDown and the like are protected, so they are found by reflection with their
            // exact argument type.
            typeof(Control).GetMethod(method, Any, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
        }
        public static void Key(GameForm f, Keys k)
        {
            Raise(f, "OnKeyDown", new KeyEventArgs(k));
            Raise(f, "OnKeyUp", new KeyEventArgs(k));
        }

        public static void Run(Game g, double seconds) { Until(g, () => false, seconds); }

        public static bool Until(Game g, Func<bool> done, double seconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                // A timeout returns false; Run passes a test that never succeeds, so it always
                // runs the full time.
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                g.Update();
                Thread.Sleep(4);
            }
            return true;
        }

        // A game past splash and agreement, ready to jump.
        public static Game Playing()
        {
            Game g = new Game(480, 900);
            g.TestSetNextKind("normal");
            g.Reset(false);
            return g;
        }

        public static Box NextBox(Game g) { return (Box)typeof(Game).GetMethod("NextBox", Any).Invoke(g, null); }

        // The charge that carries the jump dist blocks (Game.DistanceForPower backwards).
        public static double HoldFor(double dist) { return (dist - 0.35) / 2.25 * 900; }

        // Charge for holdMs, release, and wait till the jump has ended; the block after the next is a plain one.
        public static void Hop(Game g, double holdMs)
        {
            g.TestSetNextKind("normal");
            g.OnPress(new PointF(-1, -1));
            Assert.Equal(GameState.Charging, g.State);
            // The 3 ms slack, under one 4 ms sleep, stops the charge near holdMs instead of a step
            // past it.
            Until(g, () => g.Power * 900 >= holdMs - 3, 3);
            g.OnRelease();
            Assert.True(Until(g, () => g.State != GameState.Jumping, 2));
        }
    }
}
