/*
 * Builds a small world through World, then drives the plug-in the way a player's session would and
 * prints what it sees after each step. The plug-in is loaded before anything else exists. The
 * world then gets terrain, a player with mixed cargo, two linked portals, a dungeon door, tamed
 * and hostile creatures and an attached cart. Private state, such as the portal's hover text and
 * the inventory screen's markers, is read through Harmony's Traverse. Each journey is followed by
 * three seconds of frames before Report prints where everything ended up.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Starts the plug-in as the loader does, in the game folder (the working folder), then plays a
    /// player's actions: hover a portal, use it, open the inventory, take a dungeon door with the
    /// cart. The settings are read from BepInEx/config/ixtalix.teleporteverything.cfg.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Loaded first, so the plug-in's component is already on the loader's object when the
            // world's objects are created.
            World.LoadPlugin();

            // The box is centered at y = -0.5 and is 1 high, so its top lies at y = 0, the height
            // the player, portals and door stand on.
            World.Solid("terrain", new Vector3(0f, -0.5f, 0f), new Vector3(2000f, 1f, 2000f));
            var player = World.AddPlayer("Ragnar", new Vector3(0f, 0f, 2f));
            var inventory = player.GetInventory();
            // CopperOre and DragonEgg are marked not teleportable while Wood keeps the default, so
            // the hover text and the inventory markers have both kinds to show.
            World.Give(inventory, "CopperOre", 30, teleportable: false);
            World.Give(inventory, "Wood", 50);
            World.Give(inventory, "DragonEgg", 1, teleportable: false);
            // Only the entrance portal is kept; its partner stands at (400, 0, 400) and is turned
            // 90 degrees about the vertical axis.
            var (portal, _) = World.AddPortals(Vector3.zero, new Vector3(400f, 0f, 400f), exitYaw: 90f);
            // The door stands 10 units east of the exit portal, and its dungeon is placed far
            // above the terrain at y = 5000.
            var door = World.AddDungeonDoor(new Vector3(410f, 0f, 400f), "Crypt2(Clone)", new Vector3(0f, 5000f, 0f));
            var creatures = new List<Character>
            {
                World.AddCreature("Wolf", new Vector3(2f, 0f, 3f), tamed: true, follows: "Ragnar"),
                World.AddCreature("Boar", new Vector3(-2f, 0f, 3f), tamed: true, tamedName: "Snout", commandable: false),
            };
            // The troll is untamed and has the player as its AI target, so Report shows whether a
            // hostile creature moved along with the tamed ones.
            creatures.Add(World.AddEnemy("Troll", new Vector3(0f, 0f, 6f), player));
            var cart = World.AddAttachedCart(player);
            World.Give(cart.m_container.GetInventory(), "IronScrap", 20, teleportable: false);

            // GetHoverText is not public, so it is called through Traverse rather than directly.
            Console.WriteLine("Hover: " + Traverse.Create(portal).Method("GetHoverText").GetValue<string>());
            var grid = new GameObject("InventoryGrid").AddComponent<InventoryGrid>();
            grid.UpdateInventory(inventory, player, null);
            // m_elements is private to InventoryGrid; UpdateInventory must run first so the list
            // is filled before the enabled no-teleport markers are counted.
            var markers = Traverse.Create(grid).Field("m_elements").GetValue<List<InventoryElement>>().FindAll(e => e.m_noteleport.enabled);
            Console.WriteLine($"Inventory screen: {markers.Count} no-teleport marker(s) shown");

            Console.WriteLine("== The player uses the portal ==");
            portal.Teleport(player);
            // Three seconds at the default 0.1 step is 30 frames of Update calls, giving
            // frame-driven work time to finish before positions are read.
            World.Frames(3f);
            Report(player, creatures, cart);

            Console.WriteLine("== The player takes the dungeon door ==");
            door.Interact(player, false, false);
            World.Frames(3f);
            Report(player, creatures, cart);
        }

        /// <summary>
        /// Prints positions for the player, every creature in the list and the cart, then the
        /// cart's cargo and the player's inventory, both through World.Describe.
        /// </summary>
        private static void Report(Player player, List<Character> creatures, Vagon cart)
        {
            Console.WriteLine($"Player at {player.transform.position}");
            foreach (var creature in creatures) Console.WriteLine($"{creature.name} at {creature.transform.position}");
            Console.WriteLine($"Cart at {cart.transform.position}, attached: {cart.IsAttached(player)}, cargo: {World.Describe(cart.m_container.GetInventory())}");
            Console.WriteLine("Inventory: " + World.Describe(player.GetInventory()));
        }
    }
}
