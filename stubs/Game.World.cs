// Stand-in for the game's world classes (ZDO, ZNetView, ZNetScene, Container, Player, InventoryGui,
// PrivateArea, ZInput, ...): the members the plug-in calls, with plain behaviour. A ZDO really
// stores values and an owner; this game is peer ZDOMan.GetSessionID().
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class ZDOMan
{
    /// <summary>
    /// Fixed at 1 in this stub, whereas the game generates a random session ID at start.
    /// </summary>
    private static long s_sessionId = 1L;
    public static long GetSessionID() => s_sessionId;
}

public static class ZDOVars
{
    public static readonly string s_inUse = "inUse";
}

public sealed class ZDO
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
    private long _owner;

    /// <summary>Goes up by one on every change of a value.</summary>
    public uint DataRevision { get; private set; } = 1;
    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;

    public void Set(string key, string value) => Store(key, value ?? string.Empty);
    /// <summary>
    /// Kept as a bool here, so GetInt on the same key gives its default; the game stores a bool as
    /// the int 1 or 0.
    /// </summary>
    public void Set(string key, bool value) => Store(key, value);
    public void Set(string key, int value) => Store(key, value);
    public string GetString(string key, string defaultValue = "") => _values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
    public bool GetBool(string key, bool defaultValue = false) => _values.TryGetValue(key, out object v) && v is bool b ? b : defaultValue;
    public int GetInt(string key, int defaultValue = 0) => _values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;

    private void Store(string key, object value)
    {
        if (_values.TryGetValue(key, out object old) && Equals(old, value)) return;
        _values[key] = value;
        DataRevision++;
    }
}

public sealed class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    /// <summary>A placed object gets its ZDO on waking, owned by the game that placed it.</summary>
    private void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

public static class ZInput
{
    private static readonly HashSet<string> Held = new HashSet<string>(StringComparer.Ordinal);
    private static readonly HashSet<string> Down = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The player pressing (true) or releasing (false) a button.</summary>
    public static void SetButton(string name, bool pressed)
    {
        // A press stays down until it is released or reset, whereas the game's GetButtonDown is
        // true only in the frame of the press.
        if (pressed && Held.Add(name)) Down.Add(name);
        if (!pressed) { Held.Remove(name); Down.Remove(name); }
    }

    public static bool GetButton(string name) => Held.Contains(name);
    public static bool GetButtonDown(string name) => Down.Contains(name);
    public static void ResetButtonStatus(string name) { Held.Remove(name); Down.Remove(name); }
}

public static class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Character : MonoBehaviour { }
public class Humanoid : Character { }

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    private readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);

    /// <summary>Messages shown to this player, newest last.</summary>
    public readonly List<string> m_shownMessages = new List<string>();

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // Recorded and printed here rather than shown on the HUD.
        m_shownMessages.Add(msg);
        Console.WriteLine("[" + type + " message] " + msg);
    }
}

public sealed class PlayerProfile
{
    /// <summary>
    /// Equal to the session ID in this stub, whereas the game gives each profile its own saved
    /// player ID.
    /// </summary>
    public long m_playerID = ZDOMan.GetSessionID();
    public long GetPlayerID() => m_playerID;
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() { instance = this; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public sealed class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> Wards = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    private void OnEnable() => Wards.Add(this);
    private void OnDisable() => Wards.Remove(this);

    /// <summary>False when the point lies inside an enabled ward that does not permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : ZDOMan.GetSessionID();
        foreach (PrivateArea ward in Wards)
        {
            float reach = ward.m_radius + radius;
            // flash and wardCheck are ignored, and only m_permitted grants access; the game's ward
            // also admits its creator and flashes its shield when it refuses.
            if (ward.m_enabled && (ward.transform.position - point).sqrMagnitude <= reach * reach && !ward.m_permitted.Contains(me))
                return false;
        }
        return true;
    }
}

public sealed class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "$piece_chest";
    public int m_width = 5;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public ZNetView m_rootObjectOverride;
    private Inventory m_inventory;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_inventory = new Inventory(m_name, m_width, m_height);

    /// <summary>Reloads the inventory from the chest's saved data; this stand-in keeps it in memory,
    /// so the live inventory is already the newest.</summary>
    private void Load() { }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        ZNetView view = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        view?.GetZDO()?.Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
}

public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public Button m_takeAllButton, m_stackAllButton, m_dropButton, m_craftButton, m_tabCraft, m_tabUpgrade;
    private Container m_currentContainer;
    private bool m_visible;

    /// <summary>Builds the screen's plain layout: the player panel with its Bkg and sunken art, the
    /// container panel, a text in the game's font and the Take All button.</summary>
    private void Awake()
    {
        instance = this;
        m_player = Panel("Player", transform);
        Panel("Bkg", m_player, typeof(Image)).GetComponent<Image>().sprite = new Sprite();
        Panel("sunken", m_player, typeof(Image)).GetComponent<Image>().sprite = new Sprite();
        m_container = Panel("Container", transform);
        Panel("Weight", m_player, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().font = new TMP_FontAsset { name = "Valheim-AveriaSansLibre" };
        m_takeAllButton = Panel("TakeAll", m_container, typeof(Image), typeof(Button)).GetComponent<Button>();
        m_takeAllButton.GetComponent<Image>().sprite = new Sprite();
    }

    private static RectTransform Panel(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer?.SetInUse(false);
        m_currentContainer = container;
        container?.SetInUse(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer?.SetInUse(false);
        m_currentContainer = null;
    }

    /// <summary>The Inventory or Use key closes the open screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_visible && (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("Use")))
        {
            ZInput.ResetButtonStatus("Inventory");
            ZInput.ResetButtonStatus("Use");
            Hide();
        }
    }
}
