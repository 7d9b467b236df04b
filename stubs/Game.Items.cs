// Stand-in for the game's item classes (ObjectDB, ItemDrop/ItemData, Inventory, Recipe, stations,
// Piece, Localization, Utils): the fields and methods the plug-in reads, with the plain behaviour
// its callers rely on. An Inventory really holds and moves stacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    /// <summary>Name of the prefab an instance came from: "Wood(Clone)" gives "Wood".</summary>
    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public sealed class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Replaces each $token with its translation; an unknown token shows as [token].</summary>
    public string Localize(string text)
    {
        return System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, @"\$(\w+)",
            m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
    }
}

public static class Skills
{
    public enum SkillType { None, Swords, Axes, Bows, Pickaxes, Fishing }
}

public class StatusEffect : ScriptableObject { }
public class ScriptableObject : UnityEngine.Object { }
public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization,
            Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish,
            TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        public sealed class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
            public bool m_questItem;
            public int m_value;
            public float m_weight = 1f;
            public float m_food, m_foodStamina, m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public Skills.SkillType m_skillType;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = string.Empty;
        public bool m_cheated;
        public bool m_pickedUp;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name;

        /// <summary>The item's hover card: name, stack and weight lines.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            // Only the name, stack and weight are shown, and qualityLevel, crafting and worldLevel
            // are ignored; the game's tooltip is built from the description, quality, durability,
            // weight, value and more.
            string text = item.m_shared.m_name + "\n$item_stack: " + (stackOverride >= 0 ? stackOverride : item.m_stack);
            return appending ? text : text + "\n$item_weight: " + item.m_shared.m_weight.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    private readonly int _width, _height;

    public Inventory(string name, int width, int height) { m_name = name; _width = width; _height = height; }
    public string m_name;
    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public List<ItemDrop.ItemData> GetAllItems() => _items;
    public ItemDrop.ItemData GetItemAt(int x, int y) => _items.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>Puts a stack into a slot; false when the slot is outside the grid or taken.</summary>
    public bool AddItem(ItemDrop.ItemData item, int x, int y)
    {
        if (x < 0 || y < 0 || x >= _width || y >= _height || GetItemAt(x, y) != null) return false;
        item.m_gridPos = new Vector2i(x, y);
        // No change callback fires here, whereas the game's Inventory raises its m_onChanged after
        // stacks are added or moved.
        _items.Add(item);
        return true;
    }

    /// <summary>Moves amount of item from another inventory into slot (x, y): an empty slot gets a new
    /// stack, a stack of the same type and quality is topped up to its maximum; anything else moves nothing.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= _width || y >= _height) return false;
        ItemDrop.ItemData slot = GetItemAt(x, y);
        if (slot == null)
        {
            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = amount;
            moved.m_equipped = false;
            AddItem(moved, x, y);
        }
        else
        {
            if (!slot.IsSameType(item) || slot.m_quality != item.m_quality) return false;
            amount = Math.Min(amount, slot.m_shared.m_maxStackSize - slot.m_stack);
            if (amount <= 0) return false;
            slot.m_stack += amount;
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0) fromInventory._items.Remove(item);
        return true;
    }
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && Utils.GetPrefabName(i.name) == name);
}

public sealed class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
}

public sealed class CraftingStation : MonoBehaviour { }
public sealed class Plant : MonoBehaviour { }

public sealed class Fermenter : MonoBehaviour
{
    public sealed class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public sealed class CookingStation : MonoBehaviour
{
    public sealed class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public sealed class Smelter : MonoBehaviour
{
    public sealed class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public sealed class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public sealed class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
    }

    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public bool m_enabled = true;
    public bool m_allowedInDungeons;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];

    /// <summary>The player ID that placed this piece is kept on its ZDO, as a placed piece's is.</summary>
    public void SetCreator(long playerId) => GetComponent<ZNetView>()?.GetZDO()?.Set("creator", playerId.ToString());
    public long GetCreator()
    {
        ZDO zdo = GetComponent<ZNetView>()?.GetZDO();
        // The creator is read back as text under the key creator, whereas the game keeps a long on
        // the ZDO; a missing view or ZDO, or text that doesn't parse, gives 0.
        return zdo != null && long.TryParse(zdo.GetString("creator", "0"), out long id) ? id : 0L;
    }
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}
