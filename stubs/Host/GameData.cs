// Stand-in for the host's part: what the game and BepInEx do before and around the plug-in. It loads
// the plug-in as BepInEx does, loads a few item prefabs, recipes and stations into ObjectDB and
// ZNetScene (with the base barrel piece_chest_barrel), raises vanilla-ready and places pieces.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public static class GameData
{
    private static GameObject s_prefabs;

    /// <summary>BepInEx's part: finds the BepInPlugin class in CheckMyStuff.dll and adds it to a
    /// GameObject, so its Awake runs.</summary>
    public static MonoBehaviour LoadPlugin()
    {
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CheckMyStuff.dll"));
        Type plugin = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        return (MonoBehaviour)new GameObject("BepInEx_Manager").AddComponent(plugin);
    }

    /// <summary>The game's part: the world objects and the prefabs of ObjectDB and ZNetScene.</summary>
    public static Player Load()
    {
        s_prefabs = new GameObject("Prefabs");
        s_prefabs.SetActive(false);
        new GameObject("Game").AddComponent<Game>();
        ZNetScene scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        foreach (string name in new[] { "Wood", "Stone", "CopperOre", "Iron", "Silver", "BlackMetal", "DeerHide", "Carrot", "CarrotSeeds" })
            Item(name, ItemDrop.ItemData.ItemType.Material, 50);
        Item("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        Item("RawMeat", ItemDrop.ItemData.ItemType.Material, 50);
        Item("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, 20).m_food = 30f;
        Item("TrophyDeer", ItemDrop.ItemData.ItemType.Trophy, 20);
        Item("Coins", ItemDrop.ItemData.ItemType.Misc, 999).m_value = 1;
        Item("Raspberry", ItemDrop.ItemData.ItemType.Consumable, 50).m_food = 7f;
        Item("HelmetOdin", ItemDrop.ItemData.ItemType.Helmet, 1);
        Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1).m_buildPieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        db.m_recipes.Add(new Recipe { m_item = Drop("CookedMeat"), m_resources = new[] { new Piece.Requirement { m_resItem = Drop("RawMeat") } } });
        Smelter smelter = Prefab("smelter").AddComponent<Smelter>();
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop("CopperOre"), m_to = Drop("Iron") });
        scene.m_prefabs.Add(Chest("piece_chest_barrel", 3, 2));
        scene.m_prefabs.Add(Chest("piece_chest_wood", 5, 2));
        Player player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        return player;
    }

    /// <summary>Places an instance of a registered piece, built by the local player.</summary>
    public static GameObject Place(string prefab, Vector3 position)
    {
        GameObject placed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab));
        placed.transform.position = position;
        placed.GetComponent<Piece>().SetCreator(Game.instance.GetPlayerProfile().GetPlayerID());
        return placed;
    }

    /// <summary>A stack of an ObjectDB item, as the game makes when an item is picked up.</summary>
    public static ItemDrop.ItemData Stack(string prefab, int amount)
    {
        ItemDrop.ItemData item = Drop(prefab).m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
        return item;
    }

    private static ItemDrop Drop(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabs.transform, false);
        return go;
    }

    private static ItemDrop.ItemData.SharedData Item(string name, ItemDrop.ItemData.ItemType type, int maxStack)
    {
        GameObject prefab = Prefab(name);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = maxStack, m_icons = new[] { new Sprite() }
        };
        Localization.instance.m_translations["item_" + name.ToLowerInvariant()] = name;
        ObjectDB.instance.m_items.Add(prefab);
        return drop.m_itemData.m_shared;
    }

    private static GameObject Chest(string name, int width, int height)
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Piece>();
        Container container = prefab.AddComponent<Container>();
        container.m_width = width;
        container.m_height = height;
        return prefab;
    }
}
