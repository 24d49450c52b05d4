/*
 * Checks how restricted items affect teleporting. The tests cover whether ore and cheat-tier tools
 * stop the player and how often the block is logged. They also check the toll taken on restricted
 * stacks, rounding and exemptions, and the inventory's no-teleport marker. Count sums all stacks
 * of one drop prefab, so split stacks are counted together.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TeleportEverything.Tests
{
    public class ItemTests : PluginTest
    {
        public ItemTests()
        {
            PortalScene();
        }

        private int Count(string prefab) => player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void OreGoesThroughAPortalOnlyWithThePlugin()
        {
            // With TransportRestrictedItems off, the game's own refusal message is shown and the
            // player stays. With it on, the player arrives keeping all 10 ore, since no fee is
            // set, and the log names the item by its token.
            World.Give(player.GetInventory(), "CopperOre", 10, teleportable: false);
            Set("Items", "TransportRestrictedItems", false);
            UsePortal();
            Assert.False(Arrived(player));
            Assert.Contains(Shown, m => m.Text == "$msg_noteleport");

            Set("Items", "TransportRestrictedItems", true);
            UsePortal();
            Assert.True(Arrived(player));
            Assert.Equal(10, Count("CopperOre"));
            Assert.Contains("Teleport blocked by restricted item '$item_copperore'", Log);
        }

        /// <summary>
        /// Turning off either the whole plugin or just restricted-item transport leaves the game
        /// refusing to teleport with ore.
        /// </summary>
        [Theory]
        [InlineData("General", "Enabled")]
        [InlineData("Items", "TransportRestrictedItems")]
        public void TurnedOffTheGameKeepsItsAnswer(string section, string key)
        {
            World.Give(player.GetInventory(), "CopperOre", 10, teleportable: false);
            Set(section, key, false);
            Assert.False(player.IsTeleportable());
        }

        [Fact]
        public void CheatTierItemBlocksUnlessAllowed()
        {
            // An item with tool tier 1000 blocks teleporting unless TransportCheatTierItems is on.
            World.Give(player.GetInventory(), "DebugHammer", 1, toolTier: 1000);
            Set("Items", "TransportCheatTierItems", false);
            Assert.False(player.IsTeleportable());
            Set("Items", "TransportCheatTierItems", true);
            Assert.True(player.IsTeleportable());
        }

        [Fact]
        public void BlockingItemsAreLoggedAtMostOnceEveryTwoSeconds()
        {
            World.Give(player.GetInventory(), "CopperOre", 10, teleportable: false);
            Set("General", "Enabled", false);
            // The first 2.5 s wait lets any earlier log time pass. Two checks right after each
            // other log once, and a check 2.5 s later logs again, so lines are at least 2 s apart.
            World.Frames(2.5f);
            player.IsTeleportable();
            player.IsTeleportable();
            Assert.Single(Log.Split('\n'), line => line.Contains("blocked by restricted item"));
            World.Frames(2.5f);
            player.IsTeleportable();
            Assert.Equal(2, Log.Split('\n').Count(line => line.Contains("blocked by restricted item")));
        }

        [Fact]
        public void PortalTakesTheTollAndSaysSo()
        {
            // 10% of 7 is 0.7, rounded up to 1, leaving 6. The teleportable Wood pays nothing, so
            // the message counts one stack.
            World.Give(player.GetInventory(), "CopperOre", 7, teleportable: false);
            World.Give(player.GetInventory(), "Wood", 50);
            Set("Items", "TransportFeePercent", 10);
            UsePortal();
            Assert.Equal(6, Count("CopperOre"));
            Assert.Equal(50, Count("Wood"));
            Assert.Contains(Shown, m => m.Text == "Transport toll: 1 item(s) taken (10% of 1 stack(s)).");
        }

        /// <summary>
        /// 25% of 50 is 12.5, rounded up to 13, leaving 37. 100% of 20 takes the whole stack, and
        /// the emptied slot is removed from the inventory.
        /// </summary>
        [Theory]
        [InlineData(7, 10, 6)]
        [InlineData(50, 25, 37)]
        [InlineData(20, 100, 0)]
        public void TollIsRoundedUp(int stack, int percent, int left)
        {
            World.Give(player.GetInventory(), "CopperOre", stack, teleportable: false);
            Set("Items", "TransportFeePercent", percent);
            UsePortal();
            Assert.Equal(left, Count("CopperOre"));
            Assert.Equal(left > 0, player.GetInventory().GetAllItems().Any());
        }

        [Fact]
        public void ExemptItemsMatchEitherNameAndPayNothing()
        {
            World.Give(player.GetInventory(), "DragonEgg", 2, teleportable: false);
            World.Give(player.GetInventory(), "CopperOre", 10, teleportable: false);
            World.Give(player.GetInventory(), "IronScrap", 10, teleportable: false);
            Set("Items", "TransportFeePercent", 50);
            // Entries are trimmed and empty ones ignored; DragonEgg matches by prefab name and
            // copper ore by its token, while IronScrap still pays 50% of 10.
            Set("Items", "FeeExemptItems", " DragonEgg , ,$item_copperore,");
            UsePortal();
            Assert.Equal(new[] { 2, 10, 5 }, new[] { Count("DragonEgg"), Count("CopperOre"), Count("IronScrap") });
        }

        [Fact]
        public void NoTollThroughAPortalThatAllowsAllItemsOrADungeonDoor()
        {
            World.Give(player.GetInventory(), "CopperOre", 10, teleportable: false);
            Set("Items", "TransportFeePercent", 50);
            // A portal with m_allowAllItems takes no toll, and neither does the dungeon door; y
            // 5000 confirms the door trip happened.
            Traverse.Create(portal).Field("m_allowAllItems").SetValue(true);
            UsePortal();
            World.AddDungeonDoor(Vector3.zero, "Crypt2(Clone)", new Vector3(0f, 5000f, 0f)).Interact(player, false, false);
            World.Frames(3f);
            Assert.Equal(5000f, player.transform.position.y);
            Assert.Equal(10, Count("CopperOre"));
        }

        [Fact]
        public void InventoryHidesTheNoTeleportMarkerWhileRestrictedItemsMayTravel()
        {
            World.Give(player.GetInventory(), "CopperOre", 10, teleportable: false);
            var grid = new GameObject("grid").AddComponent<InventoryGrid>();
            // The element list is read once and filled by UpdateInventory; one ore stack gives a
            // single element.
            var elements = Traverse.Create(grid).Field("m_elements").GetValue<List<InventoryElement>>();
            grid.UpdateInventory(player.GetInventory(), player, null);
            // The marker is hidden while restricted items may travel and shown again once
            // TransportRestrictedItems is off.
            Assert.False(elements.Single().m_noteleport.enabled);
            Set("Items", "TransportRestrictedItems", false);
            grid.UpdateInventory(player.GetInventory(), player, null);
            Assert.True(elements.Single().m_noteleport.enabled);
        }
    }
}
