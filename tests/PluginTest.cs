using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Example;
using TeleportEverything;
using UnityEngine;
using Xunit;

namespace TeleportEverything.Tests
{
    /// <summary>
    /// Loads the plug-in once, as the loader does, in a game folder of its own whose settings file
    /// already holds one value.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        public PluginFixture()
        {
            Paths.GameRootPath = Path.Combine(Path.GetTempPath(), "teleporteverything-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, TeleportEverythingPlugin.PluginGUID + ".cfg"), "[Allies]\nSearchRadius = 12\n");
            World.LoadPlugin();
        }

        public void Dispose() => Directory.Delete(Paths.GameRootPath, true);
    }

    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    /// <summary>
    /// Each test starts from an empty world and the settings as loaded, and reads what was logged.
    /// </summary>
    [Collection("plugin")]
    public abstract class PluginTest : IDisposable
    {
        private readonly List<Action> restore = new List<Action>();
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();

        protected PluginTest()
        {
            World.Clear();
            Console.SetOut(log);
        }

        protected static readonly Vector3 Exit = new Vector3(400f, 0f, 400f);
        protected Player player;
        protected TeleportWorld portal;

        protected string Log => log.ToString();

        protected static List<(MessageHud.MessageType Type, string Text)> Shown => MessageHud.instance.m_shown;

        /// <summary>
        /// Changes a setting as a user would; it is put back after the test.
        /// </summary>
        protected void Set<T>(string section, string key, T value)
        {
            var entry = TeleportEverythingPlugin.Instance.Config.Bind(section, key, value, "");
            var old = entry.Value;
            restore.Insert(0, () => entry.Value = old);
            entry.Value = value;
        }

        /// <summary>
        /// A player before a portal on open ground; the linked portal stands at Exit, raised by
        /// exitHeight and turned by exitYaw.
        /// </summary>
        protected void PortalScene(float exitHeight = 0f, float exitYaw = 0f)
        {
            World.Solid("terrain", new Vector3(0f, -0.5f, 0f), new Vector3(2000f, 1f, 2000f));
            player = World.AddPlayer("Ragnar", new Vector3(0f, 0f, 2f));
            portal = World.AddPortals(Vector3.zero, Exit + Vector3.up * exitHeight, exitYaw).Item1;
        }

        protected void UsePortal(float seconds = 3f)
        {
            portal.Teleport(player);
            World.Frames(seconds);
        }

        protected static bool Arrived(Component traveller) => Vector3.Distance(traveller.transform.position, Exit) < 20f;

        public void Dispose()
        {
            restore.ForEach(undo => undo());
            Console.SetOut(console);
            World.Clear();
        }
    }
}
