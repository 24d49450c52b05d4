/*
 * Checks portal settings and the plugin's life cycle: activation range, volume of the portal's
 * sound fades, where messages appear, translation files and removing patches. Several tests call
 * Set before PortalScene because those settings are read when the portal wakes. Tests that write
 * files or destroy the plugin undo it in finally blocks so the tests after them start from
 * defaults.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static TeleportEverything.TeleportEverythingPlugin;

namespace TeleportEverything.Tests
{
    public class PortalTests : PluginTest
    {
        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void RangeMultiplierAppliesToPortalsThatWakeWhileEnabled(bool enabledAtWake, bool arrives)
        {
            // The multiplier is taken when the portal wakes: enabling the plugin afterwards does
            // not reach a player standing 8 m away.
            Set("Portal", "ActivationRangeMultiplier", 2f);
            Set("General", "Enabled", enabledAtWake);
            PortalScene();
            Set("General", "Enabled", true);
            player.transform.position = new Vector3(0f, 0f, 8f);
            UsePortal();
            Assert.Equal(arrives, Arrived(player));
        }

        [Fact]
        public void SoundVolumeScalesOnlyFadesUnderAPortal()
        {
            Set("Portal", "SoundVolume", 0.5f);
            PortalScene();
            var portalFade = portal.GetComponentsInChildren<EffectFade>().Single();
            var otherFade = new GameObject("sfx_fire").AddComponent<EffectFade>();
            // Only an EffectFade under a portal has its base volume scaled by 0.5; a separate fire
            // fade keeps 1.
            Assert.Equal(0.5f, Traverse.Create(portalFade).Field("m_baseVolume").GetValue<float>());
            Assert.Equal(1f, Traverse.Create(otherFade).Field("m_baseVolume").GetValue<float>());
        }

        [Theory]
        [InlineData(MessageMode.NoMessages, null)]
        [InlineData(MessageMode.TopLeft, MessageHud.MessageType.TopLeft)]
        [InlineData(MessageMode.Centered, MessageHud.MessageType.Center)]
        public void MessageModeDecidesWhereTransportMessagesShow(MessageMode mode, MessageHud.MessageType? expected)
        {
            Set("Portal", "MessageMode", mode);
            PortalScene();
            World.AddCreature("Wolf", new Vector3(2f, 0f, 0f), tamed: true, follows: "Ragnar");
            UsePortal();
            // NoMessages shows nothing; otherwise the single ally message uses exactly the chosen
            // message type.
            Assert.Equal(expected == null ? new MessageHud.MessageType?[0] : new[] { expected }, Shown.Select(m => (MessageHud.MessageType?)m.Type));
        }

        [Fact]
        public void TranslationFilesOverrideTheEnglishTextsForTheirLanguage()
        {
            // A German file sits in both yml and json form under BepInEx, plus an English yml in
            // translations.
            string bepInEx = Path.Combine(Paths.GameRootPath, "BepInEx");
            string yml = Path.Combine(bepInEx, "plugins", "TeleportEverything.German.yml");
            string json = Path.Combine(bepInEx, "TeleportEverything.German.json");
            string english = Path.Combine(bepInEx, "translations", "TeleportEverything.English.yml");
            Directory.CreateDirectory(Path.GetDirectoryName(yml));
            Directory.CreateDirectory(Path.GetDirectoryName(english));
            File.WriteAllText(yml, "ixtalix_te_msg_vikings_dont_run: Wikinger laufen nicht weg!\n");
            File.WriteAllText(json, "{\"ixtalix_te_msg_vikings_dont_run\": \"Wikinger fliehen nicht!\"}");
            File.WriteAllText(english, "ixtalix_te_msg_cart_reattached: Cart hitched again.\n");
            string Text(string key) => Localization.instance.Localize("$" + key);
            try
            {
                Localization.instance.SetLanguage("German");
                bool ymlSkipped = Log.Contains("found at " + yml + " will be skipped");
                // When one language has two files, one of them is skipped with a log line. The
                // test accepts either and expects the text from the file that was kept.
                Assert.True(ymlSkipped || Log.Contains("found at " + json + " will be skipped"));
                Assert.Equal(ymlSkipped ? "Wikinger fliehen nicht!" : "Wikinger laufen nicht weg!", Text("ixtalix_te_msg_vikings_dont_run"));
                // Keys a German file lacks fall back to the built-in English text, not to the
                // English translation file.
                Assert.Equal("Your cart came with you and is attached again.", Text("ixtalix_te_msg_cart_reattached"));

                Localization.instance.SetLanguage("English");
                // The English file overrides only the key it holds; other English keys keep their
                // built-in text.
                Assert.Equal("Vikings don't run! An enemy is hunting you.", Text("ixtalix_te_msg_vikings_dont_run"));
                Assert.Equal("Cart hitched again.", Text("ixtalix_te_msg_cart_reattached"));
            }
            finally
            {
                // Deleting the files and switching back to English keeps the later tests on the
                // default texts.
                Directory.Delete(Path.GetDirectoryName(english), true);
                File.Delete(yml);
                File.Delete(json);
                Localization.instance.SetLanguage("English");
            }
        }

        [Fact]
        public void DestroyingThePluginRemovesItsPatches()
        {
            PortalScene();
            World.Give(player.GetInventory(), "CopperOre", 10, teleportable: false);
            Assert.True(player.IsTeleportable());
            // Destroying the plugin leaves ore blocking again and no Harmony patch owned by
            // PluginGUID; the plugin is reloaded afterwards for the tests after this one.
            Object.Destroy(Instance);
            try
            {
                Assert.False(player.IsTeleportable());
                Assert.Null(Harmony.GetAllPatchedMethods().FirstOrDefault(m => Harmony.GetPatchInfo(m).Owners.Contains(PluginGUID)));
            }
            finally
            {
                World.LoadPlugin();
            }
        }
    }
}
