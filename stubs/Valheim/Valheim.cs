/*
 * Stand-in for the game's own assembly (Valheim), which cannot be had here. Game types stay in the
 * global namespace, as in the game. It holds only the members that BrireNo and the add-on stand-in
 * use, each with the plainest body that does what its name says; every method that BrireNo hooks is
 * kept from inlining so that a hook's effect shows. The network parts deliver no packets: ZDOs live
 * in ZDOMan, ZNetView.InvokeRPC calls the handler registered on the same view, and ZRoutedRpc
 * records what is sent and lets the host hand an incoming RPC to the registered handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

// ------------------------------------------------------------------ world and network

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private Vector3 m_position;
    private long m_owner;
    private readonly Dictionary<string, object> m_vars = new Dictionary<string, object>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }
    public Vector3 GetPosition() => m_position;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { m_owner = uid; }
    public void Set(string name, string value) { m_vars[name] = value; }
    public void Set(string name, int value) { m_vars[name] = value; }
    public string GetString(string name, string defaultValue = "") => m_vars.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_vars.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId;

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++m_nextId), position);
        zdo.SetOwner(ZNet.GetUID());
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var z) ? z : null;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake() { m_zdo = ZDOMan.instance?.CreateNewZDO(transform.position); }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();
    public void ClaimOwnership() { m_zdo?.SetOwner(ZNet.GetUID()); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = f; }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method, out var f))
            f.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters).ToArray());
    }
}

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public string m_playerName;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>This machine's session id.</summary>
    public static long m_uid = 1;
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static long GetUID() => m_uid;
    public bool IsServer() => m_isServer;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    private bool ListContainsId(List<string> list, string id) => list.Contains(id);
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public void Write(int data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data); }
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    /// <summary>Starts reading from the beginning, as a received package does.</summary>
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    /// <summary>The target of an RPC sent without one: the server.</summary>
    public const long Server = -1L;
    public static ZRoutedRpc instance;
    public Action<long> m_onNewPeer;
    private readonly bool m_server;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    /// <summary>Every RPC sent from this side: target, method and arguments.</summary>
    public readonly List<(long Target, string Method, object[] Args)> Sent = new List<(long, string, object[])>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register(string name, Action<long> f) { m_functions[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name] = f; }
    /// <summary>The server's peer id: this side's own on the server, else the peer a client is connected to.</summary>
    public long GetServerPeerID() => m_server ? ZNet.GetUID() : ZNet.instance?.m_peers.FirstOrDefault()?.m_uid ?? 0L;
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Server, methodName, parameters);
    /// <summary>
    /// This only records the call; in the game, an RPC aimed at this side's own id or at Everybody
    /// is also handled locally, while here no handler runs until the host calls Receive.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) { Sent.Add((targetPeerID, methodName, parameters)); }

    /// <summary>Hands an RPC that arrived from a peer to the handler registered for it.</summary>
    public void Receive(long sender, string methodName, params object[] parameters)
    {
        foreach (var p in parameters.OfType<ZPackage>()) p.SetPos(0);
        if (m_functions.TryGetValue(methodName, out var f))
            f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}

// ------------------------------------------------------------------ items and recipes

public class StatusEffect { }

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;

        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); return c; }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6,
            Chest = 7, Ammo = 9, Legs = 11, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Fish = 21
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_food, m_foodStamina, m_foodEitr;
            public int m_value;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;
    public string m_name;

    public Inventory(string name, int slots = 32) { m_name = name; m_slots = slots; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool HaveEmptySlot() => m_inventory.Count < m_slots;

    /// <summary>Adds a copy of the prefab's item, stacked onto a stack of the same item and quality.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool isNew = false)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        if (prefab == null || stack <= 0) return null;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        return AddItem(item) ? item : null;
    }

    /// <summary>True when an empty slot or a stack of the same item takes it (stacks have no size cap here).</summary>
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        // The stack argument is ignored in this stub, whereas the game also checks that the given
        // amount fits into the free slots and existing stacks.
        var item = prefab.GetComponent<ItemDrop>()?.m_itemData;
        return item != null && (HaveEmptySlot() || SameStack(item) != null);
    }

    private ItemDrop.ItemData SameStack(ItemDrop.ItemData item)
        => m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality);

    public bool AddItem(ItemDrop.ItemData item)
    {
        var same = SameStack(item);
        if (same != null) same.m_stack += item.m_stack;
        else if (HaveEmptySlot()) m_inventory.Add(item);
        else return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>Removes up to amount of the named item (by its name token) from all its stacks.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (var i in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int n = Math.Min(amount, i.m_stack);
            RemoveItem(i, n);
            amount -= n;
            if (amount <= 0) return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() { instance = this; }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    /// <summary>
    /// This is fixed at 1 in this stub, whatever is built nearby, unlike the game, where a
    /// station's level rises with the extensions placed around it.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => 1;
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public ItemDrop m_overCookedItem;
    public float m_overcookTime = 10f;
    private bool m_canOvercookItems = true;
    /// <summary>The item on the station and when it got there.</summary>
    public string m_slot;
    public float m_slotStart;

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    private void Update() { UpdateCooking(); }

    /// <summary>Raw food turns cooked after its cook time; cooked food left past the overcook time burns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCooking()
    {
        // This stub cooks a single slot, whereas the game's cooking station cooks several slots at
        // once and keeps each slot's item and progress in its ZDO.
        if (string.IsNullOrEmpty(m_slot)) return;
        var conv = m_conversion.FirstOrDefault(c => c.m_from.name == m_slot);
        if (conv != null)
        {
            if (Time.time - m_slotStart >= conv.m_cookTime) { m_slot = conv.m_to.name; m_slotStart = Time.time; }
        }
        else if (m_canOvercookItems && m_overCookedItem != null && m_slot != m_overCookedItem.name
                 && Time.time - m_slotStart >= m_overcookTime)
            m_slot = m_overCookedItem.name;
    }
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
}

public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
}

public class Plant : MonoBehaviour { }

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
}

public class Beehive : MonoBehaviour
{
    public ItemDrop m_honeyItem;
}

public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public struct DropData { public GameObject m_item; }
}

public class MineRock : MonoBehaviour { public DropTable m_dropItems = new DropTable(); }
public class MineRock5 : MonoBehaviour { public DropTable m_dropItems = new DropTable(); }
public class DropOnDestroyed : MonoBehaviour { public DropTable m_dropWhenDestroyed = new DropTable(); }
public class Destructible : MonoBehaviour { public GameObject m_spawnWhenDestroyed; }
public class TreeBase : MonoBehaviour { public DropTable m_dropWhenDestroyed = new DropTable(); }
public class TreeLog : MonoBehaviour { public DropTable m_dropWhenDestroyed = new DropTable(); }

// ------------------------------------------------------------------ containers

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public bool m_checkGuardStone = true;
    /// <summary>A private chest opens only for its creator.</summary>
    public bool m_private;
    public long m_creator;
    public bool m_inUse;
    private ZNetView m_nview;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width * m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    private bool CheckAccess(long playerID) => !m_private || playerID == m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
        => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    /// <summary>Opens the chest for the player, after the ward and access checks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (!CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_inUse = true;
        return true;
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    /// <summary>False inside an enabled ward that does not permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        return !FindObjectsOfType<PrivateArea>().Any(a => a.m_enabled && !a.m_permitted.Contains(me)
            && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
    }
}

public class TombStone : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class Ship : MonoBehaviour { }

// ------------------------------------------------------------------ characters

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, object icon = null)
    {
        MessageHud.instance?.ShowMessage(type, msg, amount);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>
    /// TakeInput is always true in this stub, unlike the game, where it is false while a menu,
    /// chat, the console, the inventory or similar UI is open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;
}

public class PlayerController : MonoBehaviour
{
    public static float m_takeInputDelay;
    public static void SetTakeInputDelay(float delayTime) { m_takeInputDelay = delayTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => m_takeInputDelay <= 0f;
}

public class Tameable : MonoBehaviour
{
    public bool m_hungry = true;

    /// <summary>
    /// This reads a plain flag here, whereas the game works hunger out from when the animal was
    /// last fed, a time kept in its ZDO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsHungry() => m_hungry;
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();
    public class Drop { public GameObject m_prefab; }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    private void Awake() { instance = this; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public long m_playerID = 1;
    public long GetPlayerID() => m_playerID;
}

public class ZSyncAnimation : MonoBehaviour
{
    public string m_lastTrigger;
    public void SetTrigger(string name) { m_lastTrigger = name; }
}

// ------------------------------------------------------------------ UI and input

public class Menu : MonoBehaviour
{
    public bool m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (ZInput.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible; }
}

public class GameCamera : MonoBehaviour
{
    private void Update() { UpdateMouseCapture(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        // This always locks and hides the cursor in this stub, while the game frees and shows it
        // when a menu or other UI needs the mouse.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    /// <summary>The messages shown, latest last.</summary>
    public readonly List<string> m_shown = new List<string>();
    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text, int amount = 0, object icon = null) { m_shown.Add(Localization.instance.Localize(text)); }
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value) { m_translations[key] = value; }
    /// <summary>
    /// This is fixed in this stub, while the game returns the language the player has chosen.
    /// </summary>
    public string GetSelectedLanguage() => "English";

    /// <summary>Replaces each $word with its translation, or with [word] when it has none.</summary>
    public string Localize(string text)
        => Regex.Replace(text ?? "", @"\$([\w]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : "[" + m.Groups[1].Value + "]");
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        // This cuts the name only at "(Clone)", whereas the game's version cuts it at its first
        // '(' or space, so a name such as "Wood (1)" keeps its suffix here but not in the game.
        string n = gameObject.name;
        int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? n.Substring(0, clone) : n;
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (FNV-1a over the characters).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own GetStableHashCode uses a different formula, so hashes made here do
            // not match the ones the game makes for the same string.
            uint h = 2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}
