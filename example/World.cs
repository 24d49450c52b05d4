using System;
using System.Linq;
using BepInEx.Bootstrap;
using TeleportEverything;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: loads the plug-in as the loader does, makes the objects of a world as the
    /// game would, and runs frames.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// The plug-in becomes a component of the loader's shared object, and AddComponent runs its
        /// Awake immediately.
        /// </summary>
        public static TeleportEverythingPlugin LoadPlugin() => Chainloader.ManagerObject.AddComponent<TeleportEverythingPlugin>();

        public static void Frames(float seconds, float dt = 0.1f)
        {
            // The frame count is seconds / dt rounded to the nearest whole number: 3 seconds at
            // 0.1 gives 30 steps, and anything under half a step, such as 0.04 seconds, gives
            // none.
            for (int i = 0; i < (int)Math.Round(seconds / dt); i++) Time.Step(dt);
        }

        /// <summary>
        /// Destroys every object but the loader's, and forgets the messages shown.
        /// </summary>
        public static void Clear()
        {
            // Each GameObject gets one Transform when it is created, so walking the Transforms
            // visits every live object once. The array is a snapshot, so destroying objects inside
            // the loop does not disturb it.
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                // Skipping the loader's object keeps the plug-in component alive across Clear.
                if (t.gameObject != Chainloader.ManagerObject) UnityEngine.Object.Destroy(t.gameObject);
            }
            MessageHud.instance.m_shown.Clear();
        }

        public static GameObject Solid(string name, Vector3 center, Vector3 size, string layer = "terrain", Transform parent = null)
        {
            // The layer is set on creation; the name must be one the layer table knows, such as
            // "terrain" or "static_solid".
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            // The parent is set before the position, so center is always a world position, whether
            // or not there is a parent.
            go.transform.parent = parent;
            go.transform.position = center;
            go.AddComponent<Collider>().size = size;
            return go;
        }

        public static Player AddPlayer(string name, Vector3 pos)
        {
            // The object is always named "Player"; the given name goes only to m_playerName.
            var go = new GameObject("Player");
            go.transform.position = pos;
            var player = go.AddComponent<Player>();
            player.m_playerName = name;
            // Each call replaces the local player, so the player added last is the one treated as
            // local.
            Player.m_localPlayer = player;
            return player;
        }

        public static ItemDrop.ItemData Give(Inventory inventory, string prefab, int stack, bool teleportable = true, int toolTier = 0)
        {
            // Each call makes its own drop-prefab object named after the prefab, and Describe
            // prints that name. The shared name is derived from it: "CopperOre" becomes
            // "$item_copperore".
            var item = new ItemDrop.ItemData { m_stack = stack, m_dropPrefab = new GameObject(prefab) };
            item.m_shared.m_name = "$item_" + prefab.ToLowerInvariant();
            item.m_shared.m_teleportable = teleportable;
            item.m_shared.m_toolTier = toolTier;
            inventory.AddItem(item);
            return item;
        }

        public static Character AddCreature(string name, Vector3 pos, bool tamed = false, string follows = "", string tamedName = "", bool commandable = true)
        {
            // The creature's collider keeps the default 1x1x1 box, on the character layer.
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
            go.transform.position = pos;
            go.AddComponent<Collider>();
            go.AddComponent<Rigidbody>();
            var zdo = go.AddComponent<ZNetView>().GetZDO();
            // The follow target and the tamed name are written into the ZDO before MonsterAI,
            // Tameable and Character are added, so they are already there when those components
            // are created.
            zdo.Set(ZDOVars.s_follow, follows);
            zdo.Set(ZDOVars.s_tamedName, tamedName);
            go.AddComponent<MonsterAI>();
            var tameable = go.AddComponent<Tameable>();
            tameable.m_tamed = tamed;
            tameable.m_commandable = commandable;
            // Character is added last and returned, so callers reach the AI and the other parts
            // through it.
            return go.AddComponent<Character>();
        }

        public static Character AddEnemy(string name, Vector3 pos, Character target)
        {
            // An enemy is an untamed creature with empty follow and name values; the only
            // difference is the target set on its AI.
            var enemy = AddCreature(name, pos);
            enemy.GetBaseAI().m_targetCreature = target;
            return enemy;
        }

        /// <summary>
        /// Two linked portals, each with its ambient sound under it; the second is turned by
        /// exitYaw degrees.
        /// </summary>
        public static (TeleportWorld, TeleportWorld) AddPortals(Vector3 a, Vector3 b, float exitYaw = 0f)
        {
            var first = AddPortal(a, Quaternion.identity);
            var second = AddPortal(b, Quaternion.Euler(0f, exitYaw, 0f));
            // The portals are linked in both directions, so either one leads to the other.
            first.m_target = second;
            second.m_target = first;
            return (first, second);
        }

        private static TeleportWorld AddPortal(Vector3 pos, Quaternion rot)
        {
            var go = new GameObject("portal_wood");
            go.transform.position = pos;
            go.transform.rotation = rot;
            var portal = go.AddComponent<TeleportWorld>();
            var sound = new GameObject("sfx_portal_loop");
            // The sound object is a child of the portal, so it is found when the portal's
            // hierarchy is searched for EffectFade.
            sound.transform.parent = go.transform;
            sound.AddComponent<EffectFade>();
            return portal;
        }

        /// <summary>
        /// A cart behind the player, attached through the cart's own Interact.
        /// </summary>
        public static Vagon AddAttachedCart(Player player)
        {
            var go = new GameObject("Cart") { layer = LayerMask.NameToLayer("vehicle") };
            go.transform.rotation = player.transform.rotation;
            // The cart is placed 1.6 units behind the player along the player's facing. A player
            // at (0, 0, 2) facing +z puts it at (0, 0, 0.4).
            go.transform.position = player.transform.position - player.transform.forward * 1.6f;
            go.AddComponent<Collider>().size = new Vector3(1.5f, 1f, 2.5f);
            go.AddComponent<Rigidbody>();
            go.AddComponent<ZNetView>();
            var cart = go.AddComponent<Vagon>();
            cart.m_container = go.AddComponent<Container>();
            var attachPoint = new GameObject("AttachPoint");
            attachPoint.transform.parent = go.transform;
            // The attach point is 0.8 up and 1.6 ahead in the cart's own frame; for the cart above
            // this is world (0, 0.8, 2.0). localPosition is set after parenting, so the offset is
            // relative to the cart.
            attachPoint.transform.localPosition = new Vector3(0f, 0.8f, 1.6f);
            cart.m_attachPoint = attachPoint.transform;
            cart.m_attachOffset = new Vector3(0f, 0.8f, 0f);
            // The container, attach point and offset are all set before Interact, so the cart's
            // own attaching code finds them in place.
            cart.Interact(player, false, false);
            return cart;
        }

        /// <summary>
        /// A dungeon door at doorPos; its exit stands in a dungeon whose root object is named
        /// dungeonName, over that dungeon's floor where withFloor.
        /// </summary>
        public static Teleport AddDungeonDoor(Vector3 doorPos, string dungeonName, Vector3 dungeonPos, bool withFloor = true)
        {
            var root = new GameObject(dungeonName);
            root.transform.position = dungeonPos;
            // The floor is 60 by 60 and 1 thick, with its top at dungeonPos.y; for (0, 5000, 0)
            // the top is y = 5000. It sits on the static_solid layer under the root.
            if (withFloor) Solid("floor", dungeonPos + new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f), "static_solid", root.transform);
            var exit = new GameObject("exit_door");
            exit.transform.parent = root.transform;
            // localPosition is set after parenting, so the exit stands exactly at the dungeon
            // root.
            exit.transform.localPosition = Vector3.zero;
            var door = new GameObject("entrance_door");
            door.transform.position = doorPos;
            var entrance = door.AddComponent<Teleport>();
            entrance.m_targetPoint = exit.AddComponent<Teleport>();
            // Entrance and exit name each other as target; only the entrance is returned, for the
            // caller to interact with.
            entrance.m_targetPoint.m_targetPoint = entrance;
            return entrance;
        }

        public static string Describe(Inventory inventory) =>
            string.Join(", ", inventory.GetAllItems().Select(i => $"{i.m_dropPrefab.name} x{i.m_stack}"));
    }
}
