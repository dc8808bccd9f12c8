// Stand-in for the game running RagePluginHook (not the real host): loads the plugin DLLs named
// on its command line, starts each entry point on a fiber, runs frames and plays the player's
// actions read from standard input, one a line.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Rage;
using Rage.Attributes;

namespace GameHost
{
    internal static class Program
    {
        private static readonly object frameLock = new object();
        private static Bitmap lastFrame;

        private static int Main(string[] args)
        {
            foreach (string path in args) Load(path);
            new Thread(RunFrames) { IsBackground = true }.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try { Perform(line); }
                catch (Exception ex) { Console.WriteLine("[host] skipped '" + line + "': " + ex.Message); }
            }
            // Ending the process stops the plugins' fibers.
            Console.WriteLine("[host] end of actions");
            Environment.Exit(0);
            return 0;
        }

        private static void Load(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            var plugin = assembly.GetCustomAttribute<PluginAttribute>();
            if (plugin == null)
            {
                Console.WriteLine("[host] loaded library " + assembly.GetName().Name);
                return;
            }
            string entry = string.IsNullOrEmpty(plugin.EntryPoint) ? null : plugin.EntryPoint;
            Type type = entry == null ? assembly.GetTypes().First(t => t.Name == "EntryPoint")
                : assembly.GetType(entry.Substring(0, entry.LastIndexOf('.')), true);
            MethodInfo main = type.GetMethod(entry == null ? "Main" : entry.Substring(entry.LastIndexOf('.') + 1),
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            GameFiber.StartNew(delegate
            {
                try { main.Invoke(null, null); }
                catch (TargetInvocationException ex) { Console.WriteLine("[host] plugin " + plugin.Name + " crashed: " + ex.InnerException); }
            }, plugin.Name);
            Console.WriteLine("[host] started plugin " + plugin.Name + " by " + plugin.Author);
        }

        /// <summary>
        /// Frames are drawn about every 33 milliseconds on a thread of their own, onto a bitmap of
        /// one fixed colour with no game image beneath. This differs from RagePluginHook, which
        /// raises RawFrameRender once per rendered game frame over the game's picture.
        /// </summary>
        private static void RunFrames()
        {
            while (true)
            {
                Size size = Game.Resolution;
                var frame = new Bitmap(size.Width, size.Height);
                using (System.Drawing.Graphics canvas = System.Drawing.Graphics.FromImage(frame))
                {
                    canvas.Clear(Color.FromArgb(46, 58, 52));
                    Game.RenderFrame(new Rage.Graphics(canvas));
                }
                lock (frameLock)
                {
                    lastFrame?.Dispose();
                    lastFrame = frame;
                }
                Thread.Sleep(33);
            }
        }

        private static void Perform(string line)
        {
            string[] word = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Ped player = Game.LocalPlayer.Character;
            switch (word[0].ToLowerInvariant())
            {
                case "press": Game.SetKey(Key(word[1]), true); break;
                case "release": Game.SetKey(Key(word[1]), false); break;
                case "tap":
                    Game.SetKey(Key(word[1]), true);
                    Thread.Sleep(150);
                    Game.SetKey(Key(word[1]), false);
                    Thread.Sleep(100);
                    break;
                case "wait": Thread.Sleep((int)(Number(word[1]) * 1000)); break;
                case "move":
                    {
                        Entity mover = (Entity)player.CurrentVehicle ?? player;
                        mover.Position = new Vector3(Number(word[1]), Number(word[2]), 0f);
                        break;
                    }
                case "ped":
                    new Ped(new Model(word[1]), new Vector3(Number(word[2]), Number(word[3]), 0f), 0f)
                    { IsArmed = word.Length > 4 && word[4] == "armed" };
                    break;
                case "vehicle":
                    {
                        var vehicle = new Vehicle(new Model(word[1]), new Vector3(Number(word[2]), Number(word[3]), 0f), 0f);
                        if (word.Length > 4) vehicle.LicensePlate = word[4];
                        break;
                    }
                case "enter": player.WarpIntoVehicle(Find<Vehicle>(word[1]), -1); break;
                case "exit": player.LeaveVehicle(); break;
                case "speed": Find<Vehicle>(word[1]).Speed = Number(word[2]); break;
                case "aim": Game.LocalPlayer.FreeAimingTarget = word[1] == "none" ? null : Find<Entity>(word[1]); break;
                case "attack": Find<Ped>(word[1]).CombatTarget = player; break;
                case "kill": Find<Entity>(word[1]).Kill(); break;
                case "mouse":
                    Game.Mouse = new MouseState { X = Number(word[1]), Y = Number(word[2]), IsLeftButtonDown = word[3] == "down" };
                    break;
                case "items": Find<Vehicle>(word[1]).Metadata.VehicleSearchItems = line.Split(new[] { ' ' }, 3)[2].Trim(); break;
                case "mic": Environment.SetEnvironmentVariable("MICROPHONE_WAV", UserPath(word[1])); break;
                case "screenshot":
                    lock (frameLock) lastFrame.Save(UserPath(word[1]), ImageFormat.Png);
                    Console.WriteLine("[host] saved " + word[1]);
                    break;
                case "status":
                    foreach (Entity entity in World.GetAllEntities()) Console.WriteLine("[status] " + Describe(entity));
                    break;
                default: throw new ArgumentException("unknown action");
            }
        }

        private static string Describe(Entity entity)
        {
            string text = entity.Model.Name + " at " + entity.Position + (entity.IsDead ? " dead" : "");
            if (entity is Ped ped)
            {
                if (ped.CurrentVehicle != null) text += " in " + ped.CurrentVehicle.Model.Name + " seat " + ped.SeatIndex;
                if (ped.Task.Length > 0) text += " task '" + ped.Task + "'";
                if (ped.HasBlip) text += " blip";
            }
            if (entity is Vehicle vehicle)
            {
                text += " plate " + vehicle.LicensePlate + " speed " + vehicle.Speed;
                lock (vehicle.OpenDoors) if (vehicle.OpenDoors.Count > 0) text += " doors open " + string.Join(",", vehicle.OpenDoors);
            }
            return text;
        }

        /// <summary>The newest entity of that name; the plugin's entities are named by model.</summary>
        private static T Find<T>(string name) where T : Entity
        {
            T found = World.GetAllEntities().OfType<T>().LastOrDefault(e => string.Equals(e.Model.Name, name, StringComparison.OrdinalIgnoreCase));
            if (found == null) throw new ArgumentException("no " + typeof(T).Name.ToLowerInvariant() + " named " + name);
            return found;
        }

        private static Keys Key(string name) { return (Keys)Enum.Parse(typeof(Keys), name, true); }
        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

        /// <summary>File names in actions are relative to where the session was started.</summary>
        private static string UserPath(string path)
        {
            return Path.GetFullPath(Path.Combine(Environment.GetEnvironmentVariable("PLAY_DIR") ?? ".", path));
        }
    }
}
