/*
 * Checks plugin startup and the master switch.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using Example;
using UnityEngine;
using Xunit;

namespace TeleportEverything.Tests
{
    public class StartTests : PluginTest
    {
        [Fact]
        public void StartReadsTheSettingsFilePatchesAndLoadsTheEnglishTexts()
        {
            // Startup writes default settings to the config file, with a search radius of 12, and
            // patches Player.TeleportTo with a postfix.
            Assert.Equal(12f, TeleportEverythingPlugin.AllySearchRadius.Value);
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "ixtalix.teleporteverything.cfg"));
            Assert.Contains("AllyMode = FollowingOnly", cfg);
            Assert.Contains("SearchRadius = 12", cfg);
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "TeleportTo")).Postfixes);
            Assert.Equal("Vikings don't run! An enemy is hunting you.", Localization.instance.Localize("$ixtalix_te_msg_vikings_dont_run"));
        }

        [Fact]
        public void DisabledPluginTakesNothingAlong()
        {
            PortalScene();
            var wolf = World.AddCreature("Wolf", new Vector3(2f, 0f, 0f), tamed: true, follows: "Ragnar");
            var cart = World.AddAttachedCart(player);
            Set("Carts", "PreventCartAutoDetach", false);
            Set("General", "Enabled", false);
            UsePortal();
            Assert.True(Arrived(player));
            // With Enabled off the player still teleports as in the game, but neither wolf nor
            // cart follows and no message is shown.
            Assert.False(Arrived(wolf) || Arrived(cart));
            Assert.Empty(Shown);
        }
    }
}
