/*
 * Checks how tamed creatures are picked to travel with the player through a portal or dungeon
 * door. The constructor builds the portal scene, and each test places creatures at fixed offsets
 * and changes settings with Set. It then travels and checks which creatures Arrived, which
 * messages were Shown and what the Log holds. Herd runs one fixed mix of creatures so the mode and
 * filter tests can compare its result as a single string.
 */
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static TeleportEverything.TeleportEverythingPlugin;

namespace TeleportEverything.Tests
{
    public class AllyTests : PluginTest
    {
        public AllyTests()
        {
            PortalScene();
        }

        /// <summary>
        /// GetHoverText is private on the portal, so Harmony's Traverse calls it directly; this
        /// checks the appended ally count without simulating a hover.
        /// </summary>
        private string HoverText => Traverse.Create(portal).Method("GetHoverText").GetValue<string>();

        /// <summary>
        /// A wolf following the player, a named boar that takes no commands, a lox beyond the
        /// player's reach but within the portal's, a wolf that follows another player and a wild
        /// neck; which of them went.
        /// </summary>
        private string Herd()
        {
            // Only the first three can ever appear in a result: Wolf_of_Bjorn follows another
            // player and Neck is untamed, so no mode or mask below lets them through.
            var herd = new[]
            {
                World.AddCreature("Wolf", new Vector3(2f, 0f, 0f), tamed: true, follows: "Ragnar"),
                World.AddCreature("Boar", new Vector3(-2f, 0f, 0f), tamed: true, tamedName: "Snout", commandable: false),
                World.AddCreature("Lox", new Vector3(0f, 0f, -11f), tamed: true),
                World.AddCreature("Wolf_of_Bjorn", new Vector3(3f, 0f, 3f), tamed: true, follows: "Bjorn"),
                World.AddCreature("Neck", new Vector3(-3f, 0f, 3f)),
            };
            UsePortal();
            // Names keep the array order, not arrival order, so AllTamedNearby gives
            // "Wolf,Boar,Lox"; when nobody goes the result is the empty string.
            return string.Join(",", herd.Where(Arrived).Select(c => c.name));
        }

        [Fact]
        public void FollowingWolfGoesThroughThePortalAndIsCounted()
        {
            var wolf = World.AddCreature("Wolf", new Vector3(2f, 0f, 0f), tamed: true, follows: "Ragnar");
            // The count line is appended after a newline while a following ally is near; once
            // ShowAllyCountOnHover is off, only the plain portal text remains.
            Assert.EndsWith("\n1 ally/allies will come with you", HoverText);
            UsePortal();
            Assert.True(Arrived(wolf));
            Assert.Contains(Shown, m => m.Text == "1 ally/allies came with you.");
            Set("Allies", "ShowAllyCountOnHover", false);
            Assert.Equal("Portal (connected)", HoverText);
        }

        /// <summary>
        /// FollowingOnly still takes the named Boar that takes no commands but not the Lox;
        /// AllTamedExceptNamed drops Snout the Boar; OnlyNamed keeps just it.
        /// </summary>
        [Theory]
        [InlineData(AllyTransportMode.FollowingOnly, "Wolf,Boar")]
        [InlineData(AllyTransportMode.AllTamedNearby, "Wolf,Boar,Lox")]
        [InlineData(AllyTransportMode.AllTamedExceptNamed, "Wolf,Lox")]
        [InlineData(AllyTransportMode.OnlyNamed, "Boar")]
        [InlineData(AllyTransportMode.Disabled, "")]
        public void ModeChoosesWhoGoes(AllyTransportMode mode, string expected)
        {
            Set("Allies", "AllyMode", mode);
            Assert.Equal(expected, Herd());
        }

        /// <summary>
        /// A species toggle set to false removes that species whatever the mask says. Mask entries
        /// are trimmed, so " Lox, Wolf" matches both. An empty mask blocks nothing under Block but
        /// allows nothing under AllowOnly.
        /// </summary>
        [Theory]
        [InlineData("TransportWolves", MaskMode.Disabled, "", "Boar,Lox")]
        [InlineData("TransportLoxes", MaskMode.Block, "Boar", "Wolf")]
        [InlineData("TransportLoxes", MaskMode.Block, "", "Wolf,Boar")]
        [InlineData("TransportBoars", MaskMode.AllowOnly, " Lox, Wolf", "Wolf,Lox")]
        [InlineData("TransportBoars", MaskMode.AllowOnly, "", "")]
        public void SpeciesTogglesAndMaskFilter(string species, MaskMode maskMode, string mask, string expected)
        {
            Set("Allies", "AllyMode", AllyTransportMode.AllTamedNearby);
            Set("Allies", species, false);
            Set("Allies", "AllyMaskMode", maskMode);
            Set("Allies", "AllyTransportMask", mask);
            Assert.Equal(expected, Herd());
        }

        [Fact]
        public void DungeonDoorTakesAlliesAroundThePlayer()
        {
            var near = World.AddCreature("Wolf", player.transform.position + new Vector3(5f, 0f, 0f), tamed: true, follows: "Ragnar");
            var far = World.AddCreature("Wolf", player.transform.position + new Vector3(-20f, 0f, 0f), tamed: true, follows: "Ragnar");
            // The door sits beside the far wolf, 20 m from the player, yet only the wolf 5 m from
            // the player goes, so the search is centred on the player and not on the door.
            World.AddDungeonDoor(new Vector3(-20f, 0f, 0f), "Crypt2(Clone)", new Vector3(0f, 5000f, 0f)).Interact(player, false, false);
            // Three seconds of frames let the door teleport finish before positions are read.
            World.Frames(3f);
            Assert.Equal(5000f, near.transform.position.y);
            Assert.Equal(0f, far.transform.position.y);
        }

        [Fact]
        public void AlliesAreHeldUntilTheTeleportFinishesThenGrounded()
        {
            // The scene is rebuilt with the exit 3 m up, so a held ally can be told apart from one
            // dropped to the ground at y 0.
            World.Clear();
            PortalScene(exitHeight: 3f);
            var wolf = World.AddCreature("Wolf", new Vector3(2f, 0f, 0f), tamed: true, follows: "Ragnar");
            UsePortal(1f);
            // One second in, the wolf is still pinned kinematic at the exit height; two seconds
            // later it is on the ground and moves physically again.
            Assert.Equal(3f, wolf.transform.position.y);
            Assert.True(wolf.GetComponent<Rigidbody>().isKinematic);
            World.Frames(2f);
            Assert.Equal(0f, wolf.transform.position.y);
            Assert.False(wolf.GetComponent<Rigidbody>().isKinematic);
        }

        [Fact]
        public void LostAllyIsLookedForDuringTheGraceThenReported()
        {
            // With a 5 s grace, 3 s after the wolf is destroyed nothing is reported yet; the
            // quoted name appears only after the further 2 s.
            Set("Allies", "ReattachGraceSeconds", 5f);
            var wolf = World.AddCreature("Wolf", new Vector3(2f, 0f, 0f), tamed: true, follows: "Ragnar");
            UsePortal(1f);
            Object.Destroy(wolf.gameObject);
            World.Frames(3f);
            Assert.DoesNotContain("MOB DISAPPEARED", Log);
            World.Frames(2f);
            Assert.Contains("MOB DISAPPEARED: 'Wolf'", Log);
        }
    }
}
