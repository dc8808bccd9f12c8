// Stand-in for the RagePluginHook SDK (not the real one): Game, GameFiber, Graphics and the
// Plugin attribute, printing to standard output and drawing onto a bitmap.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Rage.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name) { Name = name; }
        public string Name { get; }
        public string Description { get; set; }
        public string Author { get; set; }
        /// <summary>Full name of the entry method; EntryPoint.Main when empty.</summary>
        public string EntryPoint { get; set; }
    }
}

namespace Rage
{
    public struct MouseState
    {
        public float X, Y;
        public bool IsLeftButtonDown;
    }

    public static class Game
    {
        private static readonly HashSet<Keys> keysDown = new HashSet<Keys>();
        private static readonly object output = new object();
        private static Player player;

        public static event EventHandler<GraphicsEventArgs> RawFrameRender;
        /// <summary>
        /// Always 1280 by 720 in this stub, unlike RagePluginHook, which reports the game's actual
        /// resolution.
        /// </summary>
        public static Size Resolution { get; } = new Size(1280, 720);
        public static MouseState Mouse { get; set; } = new MouseState { X = 0.5f, Y = 0.5f };

        public static Player LocalPlayer
        {
            get { lock (output) { return player ?? (player = new Player()); } }
        }

        public static void DisplayNotification(string text) { Print("[notify] " + text); }
        /// <summary>
        /// The duration is ignored and the text only printed, unlike RagePluginHook, which shows
        /// the subtitle on screen for that long.
        /// </summary>
        public static void DisplaySubtitle(string text, int duration) { Print("[subtitle] " + text); }

        public static void LogTrivial(string text)
        {
            Print("[log] " + text);
            lock (output) File.AppendAllText("RagePluginHook.log", DateTime.Now.ToString("HH:mm:ss") + " " + text + Environment.NewLine);
        }

        internal static void Print(string line) { lock (output) Console.WriteLine(line); }

        public static bool IsKeyDownRightNow(Keys key) { lock (keysDown) return keysDown.Contains(key); }

        /// <summary>Presses or releases a key, as the player does.</summary>
        public static void SetKey(Keys key, bool down)
        {
            lock (keysDown) { if (down) keysDown.Add(key); else keysDown.Remove(key); }
        }

        public static MouseState GetMouseState() { return Mouse; }

        /// <summary>Raises RawFrameRender with one frame's graphics.</summary>
        public static void RenderFrame(Graphics graphics)
        {
            RawFrameRender?.Invoke(null, new GraphicsEventArgs(graphics));
        }
    }

    public sealed class GameFiber
    {
        private readonly Thread thread;

        private GameFiber(ThreadStart start, string name)
        {
            // A plain background thread, so fibers run at the same time as each other and the
            // frame thread, unlike RagePluginHook, whose fibers take turns on the game thread and
            // must yield.
            thread = new Thread(start) { IsBackground = true, Name = name };
        }

        public static GameFiber StartNew(ThreadStart start, string name)
        {
            var fiber = new GameFiber(start, name);
            fiber.thread.Start();
            return fiber;
        }

        public static void Wait(int milliseconds) { Thread.Sleep(Math.Max(0, milliseconds)); }
        public static void Yield() { Thread.Sleep(1); }
    }

    public sealed class GraphicsEventArgs : EventArgs
    {
        public GraphicsEventArgs(Graphics graphics) { Graphics = graphics; }
        public Graphics Graphics { get; }
    }

    /// <summary>Draws onto one frame's bitmap.</summary>
    public sealed class Graphics
    {
        private readonly System.Drawing.Graphics canvas;

        public Graphics(System.Drawing.Graphics canvas) { this.canvas = canvas; }

        public void DrawRectangle(RectangleF rectangle, Color color)
        {
            using (var brush = new SolidBrush(color)) canvas.FillRectangle(brush, rectangle);
        }

        public void DrawText(string text, string fontName, float fontSize, PointF position, Color color)
        {
            using (var font = new Font(fontName, Math.Max(1f, fontSize), GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(color))
                canvas.DrawString(text, font, brush, position);
        }
    }
}
