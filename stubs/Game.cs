// Stand-in for the host game's classes (global namespace, as the plug-in names them): creatures,
// the player's teleport, inventories, the cart, portals, dungeon doors, networking ids, messages
// and localization, each doing its work over the stand-in world. Not the real game: no server,
// no peers, no rendering; only what the plug-in calls and the host entries a player goes through.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        characters.AddRange(FindObjectsOfType<Character>().Where(c => Vector3.Distance(c.transform.position, point) < radius));
    }

    public bool IsPlayer() => this is Player;

    public bool IsTamed() => GetComponent<Tameable>()?.IsTamed() ?? false;

    public BaseAI GetBaseAI() => GetComponent<BaseAI>();

    public void Message(MessageHud.MessageType type, string msg)
    {
        // Only the local player has a screen to show it on.
        if (this == Player.m_localPlayer) MessageHud.instance.ShowMessage(type, msg);
    }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable() => m_inventory.IsTeleportable();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "";
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    // Stands for the time the game takes to load the destination.
    private const float TeleportSeconds = 2f;

    public string GetPlayerName() => m_playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_teleportTimer = 0f;
        m_teleporting = true;
        return true;
    }

    private void Update()
    {
        // Other players are run by their own clients.
        if (this != m_localPlayer) return;
        UpdateTeleport(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < TeleportSeconds) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }
}

public class Tameable : MonoBehaviour
{
    public bool m_tamed;
    public bool m_commandable = true;

    public bool IsTamed() => m_tamed;
}

public class BaseAI : MonoBehaviour
{
    public Character m_targetCreature;

    public bool HaveTarget() => m_targetCreature != null;

    public Character GetTargetCreature() => m_targetCreature;
}

public class MonsterAI : BaseAI
{
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>
/// An object's networked data: its id, owner, position and named strings.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        m_owner = owner;
    }

    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var value) ? value : defaultValue;

    public void Set(int hash, string value) => m_strings[hash] = value;

    public long GetOwner() => m_owner;

    public void SetOwner(long owner) => m_owner = owner;

    public void SetPosition(Vector3 pos) => m_position = pos;
}

public static class ZDOVars
{
    public static readonly int s_tamedName = "TamedName".GetHashCode();
    public static readonly int s_follow = "follow".GetHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance { get; } = new ZDOMan();
    private static readonly long s_sessionID = new System.Random().Next(1, int.MaxValue);
    private uint m_nextId;

    public static long GetSessionID() => s_sessionID;

    internal ZDO CreateNewZDO() => new ZDO(new ZDOID(s_sessionID, ++m_nextId), s_sessionID);

    // There are no peers to send to.
    public void ForceSendZDO(ZDOID id)
    {
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO();
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo.GetOwner() == ZDOMan.GetSessionID();

    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());
}

public class ZNetScene
{
    public static ZNetScene instance { get; } = new ZNetScene();

    /// <summary>
    /// The live object that holds this ZDO, or null once it is destroyed.
    /// </summary>
    public GameObject FindInstance(ZDOID id) =>
        UnityEngine.Object.FindObjectsOfType<ZNetView>().FirstOrDefault(view => view.GetZDO().m_uid == id)?.gameObject;
}

public class ZoneSystem
{
    public static ZoneSystem instance { get; } = new ZoneSystem();
    private static readonly int s_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    public bool FindFloor(Vector3 p, out float height)
    {
        bool hit = Physics.Raycast(p + Vector3.up, Vector3.down, out var info, 1000f, s_solidRayMask);
        height = hit ? info.point.y : 0f;
        return hit;
    }

    public float GetSolidHeight(Vector3 p)
    {
        // Cast from high above, so the top of the ground counts even where p lies under it.
        var top = new Vector3(p.x, 10000f, p.z);
        return Physics.Raycast(top, Vector3.down, out var info, 20000f, s_solidRayMask) ? info.point.y : p.y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name = "";
            public bool m_teleportable = true;
            public int m_toolTier;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable() => m_inventory.All(item => item.m_shared.m_teleportable && item.m_shared.m_toolTier < 1000);
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class InventoryElement
{
    public Behaviour m_noteleport;
}

public class InventoryGrid : MonoBehaviour
{
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private Inventory m_inventory;

    /// <summary>
    /// Host: the inventory screen's update.
    /// </summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        m_elements.Clear();
        foreach (var item in m_inventory.GetAllItems())
        {
            m_elements.Add(new InventoryElement { m_noteleport = new Behaviour { enabled = !item.m_shared.m_teleportable } });
        }
    }
}

/// <summary>
/// The cart. It is attached to the object that pulls it.
/// </summary>
public class Vagon : MonoBehaviour
{
    public Container m_container;
    public Transform m_attachPoint;
    public Vector3 m_attachOffset;
    public float m_detachDistance = 2f;
    private GameObject m_attachedObject;

    public bool IsAttached() => m_attachedObject != null;

    public bool IsAttached(Character character) => m_attachedObject != null && m_attachedObject == character.gameObject;

    private float PullerDistance(GameObject go) => Vector3.Distance(go.transform.position + m_attachOffset, m_attachPoint.position);

    private bool CanAttach(GameObject go) => transform.up.y >= 0.1f && PullerDistance(go) < m_detachDistance;

    private void AttachTo(GameObject go)
    {
        m_attachedObject = go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_attachedObject != null && PullerDistance(m_attachedObject) > m_detachDistance) m_attachedObject = null;
    }

    /// <summary>
    /// Host: the player attaches or detaches the cart.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (IsAttached(character)) m_attachedObject = null;
        else if (CanAttach(character.gameObject)) AttachTo(character.gameObject);
        else return false;
        return true;
    }
}

/// <summary>
/// The player-built portal.
/// </summary>
public class TeleportWorld : MonoBehaviour
{
    public float m_activationRange = 5f;
    private bool m_allowAllItems;
    public TeleportWorld m_target;

    // The game sets up its network view and effects here; none of them exist in this stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetHoverText() => "Portal " + (m_target != null ? "(connected)" : "(not connected)");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (m_target == null || Vector3.Distance(player.transform.position, transform.position) > m_activationRange) return;
        if (!m_allowAllItems && !player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        var exit = m_target.transform;
        player.TeleportTo(exit.position + exit.forward * 2f, exit.rotation, true);
    }
}

/// <summary>
/// A dungeon door; it leads to its target point.
/// </summary>
public class Teleport : MonoBehaviour
{
    public Teleport m_targetPoint;

    private Vector3 GetTeleportPoint() => transform.position + transform.forward;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null) return false;
        return character is Player player && player.TeleportTo(m_targetPoint.GetTeleportPoint(), m_targetPoint.transform.rotation, false);
    }
}

public class EffectFade : MonoBehaviour
{
    // The game reads its audio source's volume here; this stand-in has no audio and plays at full volume.
    private float m_baseVolume = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance { get; } = new MessageHud();
    public readonly List<(MessageType Type, string Text)> m_shown = new List<(MessageType, string)>();

    public void ShowMessage(MessageType type, string text)
    {
        text = Localization.instance.Localize(text);
        m_shown.Add((type, text));
        Console.WriteLine($"[Message {type}] {text}");
    }
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    private string m_language = "English";
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;

    /// <summary>
    /// Host: the player picks another language.
    /// </summary>
    public void SetLanguage(string language)
    {
        LoadCSV(language);
    }

    // The game's own words come from its data files, which are not here: the old words are dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadCSV(string language)
    {
        m_language = language;
        m_words.Clear();
    }

    public void AddWord(string key, string text)
    {
        m_words[key] = text;
    }

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}
