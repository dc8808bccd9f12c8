using System;
using System.IO;
using System.Threading;
using BriraRen.K9Sentinel;
using Rage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace K9Sentinel.Tests
{
    /// <summary>
    /// A temporary game folder, made the current directory before any test class is built and so
    /// before anything reads BridgeFilePaths.
    /// </summary>
    public sealed class GameFolder
    {
        internal static string Root;

        public GameFolder()
        {
            Root = Path.Combine(Path.GetTempPath(), "k9game_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "Plugins"));
            File.WriteAllText(Path.Combine(Root, "RagePluginHook.log"), "");
            Environment.CurrentDirectory = Root;
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFolder> { }

    /// <summary>
    /// The game folder made current, a clean world around the player, and the host's printed lines captured.
    /// </summary>
    [Collection("Game")]
    public abstract class TestGame : IDisposable
    {
        internal static string Root { get { return GameFolder.Root; } }
        private static StringWriter output;
        private readonly TextWriter previousOut = Console.Out;

        protected TestGame()
        {
            Environment.CurrentDirectory = Root;
            output = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(output));
            foreach (Entity entity in World.GetAllEntities())
                if (entity != Player) entity.Delete();
            Player.Position = new Vector3(0f, 0f, 0f);
            Player.Heading = 0f;
            Game.LocalPlayer.FreeAimingTarget = null;
            Game.LocalPlayer.LastVehicle = null;
        }

        public virtual void Dispose() { Console.SetOut(previousOut); }

        protected static Ped Player { get { return Game.LocalPlayer.Character; } }

        /// <summary>What the host printed since the test began.</summary>
        internal static string Printed { get { return output.ToString(); } }

        /// <summary>Settings from the default INI with lines such as "[General]", "DogName=Max" added.</summary>
        internal static Settings LoadSettings(params string[] extra)
        {
            if (File.Exists(Settings.FilePath)) File.Delete(Settings.FilePath);
            Settings.EnsureDefault();
            File.AppendAllLines(Settings.FilePath, extra);
            return Settings.Load();
        }

        internal static Ped Dog(K9Controller controller)
        {
            Assert.True(controller.Exists);
            return Array.Find(World.GetAllPeds(), p => p.Model.Name == "a_c_shepherd");
        }

        /// <summary>Ticks as the plugin's loop does until done, failing after the time given.</summary>
        internal static void TickUntil(K9Controller controller, Func<bool> done, double seconds = 5)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out; printed:\n" + Printed);
                controller.Tick();
                Thread.Sleep(20);
            }
        }

        internal static K9Controller Deployed(Settings settings)
        {
            var controller = new K9Controller(settings);
            controller.Command(settings.MatchAction("deploy k9"));
            return controller;
        }
    }
}
