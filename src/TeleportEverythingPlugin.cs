/*
 * Lets tamed allies, a cart attached to the player and, optionally, hostile creatures targeting
 * the player travel along when the player teleports, and lets portal-restricted items pass for a
 * percentage toll. Harmony postfixes on Player.TeleportTo move each group at once, leave it
 * kinematic at the destination, and record it in pending lists or fields. Postfixes on
 * Player.UpdateTeleport then ground and release those records once the player's teleport flag has
 * cleared. Prefix/postfix pairs on TeleportWorld.Teleport and Teleport.Interact set shared static
 * state (active portal position, dungeon flag, dungeon type name) that the TeleportTo patches read
 * while it is set. Per-frame ticks from Update finish cart ground waits and a dungeon fall log,
 * and a nested localizer merges embedded and on-disk translation files into the game's
 * localization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TeleportEverything
{
    /// <summary>
    /// Settings are static fields so the nested Harmony patch classes can read them without a
    /// plugin instance; Instance is used only to reach the BepInEx Logger.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class TeleportEverythingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID doubles as the Harmony instance id, so PatchAll in Awake and UnpatchAll in
        /// OnDestroy refer to the same set of patches.
        /// </summary>
        public const string PluginGUID    = "ixtalix.teleporteverything";
        public const string PluginName    = "TeleportEverything";
        public const string PluginVersion = "1.2.8";

        /// <summary>
        /// Set in Awake; every patch reaches the logger through Instance?, so nothing is logged
        /// while it is still unset.
        /// </summary>
        public static TeleportEverythingPlugin Instance;

        public static ConfigEntry<bool> ModEnabled;
        public static SyncedValue<AllyTransportMode> AllyMode;
        public static ConfigEntry<float> AllySearchRadius;
        public static ConfigEntry<float> AllyReattachGraceSeconds;
        public static SyncedValue<bool> TransportBoars;
        public static SyncedValue<bool> TransportLoxes;
        public static SyncedValue<bool> TransportWolves;
        public static ConfigEntry<bool> ShowAllyCountOnHover;
        public static SyncedValue<MaskMode> AllyMaskMode;
        public static SyncedString AllyTransportMask;
        /// <summary>
        /// True only between the prefix and postfix of Teleport.Interact; the cart mode, cart tax,
        /// player fee and exit clearance logic treat a teleport as a dungeon one while it is set.
        /// </summary>
        internal static bool IsDungeonTeleport;
        /// <summary>
        /// Root object name found under the dungeon teleport target, or null when the downward
        /// raycast hit nothing; read by IsBlockedDungeonType.
        /// </summary>
        internal static string CurrentDungeonTypeName;
        public static SyncedValue<CartTransportMode> TransportCartsMode;
        public static ConfigEntry<float> CartSearchRadius;
        public static SyncedValue<bool> TaxCartRestrictedItemsPortals;
        public static SyncedValue<bool> TaxCartRestrictedItemsDungeons;
        public static SyncedValue<bool> BlockCartsWithRestrictedItems;
        public static SyncedValue<bool> PreventCartAutoDetach;
        public static SyncedValue<bool> TakeEnemiesWithYou;
        public static ConfigEntry<float> EnemySearchRadius;
        public static SyncedValue<int> MaxEnemiesTransported;
        public static ConfigEntry<float> EnemySpawnOffset;
        public static ConfigEntry<float> EnemySpawnScatterRadius;
        public static SyncedValue<MaskMode> EnemiesMaskMode;
        public static SyncedString EnemiesTransportMask;
        public static SyncedValue<bool> PreventTeleportWhileChased;
        public static SyncedValue<bool> TransportRestrictedItems;
        public static SyncedValue<bool> TransportCheatTierItems;
        public static SyncedValue<int> TransportFeePercent;
        public static SyncedString FeeExemptItems;
        /// <summary>
        /// Parsed form of FeeExemptItems, rebuilt lazily by IsFeeExempt whenever the raw string
        /// differs from feeExemptSetSource.
        /// </summary>
        private static HashSet<string> feeExemptSet;
        private static string feeExemptSetSource;
        /// <summary>
        /// Minimum gap in seconds between item-transport log lines written from the
        /// Inventory.IsTeleportable postfix.
        /// </summary>
        private const float ItemLogThrottleSeconds = 2f;
        public static ConfigEntry<float> PortalActivationRangeMultiplier;
        public static ConfigEntry<float> PortalSoundVolume;
        public static ConfigEntry<MessageMode> TransportMessageMode;

        /// <summary>
        /// Starting at -999 makes the first throttle check pass at once, because Time.time minus
        /// -999 is far above the two-second window.
        /// </summary>
        private static float lastBlockedItemLogTime = -999f;
        private static float lastOverrideAppliedLogTime = -999f;
        /// <summary>
        /// Parsed mask entries keyed by caller ("Ally" or "Enemy") together with the CSV text they
        /// came from, so each mask is split again only when its text changes.
        /// </summary>
        private static readonly Dictionary<string, (HashSet<string> Entries, string Source)> maskCache = new Dictionary<string, (HashSet<string> Entries, string Source)>();

        private readonly Harmony harmony = new Harmony(PluginGUID);

        public enum AllyTransportMode { Disabled, FollowingOnly, AllTamedNearby, AllTamedExceptNamed, OnlyNamed }
        public enum CartTransportMode { Disabled, Enabled, OnlyDungeons, PortalsOnly }
        public enum MaskMode { Disabled, Block, AllowOnly }
        public enum MessageMode { NoMessages, TopLeft, Centered }

        /// <summary>
        /// Binds every config section before PatchAll, so no patched method can run while a static
        /// setting field is still null; translations are loaded last.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            ModEnabled = Config.Bind("General", "Enabled", true, "Enable/disable the whole mod.");
            BindItemTransportConfig();
            BindPortalConfig();
            BindAllyTransportConfig();
            BindCartTransportConfig();
            BindEnemyTransportConfig();
            // PatchAll applies every [HarmonyPatch] nested class in this assembly, including
            // several separate patches on Player.TeleportTo and Player.UpdateTeleport.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            Localizer.Load();
            Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        private void OnDestroy()
        {
            harmony?.UnpatchAll(PluginGUID);
        }

        private void Update()
        {
            // Both ticks return immediately when their tracking flag is off, so they cost almost
            // nothing while no cart or dungeon arrival is pending.
            TickDungeonArrivalFallWatch();
            TickCartGroundWait();
        }

        private void BindAllyTransportConfig()
        {
            AllyMode = new SyncedValue<AllyTransportMode>(
                Config.Bind("Allies", "AllyMode", AllyTransportMode.FollowingOnly,
                    "Which nearby tamed creatures teleport with you. " +
                    "FollowingOnly = only ones currently following you. " +
                    "AllTamedNearby = every tamed creature in range, following or not. " +
                    "AllTamedExceptNamed = every tamed creature except ones you've given a custom name. " +
                    "OnlyNamed = only ones you've given a custom name. " +
                    "Disabled = no ally transport."));
            // AcceptableValueRange keeps the radius within 1–30 m; the same value drives both the
            // transport scan and the portal hover count.
            AllySearchRadius = Config.Bind("Allies", "SearchRadius", 10f,
                new ConfigDescription("Radius in meters to search for transportable allies around the teleport point.",
                    new AcceptableValueRange<float>(1f, 30f)));
            // Read by the ally UpdateTeleport postfix to decide how long an ally that cannot be
            // found stays pending before it is reported and dropped.
            AllyReattachGraceSeconds = Config.Bind("Allies", "ReattachGraceSeconds", 2f,
                new ConfigDescription(
                    "Seconds to keep retrying to find a transported ally after the teleport completes, " +
                    "before giving up and logging it as lost. Higher = more tolerant of network lag, at the " +
                    "cost of a longer delay before the 'MOB DISAPPEARED' warning (if it really is lost) appears in the log.",
                    new AcceptableValueRange<float>(0f, 10f)));
            TransportBoars = new SyncedValue<bool>(
                Config.Bind("Allies", "TransportBoars", true,
                    "If false, tamed boars never teleport with you regardless of AllyMode."));
            TransportLoxes = new SyncedValue<bool>(
                Config.Bind("Allies", "TransportLoxes", true,
                    "If false, tamed loxes never teleport with you regardless of AllyMode."));
            TransportWolves = new SyncedValue<bool>(
                Config.Bind("Allies", "TransportWolves", true,
                    "If false, tamed wolves never teleport with you regardless of AllyMode."));

            ShowAllyCountOnHover = Config.Bind("Allies", "ShowAllyCountOnHover", true,
                "If true, hovering a portal shows how many nearby allies would teleport with you.");

            AllyMaskMode = new SyncedValue<MaskMode>(
                Config.Bind("Allies", "AllyMaskMode", MaskMode.Disabled,
                    "Disabled = no extra filtering. Block = AllyTransportMask names are never transported. " +
                    "AllowOnly = ONLY AllyTransportMask names are transported."));
            AllyTransportMask = new SyncedString(
                Config.Bind("Allies", "AllyTransportMask", "",
                    "Comma-separated creature names (substring match, e.g. 'Wolf,Lox') used by AllyMaskMode."));
        }

        private static bool IsSpeciesAllowed(Character character)
        {
            // Species filters are case-sensitive substring tests on the GameObject name, so any
            // name containing "Wolf" counts as a wolf; the shared mask check runs only after all
            // three pass.
            string name = character.name;
            if (name.Contains("Boar") && !TransportBoars.Value) return false;
            if (name.Contains("Lox") && !TransportLoxes.Value) return false;
            if (name.Contains("Wolf") && !TransportWolves.Value) return false;
            // Uses the "Ally" cache slot, so the ally and enemy masks are parsed and cached
            // independently.
            return PassesMask("Ally", name, AllyMaskMode.Value, AllyTransportMask.Value);
        }

        /// <summary>
        /// True if the creature carries a custom name (stored as ZDOVars.s_tamedName).
        /// </summary>
        private static bool IsNamed(Character character)
        {
            // A missing or invalid network view counts as unnamed, so such creatures qualify under
            // AllTamedExceptNamed but not under OnlyNamed.
            var znv = character.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) return false;
            return !string.IsNullOrEmpty(znv.GetZDO().GetString(ZDOVars.s_tamedName, ""));
        }

        /// <summary>
        /// The player name this creature is currently following (persisted in the ZDO), or "" if none.
        /// </summary>
        private static string GetFollowedPlayerName(Character character)
        {
            // Returns an empty string instead of null on any failure, which IsFollowing and the
            // custody check in GetTransportableAllies both read as following no one.
            var znv = character.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) return "";
            return znv.GetZDO().GetString(ZDOVars.s_follow, "");
        }

        private static bool IsFollowing(Character character, string localPlayerName)
        {
            string followed = GetFollowedPlayerName(character);
            // An empty follow value never matches, even when the local player name is also empty
            // because followTarget had no Player component.
            return !string.IsNullOrEmpty(followed) && followed == localPlayerName;
        }

        /// <summary>
        /// Reused scan buffer to avoid a new list per scan; it is cleared before each fill so an
        /// earlier scan's characters never carry over.
        /// </summary>
        private static readonly List<Character> allyCharacterBuffer = new List<Character>();

        /// <summary>
        /// Filters creatures within AllySearchRadius of pos through a chain of checks (Tameable
        /// plus MonsterAI, tamed, species and mask, mode rule, custody) and returns a fresh list;
        /// verboseLog logs the reason each creature was skipped.
        /// </summary>
        internal static List<Character> GetTransportableAllies(Vector3 pos, GameObject followTarget, bool verboseLog = false)
        {
            var result = new List<Character>();
            var mode = AllyMode.Value;
            if (mode == AllyTransportMode.Disabled) return result;

            // With no Player component on followTarget the name is empty, so in FollowingOnly mode
            // commandable creatures cannot qualify.
            string playerName = followTarget.GetComponent<Player>()?.GetPlayerName() ?? "";
            allyCharacterBuffer.Clear();
            Character.GetCharactersInRange(pos, AllySearchRadius.Value, allyCharacterBuffer);
            if (verboseLog) Instance?.Logger.LogInfo($"[TeleportEverything AllyTransport] Scan: {allyCharacterBuffer.Count} character(s) within {AllySearchRadius.Value}m of teleport-from position.");
            foreach (var character in allyCharacterBuffer)
            {
                var tameable = character.GetComponent<Tameable>();
                var monsterAI = character.GetComponent<MonsterAI>();
                if (tameable == null || monsterAI == null)
                {
                    if (verboseLog) Instance?.Logger.LogInfo($"[TeleportEverything AllyTransport] '{character.name}' skipped: no Tameable/MonsterAI component (not a tameable creature).");
                    continue;
                }
                if (!tameable.IsTamed())
                {
                    if (verboseLog) Instance?.Logger.LogInfo($"[TeleportEverything AllyTransport] '{character.name}' skipped: not tamed.");
                    continue;
                }
                if (!IsSpeciesAllowed(character))
                {
                    if (verboseLog) Instance?.Logger.LogInfo($"[TeleportEverything AllyTransport] '{character.name}' skipped: species transport disabled in config.");
                    continue;
                }

                bool isFollowing = IsFollowing(character, playerName);
                bool canReceiveCommands = tameable.m_commandable;
                bool eligible;
                switch (mode)
                {
                    // In FollowingOnly mode a tamed creature that cannot take commands qualifies
                    // without any follow check; a commandable one must carry this player's name in
                    // its follow field.
                    case AllyTransportMode.FollowingOnly:      eligible = canReceiveCommands ? isFollowing : true; break;
                    case AllyTransportMode.AllTamedNearby:     eligible = true; break;
                    case AllyTransportMode.AllTamedExceptNamed: eligible = !IsNamed(character); break;
                    case AllyTransportMode.OnlyNamed:          eligible = IsNamed(character); break;
                    default:                                    eligible = false; break;
                }
                if (!eligible)
                {
                    if (verboseLog)
                    {
                        string whyNotFollowing = mode == AllyTransportMode.FollowingOnly
                            ? $" (ZDO follow='{isFollowing}', expected player='{playerName}')" : "";
                        Instance?.Logger.LogInfo($"[TeleportEverything AllyTransport] '{character.name}' skipped: doesn't qualify for mode {mode}{whyNotFollowing}.");
                    }
                    continue;
                }
                // Custody check applied in every mode: a creature whose follow field names another
                // player is skipped even under AllTamedNearby, while an empty follow field passes.
                string followedPlayer = GetFollowedPlayerName(character);
                if (!string.IsNullOrEmpty(followedPlayer) && followedPlayer != playerName)
                {
                    if (verboseLog) Instance?.Logger.LogInfo($"[TeleportEverything AllyTransport] '{character.name}' skipped: currently following a different player ('{followedPlayer}'), not in this player's custody.");
                    continue;
                }

                if (verboseLog) Instance?.Logger.LogInfo($"[TeleportEverything AllyTransport] '{character.name}' qualifies for transport (mode={mode}).");
                result.Add(character);
            }
            return result;
        }

        /// <summary>
        /// A creature moved during a teleport, waiting to be grounded once the teleport has finished.
        /// </summary>
        private struct PendingCreatureReattach
        {
            /// <summary>
            /// The creature is looked up again later through this network id with
            /// ZNetScene.FindInstance, not through the Character reference.
            /// </summary>
            public readonly ZDOID Id;
            public readonly string Name;
            public readonly Vector3 PlacedAt;
            /// <summary>
            /// Owner ids from before and after the ownership claim, kept only for the disappearance
            /// warning.
            /// </summary>
            public readonly long OwnerBeforeClaim;
            public readonly long OwnerAfterClaim;
            /// <summary>
            /// Realtime stamp, unaffected by Time.timeScale, from which the ally grace period and
            /// both warnings measure age.
            /// </summary>
            public readonly float PlacedAtTime;
            public PendingCreatureReattach(ZDOID id, string name, Vector3 placedAt, long ownerBeforeClaim, long ownerAfterClaim)
            {
                Id = id;
                Name = name;
                PlacedAt = placedAt;
                OwnerBeforeClaim = ownerBeforeClaim;
                OwnerAfterClaim = ownerAfterClaim;
                PlacedAtTime = Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// Filled by TransportAllies and drained by the ally UpdateTeleport postfix; entries still
        /// inside their grace period carry over to later calls.
        /// </summary>
        private static readonly List<PendingCreatureReattach> pendingAllyReattaches = new List<PendingCreatureReattach>();

        /// <summary>
        /// Moves each qualifying ally next to targetPos right away and leaves it kinematic;
        /// grounding is deferred to the UpdateTeleport postfix, which acts only once m_teleporting
        /// is false.
        /// </summary>
        internal static void TransportAllies(Vector3 fromPos, GameObject followTarget, Vector3 targetPos, Quaternion targetRot, Player player)
        {
            var allies = GetTransportableAllies(fromPos, followTarget, verboseLog: true);
            Instance?.Logger.LogInfo($"[TeleportEverything AllyTransport] Mode={AllyMode.Value}, {allies.Count} ally/allies found near teleport-from position.");
            // One message for the whole group, with {count} replaced by the number of allies
            // found.
            if (allies.Count > 0) ShowTransportMessage(player, LocalizeMessage("ixtalix_te_msg_allies_teleported", ("count", allies.Count.ToString())));
            for (int i = 0; i < allies.Count; i++)
            {
                var character = allies[i];
                var znv = character.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid()) continue;

                // Claim ownership and push the ZDO right away so the move is sent without waiting for the next sync.
                bool wasOwner = znv.IsOwner();
                // Owner is read before and after the claim so the log and the warning can show
                // whether the claim changed anything.
                long ownerBeforeClaim = znv.GetZDO().GetOwner();
                // When this client already owns the creature no claim or early send is made; the
                // send after moving runs in both cases.
                if (!wasOwner) { znv.ClaimOwnership(); ZDOMan.instance?.ForceSendZDO(znv.GetZDO().m_uid); }
                long ownerAfterClaim = znv.GetZDO().GetOwner();
                Instance?.Logger.LogInfo($"[TeleportEverything AllyTransport] '{character.name}' (ZDOID {znv.GetZDO().m_uid}) ownership: before={ownerBeforeClaim}, after={ownerAfterClaim}, mySessionId={ZDOMan.GetSessionID()}.");

                // The offset grows with the index so later allies spread wider: ally 0 lands
                // within ±1 m on each horizontal axis, ally 2 within ±2 m (factor 1 + 2 × 0.5); Y
                // is left for the later floor snap.
                var offset = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) * (1f + i * 0.5f);
                Vector3 desiredPos = targetPos + offset;

                // Freeze the creature at its destination; it is grounded and released once the teleport completes.
                var rb = character.GetComponent<Rigidbody>();
                // Both the Rigidbody and the transform are moved and velocities zeroed, so no
                // momentum carries over; kinematic keeps gravity off until grounding.
                if (rb != null) { rb.position = desiredPos; rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; rb.isKinematic = true; }
                character.transform.position = desiredPos;
                character.transform.rotation = targetRot;
                // SyncTransforms pushes the moved transform into the physics scene at once, so
                // physics queries in this frame already see the creature at its destination.
                if (rb != null) Physics.SyncTransforms();
                // Writing the ZDO position and force-sending it makes the networked copy match the
                // local move.
                znv.GetZDO()?.SetPosition(desiredPos);
                ZDOMan.instance?.ForceSendZDO(znv.GetZDO().m_uid);
                pendingAllyReattaches.Add(new PendingCreatureReattach(znv.GetZDO().m_uid, character.name, desiredPos, ownerBeforeClaim, ownerAfterClaim));
                Instance?.Logger.LogInfo($"[TeleportEverything AllyTransport] Teleported '{character.name}' to {desiredPos} (pending final ground placement).");
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        private static class Player_UpdateTeleport_AllyReattach_Patch
        {
            /// <summary>
            /// Runs after every UpdateTeleport but acts only once m_teleporting is false and
            /// entries are pending; found entries are grounded and dropped, missing ones still
            /// inside grace are kept for a later call.
            /// </summary>
            static void Postfix(Player __instance, bool ___m_teleporting)
            {
                if (___m_teleporting) return;
                if (pendingAllyReattaches.Count == 0) return;
                if (!ModEnabled.Value) return;

                var stillPending = new List<PendingCreatureReattach>();
                foreach (var pending in pendingAllyReattaches)
                {
                    // A null result means no instance with this network id exists locally at the
                    // moment.
                    var obj = ZNetScene.instance.FindInstance(pending.Id);
                    if (obj == null)
                    {
                        // With a 2 s grace, an ally still missing 1.5 s after placement is kept
                        // for the next call; at 2.1 s it is logged as lost and dropped.
                        float age = Time.realtimeSinceStartup - pending.PlacedAtTime;
                        // Keep retrying within the grace period before reporting the creature as lost.
                        bool withinGrace = age < AllyReattachGraceSeconds.Value;
                        if (withinGrace)
                        {
                            stillPending.Add(pending);
                        }
                        else
                        {
                            Instance?.Logger.LogWarning(
                                $"[TeleportEverything AllyTransport] MOB DISAPPEARED: '{pending.Name}' (ZDOID {pending.Id}) was placed at {pending.PlacedAt} " +
                                $"{age:0.00}s ago during ally transport, but could not be found near the player even after retrying for {AllyReattachGraceSeconds.Value:0.00}s. " +
                                $"Ownership was {pending.OwnerBeforeClaim} -> {pending.OwnerAfterClaim} (mySessionId={ZDOMan.GetSessionID()}) at transport time. " +
                                $"Likely cause: the ZDO ownership claim for this creature didn't finish propagating before its old zone unloaded.");
                        }
                        continue;
                    }

                    var placedPos = obj.transform.position;
                    // If FindFloor finds nothing the creature keeps the height it was placed at.
                    if (ZoneSystem.instance.FindFloor(placedPos, out float groundY)) placedPos.y = groundY;
                    var rb = obj.GetComponent<Rigidbody>();
                    if (rb != null) { rb.position = placedPos; rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                    obj.transform.position = placedPos;
                    if (rb != null) Physics.SyncTransforms();
                    obj.GetComponent<ZNetView>()?.GetZDO()?.SetPosition(placedPos);
                    // Kinematic is cleared only after transform, physics and ZDO agree, so gravity
                    // starts from the grounded position.
                    if (rb != null) rb.isKinematic = false;
                    Instance?.Logger.LogInfo($"[TeleportEverything AllyTransport] Final placement: '{obj.name}' grounded at {placedPos}.");
                }
                // The list is replaced after the loop instead of being changed while it is
                // enumerated.
                pendingAllyReattaches.Clear();
                pendingAllyReattaches.AddRange(stillPending);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        private static class Player_TeleportTo_AllyTransport_Patch
        {
            static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result)
            {
                if (!__result) return;
                if (!ModEnabled.Value) return;
                if (AllyMode.Value == AllyTransportMode.Disabled) return;
                // The portal position, set only while TeleportWorld.Teleport runs, is the
                // preferred scan centre; other teleports fall back to the player's position.
                Vector3 fromPos = activePortalPosition ?? __instance.transform.position;
                TransportAllies(fromPos, __instance.gameObject, pos, rot, __instance);
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
        private static class TeleportWorld_GetHoverText_AllyCount_Patch
        {
            static void Postfix(TeleportWorld __instance, ref string __result)
            {
                if (!ModEnabled.Value) return;
                if (!ShowAllyCountOnHover.Value) return;
                if (AllyMode.Value == AllyTransportMode.Disabled) return;
                // An empty hover text stays empty instead of showing only the ally suffix.
                if (string.IsNullOrEmpty(__result)) return;
                if (Player.m_localPlayer == null) return;
                // Scans around the portal itself with the local player as follow target, the same
                // centre a teleport through this portal uses; a full ally scan runs every time the
                // hover text is built.
                int count = GetTransportableAllies(__instance.transform.position, Player.m_localPlayer.gameObject).Count;
                if (count > 0) __result += LocalizeMessage("ixtalix_te_hover_allies", ("count", count.ToString()));
            }
        }

        /// <summary>
        /// Private Vagon and Teleport methods bound once as typed delegates through AccessTools, so
        /// later calls avoid reflection Invoke.
        /// </summary>
        private static readonly Action<Vagon, GameObject> VagonAttachTo =
            AccessTools.MethodDelegate<Action<Vagon, GameObject>>(AccessTools.Method(typeof(Vagon), "AttachTo"));

        private static readonly Func<Vagon, GameObject, bool> VagonCanAttach =
            AccessTools.MethodDelegate<Func<Vagon, GameObject, bool>>(AccessTools.Method(typeof(Vagon), "CanAttach"));

        private static readonly Func<Teleport, Vector3> TeleportGetTeleportPoint =
            AccessTools.MethodDelegate<Func<Teleport, Vector3>>(AccessTools.Method(typeof(Teleport), "GetTeleportPoint"));

        private void BindCartTransportConfig()
        {
            TransportCartsMode = new SyncedValue<CartTransportMode>(
                Config.Bind("Carts", "TransportCartsMode", CartTransportMode.Enabled,
                    "Disabled = never. Enabled = a cart attached to the player teleports through any portal/teleporter. " +
                    "OnlyDungeons = only through dungeon rune stones (the Teleport component in crypts etc.), not player-built portals. " +
                    "PortalsOnly = the opposite - only through player-built portals, never dungeon rune stones."));
            CartSearchRadius = Config.Bind("Carts", "SearchRadius", 10f,
                new ConfigDescription("Radius in meters to search for the player's attached cart around the teleport point.",
                    new AcceptableValueRange<float>(1f, 30f)));

            TaxCartRestrictedItemsPortals = new SyncedValue<bool>(
                Config.Bind("Carts", "TaxCartRestrictedItemsPortals", true,
                    "If true, the same TransportFeePercent (see [Items]) is also taken from portal-restricted items in the cart's own inventory when transported through a player-built portal."));
            TaxCartRestrictedItemsDungeons = new SyncedValue<bool>(
                Config.Bind("Carts", "TaxCartRestrictedItemsDungeons", true,
                    "Same as TaxCartRestrictedItemsPortals, but for dungeon rune-stone cart transport specifically."));
            BlockCartsWithRestrictedItems = new SyncedValue<bool>(
                Config.Bind("Carts", "BlockCartsWithRestrictedItems", false,
                    "If true, a cart containing any portal-restricted or cheat-tier item is left behind entirely instead of being " +
                    "transported (taxed or not) - lets you allow ordinary cart transport while still keeping restricted cargo out of carts specifically."));
            // Consumed by the Vagon.Update prefix, which lifts the detach distance only while this
            // is on.
            PreventCartAutoDetach = new SyncedValue<bool>(
                Config.Bind("Carts", "PreventCartAutoDetach", true,
                    "If true, an attached cart only detaches when you do it yourself (or it tips over) - vanilla otherwise " +
                    "re-checks the attach distance every frame and silently detaches on its own whenever you drift more than " +
                    "a couple meters away while pulling it."));
        }

        /// <summary>
        /// Dungeon teleports whose detected type name contains "SunkenCrypt" never take a cart along.
        /// </summary>
        private static bool IsBlockedDungeonType()
        {
            // Case-insensitive match on the root name recorded by the Interact prefix; a null
            // name, from a raycast that hit nothing, never blocks.
            return IsDungeonTeleport
                && CurrentDungeonTypeName != null
                && CurrentDungeonTypeName.IndexOf("SunkenCrypt", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool CartTransportAllowedNow()
        {
            // The dungeon-type block is checked first, so it wins over every mode including
            // Enabled. Mode table: Disabled gives false, OnlyDungeons follows IsDungeonTeleport,
            // PortalsOnly its inverse, Enabled gives true.
            if (IsBlockedDungeonType()) return false;

            var mode = TransportCartsMode.Value;
            if (mode == CartTransportMode.Disabled) return false;
            if (mode == CartTransportMode.OnlyDungeons) return IsDungeonTeleport;
            if (mode == CartTransportMode.PortalsOnly) return !IsDungeonTeleport;
            return true;
        }

        /// <summary>
        /// True if the cart's inventory holds any portal-restricted or cheat-tier item.
        /// </summary>
        private static bool CartHasRestrictedItems(Inventory inventory)
        {
            foreach (var item in inventory.GetAllItems())
            {
                // Either test alone is enough; an empty inventory returns false.
                if (!item.m_shared.m_teleportable || item.m_shared.m_toolTier >= 1000) return true;
            }
            return false;
        }

        /// <summary>
        /// Shared by FindAttachedCart and FindCartByZdoid; its 512 slots cap how many colliders one
        /// scan can report.
        /// </summary>
        private static readonly Collider[] cartColliderBuffer = new Collider[512];

        /// <summary>
        /// Sphere scan around pos; each cart is judged once even when several of its colliders hit,
        /// and if more than one is attached to player the last one seen is returned.
        /// </summary>
        private static Vagon FindAttachedCart(Vector3 pos, Character player)
        {
            int hits = Physics.OverlapSphereNonAlloc(pos, CartSearchRadius.Value, cartColliderBuffer);
            Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Scan: {hits} collider(s) within {CartSearchRadius.Value}m of teleport-from position.");
            // A full buffer means OverlapSphereNonAlloc may have dropped hits, so the warning
            // flags a cart that might have been missed.
            if (hits >= cartColliderBuffer.Length)
                Instance?.Logger.LogWarning($"[TeleportEverything CartTransport] Collider buffer maxed out ({cartColliderBuffer.Length}) - results may be truncated, a cart could be missed. Consider lowering CartSearchRadius.");
            Vagon target = null;
            var seen = new HashSet<Vagon>();
            for (int i = 0; i < hits; i++)
            {
                // GetComponentInParent also finds the cart from colliders on its child objects;
                // seen.Add returns false for a cart already handled.
                var cart = cartColliderBuffer[i].GetComponentInParent<Vagon>();
                if (cart == null || !seen.Add(cart)) continue;
                bool attached = cart.IsAttached();
                bool byPlayer = cart.IsAttached(player);
                Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Found cart '{cart.name}': IsAttached()={attached}, IsAttached(player)={byPlayer}.");
                if (byPlayer) target = cart;
            }
            return target;
        }

        /// <summary>
        /// Runs in this order: find, claim, block check, tax, place, freeze, record. The block
        /// check comes before the fee so a cart left behind is not taxed; the pending id and
        /// dungeon flag are stored last for the reattach postfix.
        /// </summary>
        internal static void TransportAttachedCart(Vector3 fromPos, Player player, Vector3 targetPos, Quaternion targetRot)
        {
            var cart = FindAttachedCart(fromPos, player);
            if (cart == null)
            {
                Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] No attached cart found near teleport-from position.");
                return;
            }

            var znv = cart.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) { Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Attached cart '{cart.name}' found but has no valid ZNetView - skipped."); return; }
            // Claimed before moving and taxing so this client owns the cart's network object while
            // changing it.
            if (!znv.IsOwner()) znv.ClaimOwnership();

            if (BlockCartsWithRestrictedItems.Value && cart.m_container != null && CartHasRestrictedItems(cart.m_container.GetInventory()))
            {
                Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Cart '{cart.name}' left behind - contains a portal-restricted or cheat-tier item and BlockCartsWithRestrictedItems is on.");
                ShowTransportMessage(player, LocalizeMessage("ixtalix_te_msg_cart_left_behind"));
                return;
            }

            // Chooses the dungeon or portal tax setting by IsDungeonTeleport at call time;
            // ApplyItemTransportFee can still waive the fee for a portal that allows all items.
            if ((IsDungeonTeleport ? TaxCartRestrictedItemsDungeons.Value : TaxCartRestrictedItemsPortals.Value) && cart.m_container != null)
                ApplyItemTransportFee(cart.m_container.GetInventory(), player);

            LogFloorDiagnostic(targetPos, "t=0 initial placement");
            // Placed against the requested destination now; the reattach postfix places it again
            // against the player's actual arrival transform.
            PlaceCartForAttach(cart, targetPos, targetRot, anchorToFloor: true);
            znv.GetZDO()?.SetPosition(cart.transform.position);
            Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Teleported cart '{cart.name}' (instanceID={cart.GetInstanceID()}) to {cart.transform.position}.");

            // Keep the cart frozen until the player has arrived and it is re-placed.
            foreach (var rb in cart.GetComponentsInChildren<Rigidbody>()) rb.isKinematic = true;
            Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Kinematic freeze applied: rootBody.isKinematic={cart.GetComponent<Rigidbody>()?.isKinematic}, pendingReattachCartId={znv.GetZDO().m_uid}.");
            // Only one pending cart id is kept; a second transport before the reattach runs
            // overwrites it.
            pendingReattachCartId = znv.GetZDO().m_uid;
            pendingReattachWasDungeon = IsDungeonTeleport;
        }

        /// <summary>
        /// Set by TransportAttachedCart and cleared by the reattach postfix before its lookup, so
        /// the reattach is attempted once per transport.
        /// </summary>
        private static ZDOID? pendingReattachCartId;
        /// <summary>
        /// Metres the exit clearance prefix pushes the destination forward; the larger dungeon
        /// value applies while IsDungeonTeleport is set.
        /// </summary>
        private const float CartExitExtraDistance = 3f;
        private const float CartDungeonExitExtraDistance = 7f;
        private static bool pendingReattachWasDungeon;

        /// <summary>
        /// State for a ten-second height log of the player after a dungeon arrival, started by the
        /// cart reattach postfix and advanced from Update.
        /// </summary>
        private static bool trackingDungeonArrivalFall;
        private static float dungeonArrivalTrackStartTime;
        private static float dungeonArrivalStartY;
        private static float dungeonArrivalLastLoggedY;

        internal static void StartDungeonArrivalFallWatch(Vector3 playerPos)
        {
            // The last logged Y starts at the arrival height, so the first log needs a 5 m change
            // from there.
            trackingDungeonArrivalFall = true;
            dungeonArrivalTrackStartTime = Time.time;
            dungeonArrivalStartY = playerPos.y;
            dungeonArrivalLastLoggedY = playerPos.y;
            Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Dungeon arrival fall watch started at Y={playerPos.y:F1}.");
        }

        internal static void TickDungeonArrivalFallWatch()
        {
            if (!trackingDungeonArrivalFall || Player.m_localPlayer == null) return;
            float elapsed = Time.time - dungeonArrivalTrackStartTime;
            float currentY = Player.m_localPlayer.transform.position.y;
            // Logs each 5 m change from the last logged height: starting at Y=30, reaching Y=24
            // logs (|−6| ≥ 5) and moves the reference to 24, so the next log needs Y ≤ 19 or Y ≥
            // 29.
            if (Mathf.Abs(currentY - dungeonArrivalLastLoggedY) >= 5f)
            {
                dungeonArrivalLastLoggedY = currentY;
                Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Dungeon arrival fall watch: {elapsed:F1}s after arrival, Y={currentY:F1} (started at Y={dungeonArrivalStartY:F1}, delta={currentY - dungeonArrivalStartY:F1}).");
                LogFloorDiagnostic(Player.m_localPlayer.transform.position, $"fall watch @{elapsed:F1}s");
            }
            // Ends after 10 s of game time whether or not the player moved.
            if (elapsed >= 10f)
            {
                trackingDungeonArrivalFall = false;
                Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Dungeon arrival fall watch ended after 10s. Final Y={currentY:F1} (started at Y={dungeonArrivalStartY:F1}, total delta={currentY - dungeonArrivalStartY:F1}).");
            }
        }

        /// <summary>
        /// Layers that count as solid for the floor diagnostic and the dungeon-type raycast;
        /// colliders on other layers are ignored.
        /// </summary>
        private static readonly int SolidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        /// <summary>
        /// Logs what a downward raycast hits beneath the given position.
        /// </summary>
        private static void LogFloorDiagnostic(Vector3 pos, string context)
        {
            // Casting from 1 m above pos also catches a floor the point sits exactly on or
            // slightly below.
            if (Physics.Raycast(pos + Vector3.up, Vector3.down, out var hit, 1000f, SolidRayMask))
            {
                string path = hit.collider.transform.name;
                var p = hit.collider.transform.parent;
                // Prefixes up to four parent names to the hit collider's name, giving a path such
                // as "Root/Room/Floor" for the log.
                for (int d = 0; p != null && d < 4; p = p.parent, d++) path = p.name + "/" + path;
                Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Floor diagnostic ({context}): raycast from {pos} hit '{path}' (layer={LayerMask.LayerToName(hit.collider.gameObject.layer)}) at Y={hit.point.y:F2}, {hit.distance:F2}m away.");
            }
            else
            {
                Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Floor diagnostic ({context}): raycast from {pos} hit NOTHING within 1000m straight down.");
            }
        }

        /// <summary>
        /// Computes where the cart needs to go so its attach point (Vagon.m_attachPoint) lands
        /// where the player is being sent.
        /// </summary>
        private static void PlaceCartForAttach(Vagon cart, Vector3 referencePos, Quaternion referenceRot, bool anchorToFloor)
        {
            // Attach point offset expressed in the cart's local frame, so it can be turned by
            // referenceRot below.
            var attachPointLocal = Quaternion.Inverse(cart.transform.rotation) * (cart.m_attachPoint.position - cart.transform.position);
            // This is the target for the cart root: root + referenceRot × local must equal
            // referencePos + m_attachOffset. With zero offset, identity rotation, local (0,0,2)
            // and reference (10,0,10), the root goes to (10,0,8) and the attach point lands on
            // (10,0,10).
            var desiredAttachPointPos = referencePos + cart.m_attachOffset - referenceRot * attachPointLocal;
            if (anchorToFloor)
            {
                // FindFloor gives the preferred height; GetSolidHeight plus 0.5 m is the fallback
                // when it finds nothing.
                if (ZoneSystem.instance.FindFloor(desiredAttachPointPos, out float groundY))
                    desiredAttachPointPos.y = groundY;
                else
                    desiredAttachPointPos.y = ZoneSystem.instance.GetSolidHeight(desiredAttachPointPos) + 0.5f;
            }
            // One translation delta is applied to every body, so child bodies keep their positions
            // relative to the root.
            var posDelta = desiredAttachPointPos - cart.transform.position;

            var rootBody = cart.GetComponent<Rigidbody>();
            foreach (var rb in cart.GetComponentsInChildren<Rigidbody>())
            {
                // Bodies are left kinematic here, so callers that want physics back must clear it
                // afterwards, as the reattach postfix and the ground wait do.
                rb.isKinematic = true;
                rb.transform.position += posDelta;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                // Only the root body is turned directly; cart.transform.rotation is set to
                // referenceRot after the loop as well.
                if (rb == rootBody) rb.transform.rotation = referenceRot;
            }
            cart.transform.rotation = referenceRot;
            // Pushes the moved transforms into physics before any later query or the attach
            // distance check.
            Physics.SyncTransforms();
            Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] PlaceCartForAttach: cart.position -> {cart.transform.position}.");
        }

        /// <summary>
        /// Holds a cart kinematic until a floor is found beneath it, or until the timeout elapses.
        /// </summary>
        private static bool cartAwaitingGround;
        /// <summary>
        /// Single slot: starting a new ground wait replaces any earlier one.
        /// </summary>
        private static float cartAwaitingGroundStartTime;
        private static ZDOID cartAwaitingGroundId;
        /// <summary>
        /// After this many seconds the cart is released even if no floor was found.
        /// </summary>
        private const float CartGroundWaitTimeoutSeconds = 15f;

        private static void StartCartGroundWait(Vagon cart)
        {
            var znv = cart.GetComponent<ZNetView>();
            // Carts without a valid network view are not tracked, since the wait finds the cart
            // again by its network id.
            if (znv == null || !znv.IsValid()) return;
            cartAwaitingGround = true;
            cartAwaitingGroundStartTime = Time.time;
            cartAwaitingGroundId = znv.GetZDO().m_uid;
            Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Holding cart '{cart.name}' kinematic until a real floor is confirmed beneath it.");
        }

        internal static void TickCartGroundWait()
        {
            if (!cartAwaitingGround || Player.m_localPlayer == null) return;

            float elapsed = Time.time - cartAwaitingGroundStartTime;
            // The cart is searched again by id around the local player each frame; if it is
            // outside CartSearchRadius the wait just ends.
            var cart = FindCartByZdoid(Player.m_localPlayer.transform.position, cartAwaitingGroundId);
            if (cart == null)
            {
                cartAwaitingGround = false;
                Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Ground wait ended after {elapsed:F1}s - cart no longer found nearby.");
                return;
            }

            // As soon as FindFloor succeeds the cart is set to that height, synced to physics and
            // the ZDO, and all its bodies are released.
            if (ZoneSystem.instance.FindFloor(cart.transform.position, out float groundY))
            {
                var pos = cart.transform.position;
                pos.y = groundY;
                cart.transform.position = pos;
                Physics.SyncTransforms();
                cart.GetComponent<ZNetView>()?.GetZDO()?.SetPosition(pos);
                foreach (var rb in cart.GetComponentsInChildren<Rigidbody>()) rb.isKinematic = false;
                cartAwaitingGround = false;
                Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Real floor confirmed after {elapsed:F1}s at Y={groundY:F1} - released cart to normal physics.");
            }
            else if (elapsed >= CartGroundWaitTimeoutSeconds)
            {
                // Release the cart anyway rather than leaving it frozen in the air.
                foreach (var rb in cart.GetComponentsInChildren<Rigidbody>()) rb.isKinematic = false;
                cartAwaitingGround = false;
                Instance?.Logger.LogWarning($"[TeleportEverything CartTransport] No floor found under cart '{cart.name}' after {CartGroundWaitTimeoutSeconds}s - releasing anyway as a safety net (may still fall - please report if this happens).");
            }
        }

        /// <summary>
        /// Fills the shared buffer and returns the first cart whose ZDO id matches, or null.
        /// </summary>
        private static Vagon FindCartByZdoid(Vector3 pos, ZDOID id)
        {
            int hits = Physics.OverlapSphereNonAlloc(pos, CartSearchRadius.Value, cartColliderBuffer);
            for (int i = 0; i < hits; i++)
            {
                var cart = cartColliderBuffer[i].GetComponentInParent<Vagon>();
                if (cart == null) continue;
                var znv = cart.GetComponent<ZNetView>();
                if (znv != null && znv.IsValid() && znv.GetZDO().m_uid == id) return cart;
            }
            return null;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        private static class Player_TeleportTo_CartExitClearance_Patch
        {
            // Moves the destination forward so the attached cart has room behind the player on arrival.
            static void Prefix(Player __instance, ref Vector3 pos, Quaternion rot)
            {
                if (!ModEnabled.Value) return;
                if (!CartTransportAllowedNow()) return;
                // Searches around the player's position before the teleport; with no attached cart
                // the destination stays unchanged.
                var cart = FindAttachedCart(__instance.transform.position, __instance);
                if (cart == null) return;
                float exitDistance = IsDungeonTeleport ? CartDungeonExitExtraDistance : CartExitExtraDistance;
                // Arriving at (0,0,0) facing +Z gives (0,0,3) through a portal and (0,0,7) through
                // a dungeon door. Since pos is passed by ref, TeleportTo and its postfixes receive
                // the nudged value.
                Vector3 nudged = pos + rot * Vector3.forward * exitDistance;
                Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Exit clearance: nudging destination {pos} -> {nudged} ({exitDistance}m) for attached cart.");
                pos = nudged;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        private static class Player_TeleportTo_CartTransport_Patch
        {
            static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result)
            {
                if (!__result) return;
                if (!ModEnabled.Value) return;
                if (!CartTransportAllowedNow()) return;
                // The scan centre is the player's transform after TeleportTo returned; pos is the
                // destination including any clearance nudge.
                TransportAttachedCart(__instance.transform.position, __instance, pos, rot);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        private static class Player_UpdateTeleport_CartReattach_Patch
        {
            static void Postfix(Player __instance, bool ___m_teleporting)
            {
                if (___m_teleporting) return;
                if (!pendingReattachCartId.HasValue) return;
                if (!ModEnabled.Value) return;

                // The pending id is cleared before the lookup, so a cart that is not found is not
                // searched for again.
                ZDOID cartId = pendingReattachCartId.Value;
                pendingReattachCartId = null;
                var cart = FindCartByZdoid(__instance.transform.position, cartId);
                if (cart == null)
                {
                    Instance?.Logger.LogInfo("[TeleportEverything CartTransport] Reattach skipped - transported cart not found near the player's final position.");
                    return;
                }

                int instanceIdBefore = cart.GetInstanceID();
                Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Re-attach: cart instanceID={instanceIdBefore}, isKinematic={cart.GetComponent<Rigidbody>()?.isKinematic}, position BEFORE re-place={cart.transform.position}, player position={__instance.transform.position}.");
                LogFloorDiagnostic(__instance.transform.position, "final reattach");
                // Placed again against where the player now stands, without floor anchoring, so
                // the attach point meets the player for CanAttach.
                PlaceCartForAttach(cart, __instance.transform.position, __instance.transform.rotation, anchorToFloor: false);
                cart.GetComponent<ZNetView>()?.GetZDO()?.SetPosition(cart.transform.position);
                Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Re-attach: cart instanceID={cart.GetInstanceID()} (same object: {cart.GetInstanceID() == instanceIdBefore}), position AFTER re-place={cart.transform.position}.");

                // Portal arrivals try to attach; dungeon arrivals skip CanAttach and go to the
                // ground wait.
                if (!pendingReattachWasDungeon && VagonCanAttach(cart, __instance.gameObject))
                {
                    VagonAttachTo(cart, __instance.gameObject);
                    Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Re-attached cart '{cart.name}' to the player after arrival.");
                    ShowTransportMessage(__instance, LocalizeMessage("ixtalix_te_msg_cart_reattached"));
                }
                else if (pendingReattachWasDungeon)
                {
                    Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Dungeon arrival: cart '{cart.name}' placed safely nearby, left detached (auto-reattach skipped for dungeon arrivals - see comment above).");
                    ShowTransportMessage(__instance, LocalizeMessage("ixtalix_te_msg_cart_arrived_detached"));
                    StartCartGroundWait(cart);
                }
                else
                {
                    // Values that CanAttach checks: the cart's up-vector Y and the gap between the
                    // player plus m_attachOffset and the attach point; -1 marks a missing attach
                    // point.
                    float upY = cart.transform.up.y;
                    float distance = cart.m_attachPoint != null
                        ? Vector3.Distance(__instance.transform.position + cart.m_attachOffset, cart.m_attachPoint.position)
                        : -1f;
                    Instance?.Logger.LogInfo($"[TeleportEverything CartTransport] Re-attach skipped - cart '{cart.name}' failed CanAttach (transform.up.y={upY:F2} [need >=0.1], distance={distance:F2}m [need <{cart.m_detachDistance:F1}m]).");
                }

                if (pendingReattachWasDungeon) StartDungeonArrivalFallWatch(__instance.transform.position);
                // Bodies are released in every other branch that found the cart, including a failed
                // CanAttach. After a dungeon door the ground wait holds the cart until it releases it.
                if (!pendingReattachWasDungeon)
                    foreach (var rb in cart.GetComponentsInChildren<Rigidbody>()) rb.isKinematic = false;
                // Cleared at the end so the next transport starts as a portal one unless
                // TransportAttachedCart sets it again.
                pendingReattachWasDungeon = false;
            }
        }

        [HarmonyPatch(typeof(Vagon), "Update")]
        private static class Vagon_Update_PreventAutoDetach_Patch
        {
            // Lifts the detach distance for the duration of Vagon.Update and restores it afterwards.
            static void Prefix(Vagon __instance, out float __state)
            {
                // __state carries the original distance from prefix to postfix and is captured
                // even when the override is off, so the restore changes nothing then.
                __state = __instance.m_detachDistance;
                // With float.MaxValue no distance can exceed the limit during Update, so that pass
                // cannot detach the cart because of distance.
                if (ModEnabled.Value && PreventCartAutoDetach.Value) __instance.m_detachDistance = float.MaxValue;
            }
            static void Postfix(Vagon __instance, float __state)
            {
                __instance.m_detachDistance = __state;
            }
        }

        /// <summary>
        /// Loads translations from embedded and on-disk YAML/JSON files into the game's localization.
        /// </summary>
        internal static class Localizer
        {
            /// <summary>
            /// Localization members resolved through reflection once, when Localizer is first used.
            /// </summary>
            private static readonly Type LocalizationType = AccessTools.TypeByName("Localization");
            private static readonly System.Reflection.PropertyInfo InstanceProperty = AccessTools.Property(LocalizationType, "instance");
            private static readonly System.Reflection.MethodInfo LocalizeMethod = AccessTools.Method(LocalizationType, "Localize", new Type[] { typeof(string) });
            private static readonly System.Reflection.MethodInfo AddWordMethod = AccessTools.Method(LocalizationType, "AddWord");
            private static readonly System.Reflection.MethodInfo GetSelectedLanguageMethod = AccessTools.Method(LocalizationType, "GetSelectedLanguage");
            private static readonly System.Reflection.MethodInfo LoadCsvMethod = AccessTools.Method(LocalizationType, "LoadCSV");

            /// <summary>
            /// The current Localization object, fetched through its static property on every
            /// access.
            /// </summary>
            private static object Instance => InstanceProperty.GetValue(null);
            internal static string LocalizeRaw(string text) => (string)LocalizeMethod.Invoke(Instance, new object[] { text });

            /// <summary>
            /// Per-key placeholder producers: key maps to placeholder name, which maps to a
            /// function returning the current replacement text.
            /// </summary>
            private static readonly Dictionary<string, Dictionary<string, Func<string>>> PlaceholderProcessors = new Dictionary<string, Dictionary<string, Func<string>>>();
            /// <summary>
            /// Merged translation tables by language name, filled by LoadLocalization and read by
            /// UpdatePlaceholderText.
            /// </summary>
            private static readonly Dictionary<string, Dictionary<string, string>> loadedTexts = new Dictionary<string, Dictionary<string, string>>();
            /// <summary>
            /// Records the language each Localization object was last loaded with, without keeping
            /// that object alive.
            /// </summary>
            private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, string> localizationLanguage = new System.Runtime.CompilerServices.ConditionalWeakTable<object, string>();
            private static readonly List<WeakReference<object>> localizationObjects = new List<WeakReference<object>>();

            private static BepInEx.BaseUnityPlugin _plugin;
            private static BepInEx.BaseUnityPlugin plugin
            {
                get
                {
                    // Resolved on first use: the first BaseUnityPlugin class in this assembly is
                    // looked up as a component on the BepInEx manager object; if type loading
                    // partly fails, only the types that loaded are searched.
                    if (_plugin is null)
                    {
                        IEnumerable<TypeInfo> types;
                        try
                        {
                            types = Assembly.GetExecutingAssembly().DefinedTypes.ToList();
                        }
                        catch (ReflectionTypeLoadException e)
                        {
                            types = e.Types.Where(t => t != null).Select(t => t.GetTypeInfo());
                        }
                        _plugin = (BepInEx.BaseUnityPlugin)BepInEx.Bootstrap.Chainloader.ManagerObject.GetComponent(
                            types.First(t => t.IsClass && typeof(BepInEx.BaseUnityPlugin).IsAssignableFrom(t)));
                    }
                    return _plugin;
                }
            }

            /// <summary>
            /// Extensions accepted for translation files; embedded resources are tried in this
            /// order, .json before .yml.
            /// </summary>
            private static List<string> fileExtensions = new List<string> { ".json", ".yml" };

            static Localizer()
            {
                // The postfix uses its own Harmony id, so UnpatchAll(PluginGUID) in OnDestroy does
                // not remove it. The static constructor runs on first use of Localizer, which is
                // the Load call in Awake.
                new Harmony("ixtalix.teleporteverything.localizationmanager").Patch(LoadCsvMethod,
                    postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Localizer), nameof(LoadLocalization))));
            }

            private static void UpdatePlaceholderText(object localizationInstance, string key)
            {
                // Uses the language this Localization object was loaded with, replaces each
                // registered placeholder such as "{count}" with its producer's output, then pushes
                // the text through AddWord.
                localizationLanguage.TryGetValue(localizationInstance, out string lang);
                string text = loadedTexts[lang][key];
                if (PlaceholderProcessors.TryGetValue(key, out var placeholders))
                {
                    text = placeholders.Aggregate(text, (current, kv) => current.Replace("{" + kv.Key + "}", kv.Value.Invoke()));
                }
                AddWordMethod.Invoke(localizationInstance, new object[] { key, text });
            }

            /// <summary>
            /// Registers a config-driven placeholder: the key's text is rebuilt whenever the
            /// setting changes, and at once if the selected language's table is already loaded.
            /// </summary>
            public static void AddPlaceholder<T>(string key, string placeholder, BepInEx.Configuration.ConfigEntry<T> config, Func<T, string> convertConfigValue = null)
            {
                // Without a converter the config value's ToString output is used.
                convertConfigValue ??= (val) => val.ToString();
                if (!PlaceholderProcessors.ContainsKey(key))
                {
                    PlaceholderProcessors[key] = new Dictionary<string, Func<string>>();
                }
                config.SettingChanged += (sender, args) =>
                {
                    // The producer reads config.Value when called, so each rebuild uses the
                    // current setting.
                    PlaceholderProcessors[key][placeholder] = () => convertConfigValue(config.Value);
                    UpdatePlaceholderText(Instance, key);
                };
                if (loadedTexts.ContainsKey((string)GetSelectedLanguageMethod.Invoke(Instance, null)))
                {
                    PlaceholderProcessors[key][placeholder] = () => convertConfigValue(config.Value);
                    UpdatePlaceholderText(Instance, key);
                }
            }

            public static void Load()
            {
                object instance = Instance;
                // Loads for the language selected right now; later loads arrive through the
                // LoadCSV postfix.
                LoadLocalization(instance, (string)GetSelectedLanguageMethod.Invoke(instance, null));
            }

            /// <summary>
            /// Called directly from Load and as the LoadCSV postfix, receiving the Localization
            /// object and the language name.
            /// </summary>
            private static void LoadLocalization(object __instance, string language)
            {
                // Remove returns false for an object seen for the first time, which is when a weak
                // reference to it is recorded; its language entry is then replaced.
                if (!localizationLanguage.Remove(__instance))
                {
                    localizationObjects.Add(new WeakReference<object>(__instance));
                }
                localizationLanguage.Add(__instance, language);

                Dictionary<string, string> files = new Dictionary<string, string>();
                // Searches every folder below the parent of the plugin directory for files named
                // after the plugin with a .json or .yml extension.
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(BepInEx.Paths.PluginPath), plugin.Info.Metadata.Name + ".*", SearchOption.AllDirectories).Where(f => fileExtensions.IndexOf(Path.GetExtension(f)) >= 0))
                {
                    // The language is the second dot-separated part, so
                    // "TeleportEverything.German.yml" gives "German"; the first file found for a
                    // language wins.
                    string langName = Path.GetFileNameWithoutExtension(file).Split('.')[1];
                    if (files.ContainsKey(langName))
                    {
                        UnityEngine.Debug.LogWarning("Duplicate key " + langName + " found for " + plugin.Info.Metadata.Name + ". The duplicate file found at " + file + " will be skipped.");
                        continue;
                    }
                    files[langName] = file;
                }

                // The embedded English table is required and forms the base; every other source
                // only overrides keys on top of it.
                byte[] englishBytes = LoadTranslationFromAssembly("English");
                if (englishBytes is null)
                    throw new Exception("Found no English localizations in mod " + plugin.Info.Metadata.Name + ". Expected an embedded resource translations/English.json or translations/English.yml.");
                Dictionary<string, string> yamldata = new YamlDotNet.Serialization.DeserializerBuilder().IgnoreFields().Build().Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(englishBytes));
                if (yamldata is null) throw new Exception("Localization for mod " + plugin.Info.Metadata.Name + " failed: Localization file was empty.");

                string translationText = null;
                // For a non-English language an on-disk file is used before an embedded resource
                // for that language.
                if (language != "English")
                {
                    if (files.ContainsKey(language))
                    {
                        translationText = File.ReadAllText(files[language]);
                    }
                    else
                    {
                        var translationBytes = LoadTranslationFromAssembly(language);
                        if (translationBytes != null) translationText = Encoding.UTF8.GetString(translationBytes);
                    }
                }
                // When no translation was found, or English is selected, an on-disk English file
                // overrides the embedded English keys.
                if (translationText is null && files.ContainsKey("English"))
                {
                    translationText = File.ReadAllText(files["English"]);
                }
                if (translationText != null)
                {
                    var translationData = new YamlDotNet.Serialization.DeserializerBuilder().IgnoreFields().Build().Deserialize<Dictionary<string, string>>(translationText) ?? new Dictionary<string, string>();
                    foreach (var key in translationData)
                    {
                        yamldata[key.Key] = key.Value;
                    }
                }

                // Every merged key is pushed to the game, so keys missing from a translation show
                // the English text.
                loadedTexts[language] = yamldata;
                foreach (var key in yamldata)
                {
                    UpdatePlaceholderText(__instance, key.Key);
                }
            }

            private static byte[] LoadTranslationFromAssembly(string language)
            {
                foreach (string ext in fileExtensions)
                {
                    // Resource names are matched by suffix "translations.<language><extension>",
                    // trying .json before .yml.
                    byte[] result = ReadEmbeddedFileBytes("translations." + language + ext);
                    if (result != null) return result;
                }
                return null;
            }

            /// <summary>
            /// Reads an embedded resource whose name ends with the given file name.
            /// </summary>
            /// <param name="resourceFileName">embedded file to find</param>
            /// <param name="containingAssembly">the calling assembly if not passed, otherwise the assembly that contains the resource</param>
            /// <returns>Returns embedded file content as a byte array, or null if not found or empty.</returns>
            public static byte[] ReadEmbeddedFileBytes(string resourceFileName, Assembly containingAssembly = null)
            {
                using MemoryStream stream = new MemoryStream();
                // Defaults to the calling assembly; LoadTranslationFromAssembly calls from this
                // assembly, so its own resources are searched.
                containingAssembly ??= Assembly.GetCallingAssembly();

                // Ordinal suffix match; the first resource name that ends with the file name is
                // used.
                string resourcePath = containingAssembly.GetManifestResourceNames().FirstOrDefault(str => str.EndsWith(resourceFileName, StringComparison.Ordinal));
                if (resourcePath != null)
                {
                    using Stream resource = containingAssembly.GetManifestResourceStream(resourcePath);
                    resource?.CopyTo(stream);
                }

                // A missing and an empty resource both return null, which callers treat as no
                // translation available.
                return stream.Length == 0 ? null : stream.ToArray();
            }
        }

        [HarmonyPatch(typeof(Teleport), "Interact")]
        private static class Teleport_Interact_DungeonTracking_Patch
        {
            static void Prefix(bool hold, Teleport __instance)
            {
                if (!ModEnabled.Value) return;
                // Hold interactions and teleports without a target point leave the dungeon flag
                // untouched.
                if (hold) return;
                if (__instance.m_targetPoint == null) return;

                // Set before the original Interact runs, so any TeleportTo patch that runs during
                // it treats the trip as a dungeon one.
                IsDungeonTeleport = true;
                // Casts up to 1000 m down from 1 m above the target's teleport point; the root
                // object of the solid collider hit names the dungeon type.
                if (Physics.Raycast(TeleportGetTeleportPoint(__instance.m_targetPoint) + Vector3.up, Vector3.down, out var hit, 1000f, SolidRayMask))
                {
                    CurrentDungeonTypeName = hit.collider.transform.root.name;
                    Instance?.Logger.LogInfo($"[TeleportEverything] Dungeon type detected: '{CurrentDungeonTypeName}' (raycast hit '{hit.collider.name}').");
                    return;
                }
                CurrentDungeonTypeName = null;
                Instance?.Logger.LogInfo("[TeleportEverything] Dungeon type detection: raycast found nothing at target point - CurrentDungeonTypeName stays null.");
            }

            static void Postfix()
            {
                // Cleared after Interact returns, so later portal teleports are not taken for
                // dungeon ones.
                if (ModEnabled.Value) IsDungeonTeleport = false;
            }
        }

        /// <summary>
        /// Position of the player-built portal currently being used, and whether it already allows all items.
        /// </summary>
        private static Vector3? activePortalPosition;
        /// <summary>
        /// Read by ApplyItemTransportFee: a portal whose m_allowAllItems is true waives the fee.
        /// </summary>
        private static bool activePortalAllowsAllItems;

        /// <summary>
        /// Filled by TransportTargetingEnemies and emptied completely by the enemy UpdateTeleport
        /// postfix.
        /// </summary>
        private static readonly List<PendingCreatureReattach> pendingEnemyReattaches = new List<PendingCreatureReattach>();

        private static readonly List<Character> enemyCharacterBuffer = new List<Character>();

        /// <summary>
        /// Returns non-player, untamed creatures within EnemySearchRadius whose AI targets exactly
        /// this player and that pass the enemy mask.
        /// </summary>
        internal static List<Character> GetTargetingEnemies(Vector3 pos, Character player)
        {
            var result = new List<Character>();
            enemyCharacterBuffer.Clear();
            Character.GetCharactersInRange(pos, EnemySearchRadius.Value, enemyCharacterBuffer);
            foreach (var character in enemyCharacterBuffer)
            {
                if (character == player) continue;
                if (character.IsPlayer()) continue;
                if (character.IsTamed()) continue;

                var ai = character.GetBaseAI();
                if (ai == null || !ai.HaveTarget()) continue;
                if (ai.GetTargetCreature() != player) continue;
                if (!PassesMask("Enemy", character.name, EnemiesMaskMode.Value, EnemiesTransportMask.Value)) continue;

                result.Add(character);
                // The cap is checked after adding, so one qualifying enemy is returned even with a
                // cap of 0; TransportTargetingEnemies checks for 0 itself, while the chase block
                // still sees that enemy.
                if (result.Count >= MaxEnemiesTransported.Value) break;
            }
            return result;
        }

        internal static void TransportTargetingEnemies(Vector3 fromPos, Player player, Vector3 targetPos, Quaternion targetRot)
        {
            if (MaxEnemiesTransported.Value <= 0) return;
            var enemies = GetTargetingEnemies(fromPos, player);
            Instance?.Logger.LogInfo($"[TeleportEverything EnemyTransport] {enemies.Count} targeting enem(y/ies) found near teleport-from position (cap={MaxEnemiesTransported.Value}).");
            if (enemies.Count > 0) ShowTransportMessage(player, LocalizeMessage("ixtalix_te_msg_enemies_followed", ("count", enemies.Count.ToString())));
            // The spawn centre lies EnemySpawnOffset metres ahead of the arrival facing: offset 6
            // facing +Z from (0,0,0) gives (0,0,6).
            var spawnCenter = targetPos + targetRot * Vector3.forward * EnemySpawnOffset.Value;
            foreach (var character in enemies)
            {
                var znv = character.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid()) continue;

                // Same ownership claim as TransportAllies().
                bool wasOwner = znv.IsOwner();
                long ownerBeforeClaim = znv.GetZDO().GetOwner();
                if (!wasOwner) { znv.ClaimOwnership(); ZDOMan.instance?.ForceSendZDO(znv.GetZDO().m_uid); }
                long ownerAfterClaim = znv.GetZDO().GetOwner();
                Instance?.Logger.LogInfo($"[TeleportEverything EnemyTransport] '{character.name}' (ZDOID {znv.GetZDO().m_uid}) ownership: before={ownerBeforeClaim}, after={ownerAfterClaim}, mySessionId={ZDOMan.GetSessionID()}.");

                // insideUnitCircle is mapped onto X and Z, so scatter is horizontal within a disc
                // of EnemySpawnScatterRadius.
                var scatter = UnityEngine.Random.insideUnitCircle * EnemySpawnScatterRadius.Value;
                Vector3 placedPos = spawnCenter + new Vector3(scatter.x, 0f, scatter.y);
                // Same freeze-then-ground approach as TransportAllies().
                var rb = character.GetComponent<Rigidbody>();
                if (rb != null) { rb.position = placedPos; rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; rb.isKinematic = true; }
                character.transform.position = placedPos;
                if (rb != null) Physics.SyncTransforms();
                znv.GetZDO()?.SetPosition(placedPos);
                ZDOMan.instance?.ForceSendZDO(znv.GetZDO().m_uid);
                pendingEnemyReattaches.Add(new PendingCreatureReattach(znv.GetZDO().m_uid, character.name, placedPos, ownerBeforeClaim, ownerAfterClaim));
                Instance?.Logger.LogInfo($"[TeleportEverything EnemyTransport] Dragged '{character.name}' to {placedPos} (pending final ground placement).");
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        private static class Player_UpdateTeleport_EnemyReattach_Patch
        {
            static void Postfix(bool ___m_teleporting)
            {
                if (___m_teleporting) return;
                if (pendingEnemyReattaches.Count == 0) return;
                if (!ModEnabled.Value) return;

                // Unlike allies there is no grace period: an enemy not found on the first call
                // after the teleport ends is logged and dropped.
                foreach (var pending in pendingEnemyReattaches)
                {
                    var obj = ZNetScene.instance.FindInstance(pending.Id);
                    if (obj == null)
                    {
                        Instance?.Logger.LogWarning(
                            $"[TeleportEverything EnemyTransport] MOB DISAPPEARED: '{pending.Name}' (ZDOID {pending.Id}) was placed at {pending.PlacedAt} " +
                            $"{Time.realtimeSinceStartup - pending.PlacedAtTime:0.00}s ago during enemy transport, but could not be found near the player after the teleport completed. " +
                            $"Ownership was {pending.OwnerBeforeClaim} -> {pending.OwnerAfterClaim} (mySessionId={ZDOMan.GetSessionID()}) at transport time. " +
                            $"Likely cause: the ZDO ownership claim for this creature didn't finish propagating before its old zone unloaded (more likely with several enemies dragged in the same frame).");
                        continue;
                    }

                    var placedPos = obj.transform.position;
                    if (ZoneSystem.instance.FindFloor(placedPos, out float groundY)) placedPos.y = groundY;
                    var rb = obj.GetComponent<Rigidbody>();
                    if (rb != null) { rb.position = placedPos; rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                    obj.transform.position = placedPos;
                    if (rb != null) Physics.SyncTransforms();
                    obj.GetComponent<ZNetView>()?.GetZDO()?.SetPosition(placedPos);
                    if (rb != null) rb.isKinematic = false;
                    Instance?.Logger.LogInfo($"[TeleportEverything EnemyTransport] Final placement: '{obj.name}' grounded at {placedPos}.");
                }
                // The whole list is cleared, including entries that were not found.
                pendingEnemyReattaches.Clear();
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        private static class Player_TeleportTo_EnemyTransport_Patch
        {
            static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result)
            {
                if (!__result) return;
                if (!ModEnabled.Value) return;
                if (!TakeEnemiesWithYou.Value) return;
                TransportTargetingEnemies(__instance.transform.position, __instance, pos, rot);
            }
        }

        internal static string LocalizeMessage(string key, params (string, string)[] replacements)
        {
            // Localizes "$" plus key through the game, then replaces each {name} with its value:
            // text "Allies: {count}" with ("count", "3") becomes "Allies: 3".
            string text = Localizer.LocalizeRaw("$" + key);
            foreach (var (placeholder, value) in replacements)
            {
                text = text.Replace("{" + placeholder + "}", value);
            }
            return text;
        }

        internal static void ShowTransportMessage(Character player, string text)
        {
            // NoMessages or a null player shows nothing.
            if (TransportMessageMode.Value == MessageMode.NoMessages || player == null) return;
            // Every mode other than Centered falls through to the top-left style.
            var type = TransportMessageMode.Value == MessageMode.Centered ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft;
            player.Message(type, text);
        }

        private void BindEnemyTransportConfig()
        {
            TakeEnemiesWithYou = new SyncedValue<bool>(Config.Bind("Enemies", "TakeEnemiesWithYou", false,
                "If true, nearby hostile creatures actively targeting you get pulled through the portal with you. " +
                "Off by default - this is a deliberate risk, not a convenience."));
            EnemySearchRadius = Config.Bind("Enemies", "SearchRadius", 6f,
                new ConfigDescription("Radius in meters to search for hostile creatures currently targeting you.",
                    new AcceptableValueRange<float>(1f, 20f)));
            // A cap of 0 makes TransportTargetingEnemies return before scanning.
            MaxEnemiesTransported = new SyncedValue<int>(Config.Bind("Enemies", "MaxEnemiesTransported", 3,
                new ConfigDescription("Safety cap on how many enemies can be dragged through a single teleport.",
                    new AcceptableValueRange<int>(0, 10))));
            EnemySpawnOffset = Config.Bind("Enemies", "SpawnOffset", 6f,
                new ConfigDescription("How far in front of the destination (in the direction you arrive facing) " +
                    "dragged enemies are placed, so they don't land on top of you.",
                    new AcceptableValueRange<float>(1f, 15f)));
            EnemySpawnScatterRadius = Config.Bind("Enemies", "SpawnScatterRadius", 3f,
                new ConfigDescription("Random scatter radius around the spawn offset point, so multiple enemies " +
                    "don't stack exactly on top of each other.", new AcceptableValueRange<float>(0f, 8f)));
            EnemiesMaskMode = new SyncedValue<MaskMode>(Config.Bind("Enemies", "EnemiesMaskMode", MaskMode.Disabled,
                "Disabled = no extra filtering. Block = EnemiesTransportMask names are never dragged along. " +
                "AllowOnly = ONLY EnemiesTransportMask names can be dragged along."));
            EnemiesTransportMask = new SyncedString(Config.Bind("Enemies", "EnemiesTransportMask", "",
                "Comma-separated creature names (substring match, e.g. 'Troll,Draugr') used by EnemiesMaskMode."));

            PreventTeleportWhileChased = new SyncedValue<bool>(Config.Bind("Enemies", "PreventTeleportWhileChased", false,
                "If true, you can't use a portal at all while a hostile creature is actively targeting you " +
                "nearby (\"Vikings don't run\") - same search radius as TakeEnemiesWithYou. Off by default."));
        }

        private void BindItemTransportConfig()
        {
            TransportRestrictedItems = new SyncedValue<bool>(Config.Bind("Items", "TransportRestrictedItems", true,
                "If true, items that vanilla normally blocks from portal travel (ore, ingots, dragon eggs, ...) can be teleported."));
            TransportCheatTierItems = new SyncedValue<bool>(Config.Bind("Items", "TransportCheatTierItems", true,
                "If true, also bypasses vanilla's tool-tier 1000+ portal block (normally meant for debug/cheat items, but also seen on at least one legitimate endgame item). " +
                "If false, any item with this flag still blocks the whole portal use, same as vanilla."));
            // A value of 0 makes ApplyItemTransportFee return immediately, so no toll is taken.
            TransportFeePercent = new SyncedValue<int>(Config.Bind("Items", "TransportFeePercent", 0,
                new ConfigDescription("Percentage of each restricted item's stack removed as a toll when teleporting with it. 0 = free.",
                    new AcceptableValueRange<int>(0, 100))));
            FeeExemptItems = new SyncedString(Config.Bind("Items", "FeeExemptItems", "",
                "Comma-separated internal item names (e.g. DragonEgg) that never pay the transport fee, even if otherwise restricted. Leave empty for none."));
        }

        private static bool IsFeeExempt(ItemDrop.ItemData item)
        {
            // The set is rebuilt only when the CSV changes; " DragonEgg , " parses to a single
            // entry DragonEgg, and blank entries are dropped.
            if (feeExemptSet == null || feeExemptSetSource != FeeExemptItems.Value)
            {
                feeExemptSetSource = FeeExemptItems.Value;
                feeExemptSet = new HashSet<string>(feeExemptSetSource.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
            }
            // Matches either the shared item name or the drop prefab name, exactly and
            // case-sensitively.
            return feeExemptSet.Contains(item.m_shared.m_name)
                || (item.m_dropPrefab != null && feeExemptSet.Contains(item.m_dropPrefab.name));
        }

        /// <summary>
        /// Takes TransportFeePercent of every non-teleportable, non-exempt stack, rounding up, and
        /// reports the total once.
        /// </summary>
        internal static void ApplyItemTransportFee(Inventory inventory, Character owner = null)
        {
            if (TransportFeePercent.Value <= 0) return;
            // The waiver applies only while a portal's Teleport call is running, because
            // activePortalPosition is null otherwise.
            if (activePortalPosition.HasValue && activePortalAllowsAllItems)
            {
                Instance?.Logger.LogInfo("[TeleportEverything ItemTransport] No transport fee - this portal already allows all items in vanilla (m_allowAllItems).");
                return;
            }

            int stacksTaxed = 0;
            int totalTaken = 0;
            // ToList takes a snapshot so RemoveItem can shrink or remove stacks during the loop.
            foreach (var item in inventory.GetAllItems().ToList())
            {
                if (item.m_shared.m_teleportable || IsFeeExempt(item)) continue;
                // Rounded up: 25% of 10 gives ceil(2.5) = 3, 50% of 7 gives 4, and 1% of a stack
                // of 1 still takes 1; only a result of 0 is skipped.
                int fee = Mathf.CeilToInt(item.m_stack * (TransportFeePercent.Value / 100f));
                if (fee <= 0) continue;
                inventory.RemoveItem(item, fee);
                stacksTaxed++;
                totalTaken += fee;
                Instance?.Logger.LogInfo($"[TeleportEverything ItemTransport] Fee taken: {fee}x '{item.m_shared.m_name}' ({TransportFeePercent.Value}% toll).");
            }

            // One summary message for all taxed stacks, shown only when an owner was passed.
            if (stacksTaxed > 0 && owner != null)
            {
                ShowTransportMessage(owner, LocalizeMessage("ixtalix_te_msg_transport_toll",
                    ("amount", totalTaken.ToString()),
                    ("percent", TransportFeePercent.Value.ToString()),
                    ("stacks", stacksTaxed.ToString())));
            }
        }

        /// <summary>
        /// Shared by allies and enemies: Disabled passes everything; otherwise the CSV is split,
        /// trimmed, cached per cacheKey, and each entry tested as a case-sensitive substring of the
        /// name.
        /// </summary>
        internal static bool PassesMask(string cacheKey, string characterName, MaskMode mode, string maskCsv)
        {
            if (mode == MaskMode.Disabled) return true;
            if (!maskCache.TryGetValue(cacheKey, out var cached) || cached.Source != maskCsv)
            {
                cached = (new HashSet<string>(maskCsv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)), maskCsv);
                maskCache[cacheKey] = cached;
            }
            bool matches = cached.Entries.Any(entry => characterName.Contains(entry));
            // With mask "Wolf,Lox", a name containing "Wolf" fails under Block and passes under
            // AllowOnly; an empty mask matches nothing, so AllowOnly then rejects every name.
            return mode == MaskMode.Block ? !matches : matches;
        }

        private void BindPortalConfig()
        {
            PortalActivationRangeMultiplier = Config.Bind("Portal", "ActivationRangeMultiplier", 1f,
                new ConfigDescription("Multiplier on the portal's activation range (how close you need to be to use it). 1 = vanilla default.",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            PortalSoundVolume = Config.Bind("Portal", "SoundVolume", 1f,
                new ConfigDescription("Volume multiplier for the portal's ambient sound effect. 1 = vanilla default, 0 = silent.",
                    new AcceptableValueRange<float>(0f, 1f)));
            TransportMessageMode = Config.Bind("Portal", "MessageMode", MessageMode.Centered,
                "How transport feature messages (items taxed, cart re-attached, etc.) are shown. NoMessages = none, TopLeft/Centered = vanilla message styles.");
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsTeleportable))]
        private static class Humanoid_IsTeleportable_PreventTeleportWhileChased_Patch
        {
            static void Postfix(Humanoid __instance, ref bool __result)
            {
                // Can only turn a true result into false, never unblock; humanoids that are not
                // players are left alone.
                if (!__result) return;
                if (!ModEnabled.Value) return;
                if (!PreventTeleportWhileChased.Value) return;
                if (!(__instance is Player player)) return;

                var threats = GetTargetingEnemies(player.transform.position, player);
                if (threats.Count > 0)
                {
                    __result = false;
                    Instance?.Logger.LogInfo($"[TeleportEverything EnemyTransport] Teleport blocked - a hostile creature is actively targeting you nearby (PreventTeleportWhileChased).");
                }
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
        private static class TeleportWorld_Teleport_PreventTeleportWhileChasedMessage_Patch
        {
            static bool Prefix(Player player)
            {
                if (!ModEnabled.Value) return true;
                if (!PreventTeleportWhileChased.Value) return true;
                if (player == null) return true;
                // Same threat test as the IsTeleportable postfix; returning false skips the
                // original Teleport and shows the centred message whatever MessageMode is set to.
                if (GetTargetingEnemies(player.transform.position, player).Count > 0)
                {
                    player.Message(MessageHud.MessageType.Center, LocalizeMessage("ixtalix_te_msg_vikings_dont_run"));
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
        private static class Inventory_IsTeleportable_ItemTransport_Patch
        {
            static void Postfix(Inventory __instance, ref bool __result)
            {
                // Logging runs before the mod checks, listing every blocking item at most once per
                // throttle window, even while the mod is disabled.
                if (!__result && Time.time - lastBlockedItemLogTime >= ItemLogThrottleSeconds)
                {
                    lastBlockedItemLogTime = Time.time;
                    foreach (var item in __instance.GetAllItems())
                    {
                        if (item.m_shared.m_toolTier >= 1000)
                            Instance?.Logger.LogInfo($"[TeleportEverything ItemTransport] Teleport blocked by cheat-tier item '{item.m_shared.m_name}'.");
                        else if (!item.m_shared.m_teleportable)
                            Instance?.Logger.LogInfo($"[TeleportEverything ItemTransport] Teleport blocked by restricted item '{item.m_shared.m_name}'.");
                    }
                }

                if (__result) return;
                if (!ModEnabled.Value) return;
                if (!TransportRestrictedItems.Value) return;

                // With cheat-tier transport off, any item of tool tier 1000 or above keeps the
                // block; otherwise the result becomes true.
                if (!TransportCheatTierItems.Value)
                {
                    foreach (var item in __instance.GetAllItems())
                    {
                        if (item.m_shared.m_toolTier >= 1000)
                        {
                            if (Time.time - lastBlockedItemLogTime >= ItemLogThrottleSeconds)
                            {
                                lastBlockedItemLogTime = Time.time;
                                Instance?.Logger.LogInfo($"[TeleportEverything ItemTransport] Teleport still blocked - inventory contains cheat-tier item '{item.m_shared.m_name}' (TransportCheatTierItems is off).");
                            }
                            return;
                        }
                    }
                }

                // Only reached when vanilla said false and the mod allows restricted items.
                __result = true;
                if (Time.time - lastOverrideAppliedLogTime >= ItemLogThrottleSeconds)
                {
                    lastOverrideAppliedLogTime = Time.time;
                    Instance?.Logger.LogInfo($"[TeleportEverything ItemTransport] IsTeleportable override applied - restricted items no longer block this portal use.");
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        private static class Player_TeleportTo_ItemTransportFee_Patch
        {
            static void Postfix(Player __instance, bool __result)
            {
                if (!__result) return;
                if (!ModEnabled.Value) return;
                if (!TransportRestrictedItems.Value) return;
                // Dungeon teleports skip the player fee; cart cargo is taxed separately by
                // TransportAttachedCart.
                if (IsDungeonTeleport) return;
                ApplyItemTransportFee(__instance.GetInventory(), __instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static class InventoryGrid_UpdateGui_ItemTransportIcon_Patch
        {
            static void Postfix(List<InventoryElement> ___m_elements)
            {
                if (!ModEnabled.Value) return;
                if (!TransportRestrictedItems.Value) return;
                foreach (var element in ___m_elements)
                {
                    // Hides each slot's no-teleport marker while restricted items are allowed.
                    if (element.m_noteleport != null) element.m_noteleport.enabled = false;
                }
            }
        }

        /// <summary>
        /// PORTAL SECTION
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
        private static class TeleportWorld_Teleport_TrackPosition_Patch
        {
            static void Prefix(TeleportWorld __instance)
            {
                // Set just before TeleportWorld.Teleport runs and cleared after it, so patches
                // running inside know which portal is in use; m_allowAllItems is read by
                // reflection.
                activePortalPosition = __instance.transform.position;
                activePortalAllowsAllItems = (bool)AccessTools.Field(typeof(TeleportWorld), "m_allowAllItems").GetValue(__instance);
            }

            static void Postfix()
            {
                // Only the position is cleared; activePortalAllowsAllItems keeps its last value
                // but is ignored while the position is null.
                activePortalPosition = null;
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        private static class TeleportWorld_Awake_Portal_Patch
        {
            static void Postfix(TeleportWorld __instance)
            {
                if (!ModEnabled.Value) return;
                // Applied once per portal in Awake, so a changed multiplier affects only portals
                // created afterwards; a multiplier of 2 doubles that portal's range.
                __instance.m_activationRange *= PortalActivationRangeMultiplier.Value;
            }
        }

        // Scales the base volume of sound fades that belong to a portal.
        [HarmonyPatch(typeof(EffectFade), "Awake")]
        private static class EffectFade_Awake_PortalSoundVolume_Patch
        {
            private static readonly System.Reflection.FieldInfo BaseVolumeField = AccessTools.Field(typeof(EffectFade), "m_baseVolume");

            static void Postfix(EffectFade __instance)
            {
                if (!ModEnabled.Value) return;
                // Only fades with a TeleportWorld among their parents are scaled; 0 silences them
                // and 1 leaves them unchanged.
                if (__instance.GetComponentInParent<TeleportWorld>() == null) return;
                float current = (float)BaseVolumeField.GetValue(__instance);
                BaseVolumeField.SetValue(__instance, current * PortalSoundVolume.Value);
            }
        }
    }
}
