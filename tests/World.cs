// One game world for all tests, started as stubs/Host starts it: game data, the plug-in loaded as
// BepInEx loads it, vanilla-ready raised, one frame run. Each test works in its own area, far apart.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using CheckMyStuff.Classification;
using Runeskald.Content;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class World
{
    public static readonly List<string> Log = new List<string>();
    public static readonly Player Player;
    private static int s_area;

    static World()
    {
        ManualLogSource.LineWritten += (level, line) => Log.Add(level + ": " + line);
        Player = GameData.Load();
        GameData.LoadPlugin();
        ContentModule.MarkVanillaReady();
        EngineLoop.RunFrame();
    }

    /// <summary>A fresh area 1000 units from any other, with the player at its centre and an empty bag.</summary>
    public static Vector3 NewArea()
    {
        Vector3 origin = new Vector3(++s_area * 1000f, 0f, 0f);
        Player.transform.position = origin;
        Player.GetInventory().GetAllItems().Clear();
        InventoryGui.instance.Hide();
        EngineLoop.RunFrame();
        return origin;
    }

    public static Container Chest(Vector3 at, CheckMyStuffCategory category)
    {
        Container chest = GameData.Place("piece_chest_wood", at).GetComponent<Container>();
        Assert.Equal(LabelWriteResult.Written, ChestLabelManager.SetCategory(chest, category));
        Assert.Equal(LabelWriteResult.Written, ChestLabelManager.SetEnabled(chest, true));
        return chest;
    }

    public static ItemDrop.ItemData Carry(string prefab, int amount, int x, int y)
    {
        ItemDrop.ItemData item = GameData.Stack(prefab, amount);
        Assert.True(Player.GetInventory().AddItem(item, x, y));
        return item;
    }

    public static int Count(Container chest, string prefab) =>
        chest.GetInventory().GetAllItems().Where(i => Utils.GetPrefabName(i.m_dropPrefab.name) == prefab).Sum(i => i.m_stack);

    /// <summary>The shown button of that name, pressed as a player clicks it.</summary>
    public static void Click(string name) => Shown<Button>(name).Press();

    public static T Shown<T>(string name) where T : Component =>
        Resources.FindObjectsOfTypeAll<T>().Single(c => c.gameObject.name == name && c.gameObject.activeInHierarchy);
}
